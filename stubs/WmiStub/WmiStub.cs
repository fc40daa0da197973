// Stand-in for WMI (System.Management), which Mono does not implement and these machines lack.
// It serves the instances held by the repository file that the environment variable
// WMI_REPOSITORY names (repository.xml beside this file is one), read once a process. Put and
// the methods EnableStatic and SetGateways change those instances in memory only: this machine's
// own network settings are never touched.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace System.Management
{
    public class ManagementBaseObject
    {
        internal readonly Dictionary<string, object> values;

        internal ManagementBaseObject(Dictionary<string, object> values) { this.values = values; }

        /// <summary>
        /// A property the instance does not hold reads as null in this stub, where
        /// System.Management throws a ManagementException; the setter adds any name.
        /// </summary>
        public object this[string propertyName]
        {
            get { object value; values.TryGetValue(propertyName, out value); return value; }
            set { values[propertyName] = value; }
        }
    }

    public class PropertyData
    {
        internal PropertyData(string name) { Name = name; }

        public string Name { get; private set; }
    }

    public class ManagementObject : ManagementBaseObject
    {
        // The method parameters that set a property, by the parameter's name.
        static readonly Dictionary<string, string> propertyOfParameter = new Dictionary<string, string>
        {
            { "IPAddress", "IPAddress" }, { "SubnetMask", "IPSubnet" }, { "DefaultIPGateway", "DefaultIPGateway" }
        };

        internal readonly string className;
        readonly ManagementObject stored;

        internal ManagementObject(string className, Dictionary<string, object> values, ManagementObject stored) : base(values)
        {
            this.className = className;
            this.stored = stored ?? this;
        }

        internal ManagementObject Copy() { return new ManagementObject(className, new Dictionary<string, object>(values), stored); }

        public PropertyData[] Properties { get { return values.Keys.Select(name => new PropertyData(name)).ToArray(); } }

        /// <summary>
        /// The method name is ignored and an empty parameter object comes back, so any name can be
        /// set on it; System.Management gives the method's declared in-parameters and rejects other
        /// names.
        /// </summary>
        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            return new ManagementBaseObject(new Dictionary<string, object>());
        }

        /// <summary>
        /// EnableStatic and SetGateways set the stored instance's addresses and give returnValue 0.
        /// </summary>
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, object options)
        {
            // The method name is ignored here: any call stores whichever of these three parameters
            // it carries and reports returnValue 0, whereas WMI runs the named method and can
            // return a nonzero code.
            lock (Repository.Instances)
            {
                foreach (var parameter in inParameters.values.Where(p => propertyOfParameter.ContainsKey(p.Key)))
                {
                    stored.values[propertyOfParameter[parameter.Key]] = parameter.Value;
                }
            }
            return new ManagementBaseObject(new Dictionary<string, object> { { "returnValue", 0u } });
        }

        public void Put()
        {
            lock (Repository.Instances)
            {
                foreach (var property in values) stored.values[property.Key] = property.Value;
            }
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects) { this.objects = objects; }

        public IEnumerator GetEnumerator() { return objects.GetEnumerator(); }
    }

    public class ManagementClass
    {
        readonly string className;

        public ManagementClass(string path) { className = path; }

        public ManagementObjectCollection GetInstances() { return Repository.Select(className, o => true); }
    }

    public class SelectQuery
    {
        internal readonly string className;
        internal readonly string condition;

        public SelectQuery(string className, string condition)
        {
            this.className = className;
            this.condition = condition;
        }
    }

    public class ManagementObjectSearcher
    {
        readonly SelectQuery query;

        public ManagementObjectSearcher(SelectQuery query) { this.query = query; }

        /// <summary>
        /// The condition has the form "Property = value".
        /// </summary>
        public ManagementObjectCollection Get()
        {
            string[] parts = query.condition.Split('=');
            string name = parts[0].Trim(), value = parts[1].Trim();
            return Repository.Select(query.className, o => o[name] != null && o[name].ToString() == value);
        }
    }

    static class Repository
    {
        static List<ManagementObject> instances;

        internal static List<ManagementObject> Instances
        {
            get
            {
                lock (typeof(Repository))
                {
                    if (instances == null)
                    {
                        instances = XDocument.Load(Environment.GetEnvironmentVariable("WMI_REPOSITORY")).Root.Elements("instance")
                            .Select(e => new ManagementObject((string)e.Attribute("class"),
                                e.Elements("property").ToDictionary(p => (string)p.Attribute("name"), p => Parse((string)p.Attribute("type"), p.Value)), null))
                            .ToList();
                    }
                    return instances;
                }
            }
        }

        internal static ManagementObjectCollection Select(string className, Func<ManagementObject, bool> filter)
        {
            lock (Instances)
            {
                return new ManagementObjectCollection(Instances.Where(o => o.className == className && filter(o)).Select(o => o.Copy()).ToList());
            }
        }

        /// <summary>
        /// A type such as UInt32 or String[]; an array's values are separated by commas.
        /// </summary>
        static object Parse(string typeName, string text)
        {
            Type type = Type.GetType("System." + typeName.Replace("[]", ""));
            if (!typeName.EndsWith("[]")) return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            string[] items = text.Split(',');
            Array array = Array.CreateInstance(type, items.Length);
            for (int i = 0; i < items.Length; i++) array.SetValue(Convert.ChangeType(items[i].Trim(), type, CultureInfo.InvariantCulture), i);
            return array;
        }
    }
}
