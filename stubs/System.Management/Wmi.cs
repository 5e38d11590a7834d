// Stand-in for WMI, which these machines lack. It answers "SELECT ... FROM Class [WHERE Prop='value']"
// from the JSON file named by the environment variable WMI_DATA: an object whose keys are WMI class
// names, each an array of instances. Every instance comes back with all its properties, and the
// scope's namespace is not looked at.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace System.Management
{
    public class ManagementScope
    {
        public ManagementScope(string path) { }
    }

    public class ObjectQuery
    {
        internal readonly string QueryString;

        public ObjectQuery(string query) { QueryString = query; }
    }

    public class ManagementObjectSearcher
    {
        readonly string query;

        public ManagementObjectSearcher(string query) { this.query = query; }

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query) : this(query.QueryString) { }

        public ManagementObjectCollection Get()
        {
            var m = Regex.Match(query, @"\bFROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*'([^']*)')?\s*$", RegexOptions.IgnoreCase);
            if (!m.Success) throw new ArgumentException("Query not understood: " + query);
            string path = Environment.GetEnvironmentVariable("WMI_DATA");
            if (string.IsNullOrEmpty(path)) throw new InvalidOperationException("WMI_DATA is not set");
            // Class names and string comparisons are case-insensitive in WMI.
            var classes = new Dictionary<string, object>(
                (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(path)),
                StringComparer.OrdinalIgnoreCase);
            var found = new List<ManagementObject>();
            object rows;
            if (classes.TryGetValue(m.Groups[1].Value, out rows))
                foreach (Dictionary<string, object> row in (object[])rows)
                {
                    var o = new ManagementObject(row);
                    if (!m.Groups[2].Success || string.Equals(Convert.ToString(o[m.Groups[2].Value], CultureInfo.InvariantCulture),
                            m.Groups[3].Value, StringComparison.OrdinalIgnoreCase))
                        found.Add(o);
                }
            return new ManagementObjectCollection(found);
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects) { this.objects = objects; }

        public IEnumerator GetEnumerator() { return objects.GetEnumerator(); }
    }

    public class ManagementObject
    {
        readonly Dictionary<string, object> properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal ManagementObject(Dictionary<string, object> row)
        {
            // JSON arrays are arrays of strings here, as NetworkAddresses is in WMI.
            foreach (var p in row)
                properties[p.Key] = p.Value is object[] ? ((object[])p.Value).Cast<string>().ToArray() : p.Value;
        }

        // A property that the instance does not have reads as null.
        public object this[string propertyName]
        {
            get { object v; properties.TryGetValue(propertyName, out v); return v; }
        }
    }
}
