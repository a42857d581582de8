// Stand-in for WMI (System.Management), which Mono leaves unimplemented: the members that QUASANIA
// calls. The instances of a class are read from wmi/<Class>.json in the working folder, a JSON array
// of objects, one an instance; class and property names match ignoring case, as in WMI.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace System.Management
{
    public class PropertyData
    {
        internal PropertyData(object value)
        {
            Value = value;
        }

        public object Value { get; }
    }

    public class PropertyDataCollection
    {
        private readonly IDictionary<string, object> _values;

        internal PropertyDataCollection(IDictionary<string, object> values)
        {
            _values = values;
        }

        public PropertyData this[string propertyName] => new PropertyData(_values[propertyName]);
    }

    public class ManagementBaseObject : IDisposable
    {
        internal ManagementBaseObject(IDictionary<string, object> values)
        {
            Properties = new PropertyDataCollection(values);
        }

        public PropertyDataCollection Properties { get; }

        public object this[string propertyName] => Properties[propertyName].Value;

        // Nothing native is held here: the instances are plain dictionaries.
        public void Dispose() { }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(IDictionary<string, object> values) : base(values) { }
    }

    public class ManagementObjectCollection : List<ManagementObject>, IDisposable
    {
        public void Dispose() { }

        internal static ManagementObjectCollection Of(string className)
        {
            var instances = new ManagementObjectCollection();
            var file = Directory.Exists("wmi")
                ? Directory.GetFiles("wmi", "*.json").FirstOrDefault(path =>
                    string.Equals(Path.GetFileNameWithoutExtension(path), className, StringComparison.OrdinalIgnoreCase))
                : null;
            if (file == null)
            {
                return instances;
            }
            var settings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };
            foreach (var instance in JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(File.ReadAllText(file), settings))
            {
                instances.Add(new ManagementObject(new Dictionary<string, object>(instance, StringComparer.OrdinalIgnoreCase)));
            }
            return instances;
        }
    }

    public class ManagementClass
    {
        private readonly string _path;

        public ManagementClass(string path)
        {
            _path = path;
        }

        public ManagementObjectCollection GetInstances() => ManagementObjectCollection.Of(_path);
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string _query;

        public ManagementObjectSearcher(string queryString)
        {
            _query = queryString;
        }

        // The class named after FROM in a WQL query such as "SELECT * FROM Win32_QuickFixEngineering".
        public ManagementObjectCollection Get() =>
            ManagementObjectCollection.Of(Regex.Match(_query, @"\bFROM\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value);

        public void Dispose() { }
    }
}
