// Stand-in of the Windows management service (System.Management), which Mono does not provide
// (its searcher throws NotImplementedException). It answers only the two queries that the
// DraveVia journal header makes, Win32_Processor (Name) and Win32_OperatingSystem
// (TotalVisibleMemorySize, FreePhysicalMemory, in kilobytes), from /proc/cpuinfo and /proc/meminfo.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string queryString;

        public ManagementObjectSearcher(string queryString)
        {
            this.queryString = queryString;
        }

        /// <summary>One object per result of "select * from Class".</summary>
        public ManagementObjectCollection Get()
        {
            switch (queryString.Substring(queryString.LastIndexOf(' ') + 1))
            {
                case "Win32_Processor":
                    return Processors();
                case "Win32_OperatingSystem":
                    var memory = File.ReadAllLines("/proc/meminfo").Select(l => l.Split(':'))
                        .ToDictionary(p => p[0], p => p[1].Trim().Split(' ')[0]);
                    return new ManagementObjectCollection { new ManagementObject(new Dictionary<string, object> {
                        { "TotalVisibleMemorySize", ulong.Parse(memory["MemTotal"]) },
                        { "FreePhysicalMemory", ulong.Parse(memory["MemFree"]) } }) };
            }
            throw new NotSupportedException("Query not stood in: " + queryString);
        }

        /// <summary>One processor per physical package, as the Windows service counts them.</summary>
        private static ManagementObjectCollection Processors()
        {
            var output = new ManagementObjectCollection();
            var packages = new HashSet<string>();
            foreach (var block in File.ReadAllText("/proc/cpuinfo").Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                var fields = block.Split('\n').Where(l => l.Contains(':')).Select(l => l.Split(new[] { ':' }, 2))
                    .GroupBy(p => p[0].Trim()).ToDictionary(g => g.Key, g => g.First()[1].Trim());
                if (!fields.ContainsKey("processor") || !packages.Add(fields.TryGetValue("physical id", out var id) ? id : "0"))
                {
                    continue;
                }
                // ARM kernels give no model name, only the implementer and part codes.
                string name = fields.TryGetValue("model name", out var model) ? model :
                    "CPU implementer " + fields["CPU implementer"] + ", part " + fields["CPU part"];
                output.Add(new ManagementObject(new Dictionary<string, object> { { "Name", name } }));
            }
            return output;
        }

        /// <summary>Nothing is held between queries here.</summary>
        public void Dispose()
        {
        }
    }

    /// <summary>The results of a query; they hold nothing to release here.</summary>
    public class ManagementObjectCollection : List<ManagementObject>, IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> properties;

        internal ManagementObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object this[string propertyName]
        {
            get { return properties[propertyName]; }
        }
    }
}
