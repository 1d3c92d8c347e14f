// WMI stand-in: WMI is a Windows service and Mono's System.Management does not query it, so these
// classes evaluate AppLic's WQL over the instances in wmi.xml beside the running program.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string query;

        public ManagementObjectSearcher(string query)
        {
            this.query = query;
        }

        // SELECT * FROM <class> [WHERE <property>='<value>']
        public ManagementObjectCollection Get()
        {
            Match m = Regex.Match(query, @"^\s*SELECT\s+\*\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*'([^']*)')?\s*$", RegexOptions.IgnoreCase);
            // A query not matching this pattern gives an empty class name and no objects in this
            // stub, unlike System.Management, where an invalid query throws a ManagementException.
            return new ManagementObjectCollection(ManagementObject.Instances(m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value).Select(e => new ManagementObject(e)));
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable<ManagementObject>
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(IEnumerable<ManagementObject> objects)
        {
            this.objects = objects.ToList();
        }

        public IEnumerator<ManagementObject> GetEnumerator() => objects.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ManagementObject
    {
        private readonly XElement instance;

        // <class>.<property>='<value>'
        public ManagementObject(string path)
        {
            Match m = Regex.Match(path, @"^(\w+)\.(\w+)='(.*)'$");
            instance = Instances(m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value).FirstOrDefault();
        }

        internal ManagementObject(XElement instance)
        {
            this.instance = instance;
        }

        /// <summary>
        /// A missing property, or a path that matched no instance, gives null in this stub, unlike
        /// System.Management, which throws a ManagementException.
        /// </summary>
        public object this[string propertyName] => instance?.Attribute(propertyName)?.Value;

        internal static IEnumerable<XElement> Instances(string className, string property, string value)
        {
            XElement machine = XElement.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wmi.xml"));
            return machine.Elements()
                .Where(e => string.Equals(e.Name.LocalName, className, StringComparison.OrdinalIgnoreCase))
                .Where(e => property == "" || string.Equals((string)e.Attribute(property), value, StringComparison.OrdinalIgnoreCase));
        }
    }
}
