using System;

namespace Torritix.Obviria.Configuration.Transform
{
    public enum ScopeOccurence
    {
        Beginning,
        Ending,
        Empty
    }

    /// <summary>
    /// One item read by a <see cref="ConfigImporter"/>.
    /// </summary>
    public abstract class ImportItem
    {
        public String Name { get; }

        protected ImportItem(String name)
        {
            Name = name;
        }
    }

    /// <summary>
    /// The beginning or end of a container's scope, or a scope with nothing in it.
    /// </summary>
    public sealed class ScopeItem : ImportItem
    {
        public String Version { get; }

        public ScopeOccurence Occurence { get; }

        public ScopeItem(String name, String version, ScopeOccurence occurence) : base(name)
        {
            Version = version;
            Occurence = occurence;
        }
    }

    /// <summary>
    /// A property's value, or the mark that it has its default.
    /// </summary>
    public sealed class PropertyItem : ImportItem
    {
        public String Value { get; }

        public bool IsDefault { get; }

        public PropertyItem(String name, String value, bool isDefault) : base(name)
        {
            Value = value;
            IsDefault = isDefault;
        }
    }

    /// <summary>
    /// What an import did with one scope or value, keyed by its name (scopes as <c>scope:Name</c>).
    /// </summary>
    public enum ImportResult
    {
        ValidScope,
        UnrecognizedScope,
        EmptyScope,
        MissingScope,
        ExplicitValue,
        DefaultValue,
        MissingValue,
        UnrecognizedValue,
        NotExportableValue
    }

    public sealed class InvalidFormatException : Exception
    {
        public InvalidFormatException(String message) : base(message)
        {
        }
    }
}
