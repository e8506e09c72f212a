#!/usr/bin/env python3
"""Stand-in for the vendor's download server: builds, from source.json, the signed update packages (the DUP
stand-in of stubs/Dup compiled with each package's description) into OUT/packages, with the signing CA and the
"Torritix" code-signing certificate it makes with openssl, and makes Mono trust the CA. It also leaves two
samples that must be refused: OUT/samples/unsigned.exe and OUT/samples/other-publisher.exe.

usage: build.py OUT REFS   (REFS: the folder holding Torritix.Stubs.System.Management.dll and Newtonsoft.Json.dll)
"""
import json, os, subprocess, sys

HERE = os.path.dirname(os.path.abspath(__file__))
DUP_SOURCE = os.path.join(HERE, "..", "Dup", "Dup.cs")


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
    """Compiles the DUP stand-in with the package description built in."""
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


def main(out, refs):
    keys, work = os.path.join(out, "keys"), os.path.join(out, "work")
    packages, samples = os.path.join(out, "packages"), os.path.join(out, "samples")
    for folder in (work, packages, samples):
        os.makedirs(folder, exist_ok=True)
    make_certificates(keys)

    with open(os.path.join(HERE, "source.json")) as f:
        source = json.load(f)
    for package in source["packages"]:
        unsigned = os.path.join(work, package["file"])
        compile_dup(package, unsigned, refs, work)
        sign(unsigned, os.path.join(packages, package["file"]), keys)

    first = os.path.join(work, source["packages"][0]["file"])
    subprocess.run(["cp", first, os.path.join(samples, "unsigned.exe")], check=True)
    sign(first, os.path.join(samples, "other-publisher.exe"), keys, "other")


if __name__ == "__main__":
    main(os.path.abspath(sys.argv[1]), os.path.abspath(sys.argv[2]))
