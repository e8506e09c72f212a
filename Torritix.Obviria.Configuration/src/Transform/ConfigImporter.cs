/*
 * Loads the whole XML document at once and flattens its Scope and Value tree into a list that Read
 * hands out one item at a time. A scope with child elements yields a Beginning item, then its
 * contents in document order, then an Ending item. A scope without child elements yields a single
 * Empty item. ResetStream seeks to position 0 and parses again, so the stream must be seekable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Torritix.Obviria.Configuration.Transform
{
    /// <summary>
    /// Reads what <see cref="ConfigExporter"/> writes, one <see cref="ImportItem"/> at a time.
    /// </summary>
    public sealed class ConfigImporter
    {
        private readonly Stream _Stream;
        private IEnumerator<ImportItem> _Items;

        public ConfigImporter(Stream stream)
        {
            _Stream = stream;
            // Parsing happens in the constructor, so malformed XML or an unexpected element throws
            // here rather than at the first Read.
            ResetStream();
        }

        /// <summary>
        /// Starts reading again from the beginning of the stream.
        /// </summary>
        public void ResetStream()
        {
            _Stream.Position = 0;
            // ToList runs the whole iterator right away, so an InvalidFormatException surfaces
            // during the reset, not partway through reading.
            _Items = ReadItems(XDocument.Load(_Stream).Root).ToList().GetEnumerator();
        }

        /// <summary>
        /// Returns the next item, or null at the end.
        /// </summary>
        public ImportItem Read()
        {
            // Once the end is reached, the list enumerator keeps returning false, so every further
            // Read returns null.
            return _Items.MoveNext() ? _Items.Current : null;
        }

        private static IEnumerable<ImportItem> ReadItems(XElement element)
        {
            var name = (String)element.Attribute(ConfigExporter.NAME_ATTRIBUTE);
            if (element.Name == ConfigExporter.VALUE_ELEMENT)
            {
                // A missing Default attribute casts to null and counts as false; the value is the
                // element's text, which is empty for a default.
                yield return new PropertyItem(name, element.Value, (bool?)element.Attribute(ConfigExporter.DEFAULT_ATTRIBUTE) == true);
            }
            else if (element.Name == ConfigExporter.SCOPE_ELEMENT)
            {
                var version = (String)element.Attribute(ConfigExporter.VERSION_ATTRIBUTE);
                // HasElements looks only at child elements, so a scope that holds only text still
                // counts as empty.
                if (!element.HasElements)
                {
                    yield return new ScopeItem(name, version, ScopeOccurence.Empty);
                    yield break;
                }

                yield return new ScopeItem(name, version, ScopeOccurence.Beginning);
                // Child elements are read recursively, so nested scopes yield their own Beginning
                // and Ending pairs inside this scope's pair.
                foreach (var item in element.Elements().SelectMany(ReadItems))
                {
                    yield return item;
                }
                yield return new ScopeItem(name, version, ScopeOccurence.Ending);
            }
            else
            {
                // The root passes through this check as well, so the root must be either a Scope
                // or a Value element.
                throw new InvalidFormatException(String.Format("Unexpected '{0}' element", element.Name));
            }
        }
    }
}
