/*
 * Streams a tree of settings out as indented XML through one XmlWriter that exists from Start to
 * Finish. Calls must come in order: Start once, then nested EnterScope and ExitScope pairs that
 * mirror the containers, with WriteValue calls between them, then Finish. Every method except
 * Start uses the writer that Start creates. The element and attribute name constants are internal
 * because ConfigImporter reads the same names.
 */
using System;
using System.IO;
using System.Xml;

namespace Torritix.Obviria.Configuration.Transform
{
    /// <summary>
    /// Writes a container tree as XML: a <c>Scope</c> element per container, a <c>Value</c> element per property.
    /// </summary>
    public sealed class ConfigExporter
    {
        internal const String SCOPE_ELEMENT = "Scope";
        internal const String VALUE_ELEMENT = "Value";
        internal const String NAME_ATTRIBUTE = "Name";
        internal const String VERSION_ATTRIBUTE = "Version";
        internal const String DEFAULT_ATTRIBUTE = "Default";

        private readonly Stream _Stream;
        private XmlWriter _Writer;

        public ConfigExporter(Stream stream)
        {
            _Stream = stream;
        }

        public void Start()
        {
            // With CloseOutput off, disposing the writer in Finish flushes its output but leaves
            // the caller's stream open.
            _Writer = XmlWriter.Create(_Stream, new XmlWriterSettings { Indent = true, CloseOutput = false });
            _Writer.WriteStartDocument();
        }

        public void EnterScope(String name, String version)
        {
            _Writer.WriteStartElement(SCOPE_ELEMENT);
            _Writer.WriteAttributeString(NAME_ATTRIBUTE, name);
            // When the version is null, the attribute is left out, and the importer then reads the
            // version back as null.
            if (version != null)
            {
                _Writer.WriteAttributeString(VERSION_ATTRIBUTE, version);
            }
        }

        public void WriteValue(String name, String value, bool isDefault)
        {
            _Writer.WriteStartElement(VALUE_ELEMENT);
            _Writer.WriteAttributeString(NAME_ATTRIBUTE, name);
            // A default value is marked only by Default="true" and carries no text; a non-default
            // null value is written as empty text, so the importer reads it back as an empty
            // string.
            if (isDefault)
            {
                _Writer.WriteAttributeString(DEFAULT_ATTRIBUTE, "true");
            }
            else
            {
                _Writer.WriteString(value ?? String.Empty);
            }

            _Writer.WriteEndElement();
        }

        public void ExitScope(String name)
        {
            // The name is not used: this closes whichever element is open, so correct nesting
            // depends entirely on the caller pairing its calls.
            _Writer.WriteEndElement();
        }

        public void Finish()
        {
            _Writer.WriteEndDocument();
            _Writer.Dispose();
            // Once the writer is cleared, any later call other than Start fails until Start is
            // called again.
            _Writer = null;
        }
    }
}
