// Stand-in for the WMI service: an object of the JSON repository (an instance, a class, or a method's parameters).
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace System.Management
{
    public enum CimType
    {
        None = 0,
        SInt16 = 2,
        SInt32 = 3,
        Real32 = 4,
        Real64 = 5,
        String = 8,
        Boolean = 11,
        Object = 13,
        SInt8 = 16,
        UInt8 = 17,
        UInt16 = 18,
        UInt32 = 19,
        SInt64 = 20,
        UInt64 = 21,
        DateTime = 101,
    }

    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    public class ManagementBaseObject : IDisposable
    {
        internal string NamespacePath;
        internal string ClassName;
        internal JObject Definitions = new JObject();
        internal JObject Values = new JObject();

        public object this[string propertyName]
        {
            get { return propertyName == "__Class" ? ClassName : Properties[propertyName].Value; }
            set
            {
                if (propertyName == "__Class")
                {
                    ClassName = (string)value;
                }
                else
                {
                    Properties[propertyName].Value = value;
                }
            }
        }

        public PropertyDataCollection Properties => new PropertyDataCollection(this);

        public void Dispose()
        {
        }
    }

    public sealed class PropertyDataCollection : IEnumerable<PropertyData>
    {
        private readonly ManagementBaseObject _Owner;

        internal PropertyDataCollection(ManagementBaseObject owner)
        {
            _Owner = owner;
        }

        public PropertyData this[string propertyName] => new PropertyData(_Owner, propertyName);

        public void Add(string propertyName, CimType propertyType, bool isArray)
        {
            _Owner.Definitions[propertyName] = new JObject { ["Type"] = propertyType.ToString(), ["IsArray"] = isArray, ["Qualifiers"] = new JObject() };
        }

        public IEnumerator<PropertyData> GetEnumerator()
        {
            return _Owner.Definitions.Properties().Select(p => p.Name).Union(_Owner.Values.Properties().Select(p => p.Name))
                .Select(name => this[name]).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public sealed class PropertyData
    {
        private readonly ManagementBaseObject _Owner;

        public string Name { get; }

        internal PropertyData(ManagementBaseObject owner, string name)
        {
            _Owner = owner;
            Name = name;
        }

        public QualifierDataCollection Qualifiers => new QualifierDataCollection((JObject)(_Owner.Definitions[Name] as JObject)?["Qualifiers"]
            ?? throw new ManagementException("Not found: property " + Name));

        public object Value
        {
            get
            {
                // A name with no stored value, even one the class does not define, reads as null
                // here. System.Management throws a ManagementException for a property that does
                // not exist.
                var token = _Owner.Values[Name];
                if (token == null || token.Type == JTokenType.Null)
                {
                    return null;
                }

                var type = (string)_Owner.Definitions[Name]?["Type"];
                if (token is JArray array)
                {
                    // Arrays come back as object[] here, while System.Management returns an array
                    // of the property's element type, such as string[].
                    return array.Select(item => Convert(item, type)).ToArray();
                }

                return Convert(token, type);
            }
            set
            {
                // Setting a property the object does not define adds a definition typed from the
                // value, where System.Management throws instead.
                if (value != null && _Owner.Definitions[Name] == null)
                {
                    var elementType = value.GetType().IsArray ? value.GetType().GetElementType() : value.GetType();
                    new PropertyDataCollection(_Owner).Add(Name, _CimTypes.TryGetValue(elementType, out var cimType) ? cimType : CimType.Object, value.GetType().IsArray);
                }
                _Owner.Values[Name] = value == null ? JValue.CreateNull() : value is byte[] bytes ? new JArray(bytes) : JToken.FromObject(value);
            }
        }

        private static readonly Dictionary<Type, CimType> _CimTypes = new Dictionary<Type, CimType>
        {
            { typeof(sbyte), CimType.SInt8 }, { typeof(byte), CimType.UInt8 }, { typeof(short), CimType.SInt16 }, { typeof(ushort), CimType.UInt16 },
            { typeof(int), CimType.SInt32 }, { typeof(uint), CimType.UInt32 }, { typeof(long), CimType.SInt64 }, { typeof(ulong), CimType.UInt64 },
            { typeof(float), CimType.Real32 }, { typeof(double), CimType.Real64 }, { typeof(bool), CimType.Boolean }, { typeof(string), CimType.String },
        };

        private static object Convert(JToken token, string type)
        {
            switch (type == null ? CimType.None : (CimType)Enum.Parse(typeof(CimType), type))
            {
                case CimType.SInt8: return token.ToObject<sbyte>();
                case CimType.UInt8: return token.ToObject<byte>();
                case CimType.SInt16: return token.ToObject<short>();
                case CimType.UInt16: return token.ToObject<ushort>();
                case CimType.SInt32: return token.ToObject<int>();
                case CimType.UInt32: return token.ToObject<uint>();
                case CimType.SInt64: return token.ToObject<long>();
                case CimType.UInt64: return token.ToObject<ulong>();
                case CimType.Real32: return token.ToObject<float>();
                case CimType.Real64: return token.ToObject<double>();
                case CimType.Boolean: return token.ToObject<bool>();
                case CimType.String:
                case CimType.DateTime: return token.ToObject<string>();
                default: return ((JValue)token).Value;
            }
        }
    }

    public sealed class QualifierDataCollection
    {
        private readonly JObject _Qualifiers;

        internal QualifierDataCollection(JObject qualifiers)
        {
            _Qualifiers = qualifiers;
        }

        public void Add(string qualifierName, object qualifierValue)
        {
            _Qualifiers[qualifierName] = JToken.FromObject(qualifierValue);
        }
    }
}
