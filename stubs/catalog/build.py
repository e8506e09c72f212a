#!/usr/bin/env python3
"""Stand-in for the vendor's download server: builds, from source.json, into OUT
  catalog/CatalogIndexPC.xml   the index catalog (system id -> system catalog, base location, inventory collector)
  catalog/<system>.xml         a system catalog per system, catalog/CatalogISV.xml the ISV catalog
  packages/*.exe               the update packages: the DUP stand-in of stubs/Dup compiled with each package's
                               description, signed by the "Torritix" code-signing certificate
  ic/InventoryCollector.cab    the inventory collector stand-in of stubs/InventoryCollector with the WMI stand-in
  plugin/                      the stand-in plugin's component and its StandInPlugin.json
  DemoDup.exe                  the demo package (stubs/Dup with stubs/Dup/DemoPackage.cs), which the service's installer
                               puts in the service's folder for demo and test mode
with real sizes and SHA-256 hashes. The CA and the certificates are made with openssl (OUT/keys) and Mono is made
to trust the CA. It also leaves two packages that must be refused: samples/unsigned.exe, samples/other-publisher.exe.

usage: build.py OUT REFS [BASE]   REFS: the folder holding Torritix.Stubs.System.Management.dll, Newtonsoft.Json.dll
                                  and machine.json; BASE: the URL the server is reached by (default: OUT as a file: URI)
"""
import datetime, hashlib, json, os, subprocess, sys
from xml.sax.saxutils import quoteattr

HERE = os.path.dirname(os.path.abspath(__file__))
DUP_SOURCE = os.path.join(HERE, "..", "Dup", "Dup.cs")
DEMO_SOURCE = os.path.join(HERE, "..", "Dup", "DemoPackage.cs")


def run(*command):
    result = subprocess.run(command, capture_output=True, text=True)
    if result.returncode != 0:
        sys.exit("%s failed:\n%s%s" % (command[0], result.stdout, result.stderr))


def make_certificates(keys):
    """The CA, the Torritix signing certificate and another publisher's, made once per output folder."""
    if os.path.exists(os.path.join(keys, "torritix.pfx")):
        return
    os.makedirs(keys, exist_ok=True)
    ca_key, ca_crt = os.path.join(keys, "ca.key"), os.path.join(keys, "ca.crt")
    run("openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650", "-subj", "/CN=Torritix Stand-in Root CA",
        "-keyout", ca_key, "-out", ca_crt)
    extensions = os.path.join(keys, "codesign.ext")
    with open(extensions, "w") as f:
        f.write("basicConstraints=CA:FALSE\nkeyUsage=digitalSignature\nextendedKeyUsage=codeSigning\n")
    for name, subject in (("torritix", "/CN=Torritix/O=Torritix"), ("other", "/CN=Other Publisher/O=Other Publisher")):
        key, csr, crt = (os.path.join(keys, name + suffix) for suffix in (".key", ".csr", ".crt"))
        run("openssl", "req", "-newkey", "rsa:2048", "-nodes", "-subj", subject, "-keyout", key, "-out", csr)
        run("openssl", "x509", "-req", "-in", csr, "-CA", ca_crt, "-CAkey", ca_key, "-CAcreateserial", "-days", "3650",
            "-extfile", extensions, "-out", crt)
        run("openssl", "pkcs12", "-export", "-passout", "pass:", "-inkey", key, "-in", crt, "-certfile", ca_crt,
            "-out", os.path.join(keys, name + ".pfx"))
    run("cert-sync", "--quiet", "--user", ca_crt)


def compile_dup(description, target, refs, work):
    """Compiles the DUP stand-in with the package description built in; without one, the demo package's."""
    source = DEMO_SOURCE
    if description is not None:
        source = os.path.join(work, os.path.basename(target) + ".Package.cs")
        with open(source, "w") as f:
            f.write("public static class Package\n{\n    public const string Json = %s;\n}\n" % json.dumps(json.dumps(description)))
    run("mcs", "-nologo", "-out:" + target, "-r:" + os.path.join(refs, "Torritix.Stubs.System.Management.dll"),
        "-r:" + os.path.join(refs, "Newtonsoft.Json.dll"), DUP_SOURCE, source)


def sign(unsigned, signed, keys, publisher="torritix"):
    if os.path.exists(signed):
        os.remove(signed)
    run("osslsigncode", "sign", "-pkcs12", os.path.join(keys, publisher + ".pfx"), "-pass", "", "-n", "Update package",
        "-in", unsigned, "-out", signed)


def sha256(path):
    with open(path, "rb") as f:
        return hashlib.sha256(f.read()).hexdigest()


def component_xml(package, out):
    """A catalog's SoftwareComponent for a built package."""
    path = os.path.join(out, "packages", package["file"])
    attributes = {
        "releaseID": package["releaseId"], "identifier": package.get("identifier", package["releaseId"]), "name": package["name"],
        "vendorVersion": package["vendorVersion"], "torritixVersion": package.get("torritixVersion", "A00"),
        "releaseDate": package.get("releaseDate", "2026-11-01"), "criticality": package["criticality"],
        "componentType": package["componentType"], "category": package["category"], "path": "packages/" + package["file"],
        "size": str(os.path.getsize(path)), "hash": sha256(path), "hashAlgorithm": "SHA256", "target": package["target"],
        "prescribed": str(package.get("prescribed", False)).lower(), "powerAdapterRequired": str(package.get("powerAdapterRequired", False)).lower(),
        "sharedModules": package.get("sharedModules", ""),
    }
    children = "".join("<SystemId>%s</SystemId>" % system for system in package.get("systemIds", []))
    children += "".join("<Requires identifier=%s/>" % quoteattr(required) for required in package.get("requires", []))
    return "  <SoftwareComponent %s>%s</SoftwareComponent>\n" % (" ".join("%s=%s" % (k, quoteattr(v)) for k, v in attributes.items()), children)


def write(path, text):
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, "w") as f:
        f.write(text)


def main(out, refs, base):
    keys, work = os.path.join(out, "keys"), os.path.join(out, "work")
    packages, samples = os.path.join(out, "packages"), os.path.join(out, "samples")
    for folder in (work, packages, samples, os.path.join(out, "ic")):
        os.makedirs(folder, exist_ok=True)
    make_certificates(keys)

    with open(os.path.join(HERE, "source.json")) as f:
        source = json.load(f)
    for package in source["packages"] + source["isv"]:
        unsigned = os.path.join(work, package["file"])
        compile_dup(package, unsigned, refs, work)
        sign(unsigned, os.path.join(packages, package["file"]), keys)

    compile_dup(None, os.path.join(out, "DemoDup.exe"), refs, work)

    first = os.path.join(work, source["packages"][0]["file"])
    subprocess.run(["cp", first, os.path.join(samples, "unsigned.exe")], check=True)
    sign(first, os.path.join(samples, "other-publisher.exe"), keys, "other")

    version = datetime.date.today().strftime("%Y.%m.%d")
    groups = "".join('  <GroupManifest path=%s bkc="%s" icCab="ic/InventoryCollector.cab"><SystemId>%s</SystemId></GroupManifest>\n'
                     % (quoteattr(system["catalog"]), str(system["bkc"]).lower(), system["systemId"]) for system in source["systems"])
    write(os.path.join(out, "catalog", "CatalogIndexPC.xml"),
          '<ManifestIndex version="%s" baseLocation=%s>\n%s</ManifestIndex>\n' % (version, quoteattr(base), groups))
    for system in source["systems"]:
        components = "".join(component_xml(package, out) for package in source["packages"] if system["systemId"] in package.get("systemIds", []))
        write(os.path.join(out, system["catalog"]), '<Manifest version="%s" baseLocation=%s icCab="ic/InventoryCollector.cab">\n%s</Manifest>\n' % (version, quoteattr(base), components))
    write(os.path.join(out, "catalog", "CatalogISV.xml"), '<Manifest version="%s" baseLocation=%s>\n%s</Manifest>\n'
          % (version, quoteattr(base), "".join(component_xml(package, out) for package in source["isv"])))

    collector = os.path.join(work, "InvColPC.exe")
    run("mcs", "-nologo", "-out:" + collector, "-r:System.Xml.Linq", "-r:" + os.path.join(refs, "Torritix.Stubs.System.Management.dll"),
        os.path.join(HERE, "..", "InventoryCollector", "InventoryCollector.cs"))
    cab = os.path.join(out, "ic", "InventoryCollector.cab")
    if os.path.exists(cab):
        os.remove(cab)
    run("gcab", "-c", "-n", cab, collector, *(os.path.join(refs, name) for name in ("Torritix.Stubs.System.Management.dll", "Newtonsoft.Json.dll", "machine.json")))

    plugin = source["plugin"]
    payload = os.path.join(out, "plugin", plugin["file"])
    write(payload, plugin["content"])
    write(os.path.join(out, "plugin", "StandInPlugin.json"), json.dumps({
        "releaseId": plugin["releaseId"], "name": plugin["name"], "version": plugin["version"], "rebootRequired": plugin["rebootRequired"],
        "installTo": os.path.join(out, "machine", plugin["file"]),
        "file": {"name": plugin["file"], "uri": base.rstrip("/") + "/plugin/" + plugin["file"], "sha256": sha256(payload), "size": os.path.getsize(payload)},
    }, indent=2))


if __name__ == "__main__":
    output = os.path.abspath(sys.argv[1])
    main(output, os.path.abspath(sys.argv[2]), sys.argv[3] if len(sys.argv) > 3 else "file://" + output + "/")
