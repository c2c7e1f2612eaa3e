// Replacement for the System.Management (WMI) query that GlobalDataSettings makes,
// "SELECT Capacity FROM Win32_PhysicalMemory". System.Management throws NotImplementedException
// under Mono, so the build uses this instead when not on Windows. It answers from this machine's
// real memory size (Linux: the online memory blocks in /sys, else MemTotal in /proc/meminfo), as
// one memory module. Only the members the library calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        private readonly string _query;

        public ManagementObjectSearcher(string query)
        {
            _query = query;
        }

        public IEnumerable<ManagementObject> Get()
        {
            if (!_query.Trim().Equals("SELECT Capacity FROM Win32_PhysicalMemory", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("Only the physical memory query is replaced: " + _query);
            var module = new ManagementObject();
            module.Properties["Capacity"] = new PropertyData { Value = PhysicalMemoryBytes() };
            return new[] { module };
        }

        private static ulong PhysicalMemoryBytes()
        {
            const string blocks = "/sys/devices/system/memory";
            if (File.Exists(Path.Combine(blocks, "block_size_bytes")))
            {
                ulong blockSize = ulong.Parse(File.ReadAllText(Path.Combine(blocks, "block_size_bytes")).Trim(), NumberStyles.HexNumber);
                int online = Directory.GetDirectories(blocks, "memory*")
                    .Count(block => File.Exists(Path.Combine(block, "online")) && File.ReadAllText(Path.Combine(block, "online")).Trim() == "1");
                if (online > 0)
                    return blockSize * (ulong)online;
            }
            string total = File.ReadLines("/proc/meminfo").First(line => line.StartsWith("MemTotal:"));
            return ulong.Parse(total.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1], CultureInfo.InvariantCulture) * 1024;
        }
    }

    public class ManagementObject
    {
        public readonly Dictionary<string, PropertyData> Properties = new Dictionary<string, PropertyData>();
    }

    public class PropertyData
    {
        public object Value;
    }
}
