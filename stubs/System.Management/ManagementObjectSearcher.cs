// Stand-in for Windows Management Instrumentation (WMI), which Linux lacks. Only what the library
// calls: a "select * from Win32_PnPEntity" query answers one object per name in the PNP_ENTITIES
// environment variable (names separated by ';'); a query of any other class answers none.
using System.Collections.Generic;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string queryString;

        public ManagementObjectSearcher(string queryString)
        {
            this.queryString = queryString;
        }

        public ManagementObjectCollection Get()
        {
            ManagementObjectCollection found = new ManagementObjectCollection();
            if (queryString.Trim().EndsWith(" Win32_PnPEntity", StringComparison.OrdinalIgnoreCase))
            {
                string names = Environment.GetEnvironmentVariable("PNP_ENTITIES") ?? "";
                foreach (string name in names.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                    found.Add(new ManagementBaseObject(name));
            }
            return found;
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : List<ManagementBaseObject>
    {
    }

    public class ManagementBaseObject
    {
        public readonly Dictionary<string, PropertyData> Properties = new Dictionary<string, PropertyData>();

        public ManagementBaseObject(string name)
        {
            Properties["Name"] = new PropertyData { Value = name };
        }
    }

    public class PropertyData
    {
        public object Value;
    }
}
