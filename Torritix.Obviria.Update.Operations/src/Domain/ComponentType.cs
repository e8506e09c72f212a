using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Torritix.Obviria.Update.Operations.Domain
{
    /// <summary>
    /// The kind of component a package updates; compared by name, so a deserialized type equals the named one.
    /// </summary>
    public sealed class ComponentType : IEquatable<ComponentType>
    {
        public static readonly ComponentType Driver = new ComponentType("Driver");
        public static readonly ComponentType Bios = new ComponentType("Bios");
        public static readonly ComponentType Firmware = new ComponentType("Firmware");
        public static readonly ComponentType Application = new ComponentType("Application");
        public static readonly ComponentType Utility = new ComponentType("Utility");

        public string Name { get; }

        /// <summary>
        /// The component type of a catalog's name for it.
        /// </summary>
        public static ComponentType FromName(string name)
        {
            return new[] { Driver, Bios, Firmware, Application, Utility }.FirstOrDefault(type => type == new ComponentType(name)) ?? new ComponentType(name);
        }

        [JsonConstructor]
        private ComponentType(string name)
        {
            Name = name;
        }

        public bool Equals(ComponentType other) => other != null && string.Equals(Name, other.Name, StringComparison.OrdinalIgnoreCase);

        public override bool Equals(object obj) => Equals(obj as ComponentType);

        public override int GetHashCode() => Name?.ToUpperInvariant().GetHashCode() ?? 0;

        public static bool operator ==(ComponentType left, ComponentType right) => left?.Equals(right) ?? right is null;

        public static bool operator !=(ComponentType left, ComponentType right) => !(left == right);

        public override string ToString() => Name;
    }

    /// <summary>
    /// The catalog category of a package.
    /// </summary>
    public sealed class Category
    {
        public static readonly Category Application = new Category("Application");

        public string Name { get; }

        [JsonConstructor]
        public Category(string name)
        {
            Name = name;
        }

        public override string ToString() => Name;
    }

    /// <summary>
    /// The identifiers of the packages a package needs installed first, and of those that need it.
    /// </summary>
    public sealed class DependencyInfo
    {
        public List<string> Requires { get; set; } = new List<string>();

        public List<string> RequiredBy { get; set; } = new List<string>();
    }
}
