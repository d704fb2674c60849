// Stand-in for Windows' WMI (System.Management), which Mono does not implement: only the members
// the licence check calls. It answers its two queries from this machine's own files:
// Win32_OperatingSystem from /etc/os-release, Win32_Processor from /proc/cpuinfo.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    public class ManagementObject
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal ManagementObject(string name, object value)
        {
            properties[name] = value;
        }

        public object this[string propertyName] => GetPropertyValue(propertyName);

        public object GetPropertyValue(string propertyName)
        {
            if (!properties.TryGetValue(propertyName, out var value))
            {
                throw new ManagementException("Not found: " + propertyName);
            }
            return value;
        }
    }

    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message) { }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public IEnumerator GetEnumerator() => objects.GetEnumerator();
    }

    public class ManagementObjectSearcher
    {
        private readonly string className;

        public ManagementObjectSearcher(string queryString)
        {
            // "SELECT property FROM class": WMI compares class names without case.
            var words = queryString.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            var from = Array.FindIndex(words, w => w.Equals("FROM", StringComparison.OrdinalIgnoreCase));
            className = from >= 0 && from + 1 < words.Length ? words[from + 1] : queryString;
        }

        public ManagementObjectCollection Get()
        {
            if (className.Equals("Win32_OperatingSystem", StringComparison.OrdinalIgnoreCase))
            {
                return new ManagementObjectCollection(new List<ManagementObject> { new ManagementObject("Caption", OsCaption()) });
            }
            if (className.Equals("Win32_Processor", StringComparison.OrdinalIgnoreCase))
            {
                return new ManagementObjectCollection(Processors().Select(p => new ManagementObject("ProcessorId", ProcessorId(p))).ToList());
            }
            throw new ManagementException("Invalid class: " + className);
        }

        private static string OsCaption()
        {
            var fields = File.ReadAllLines("/etc/os-release")
                .Where(l => l.Contains("="))
                .ToDictionary(l => l.Substring(0, l.IndexOf('=')), l => l.Substring(l.IndexOf('=') + 1).Trim('"'));
            return fields.TryGetValue("PRETTY_NAME", out var name) ? name : fields["NAME"];
        }

        // One block of "key : value" lines a processor, blocks parted by a blank line.
        private static IEnumerable<Dictionary<string, string>> Processors()
        {
            var block = new Dictionary<string, string>();
            foreach (var line in File.ReadAllLines("/proc/cpuinfo").Concat(new[] { "" }))
            {
                var colon = line.IndexOf(':');
                if (colon > 0)
                {
                    block[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                }
                else if (line.Trim().Length == 0 && block.Count > 0)
                {
                    yield return block;
                    block = new Dictionary<string, string>();
                }
            }
        }

        // The processor's signature as CPUID leaf 1 gives it in EAX (family, model, stepping), in
        // hex, as the low half of WMI's ProcessorId.
        private static string ProcessorId(Dictionary<string, string> cpu)
        {
            int Field(string key) => cpu.TryGetValue(key, out var v) && int.TryParse(v, out var n) ? n : 0;
            int family = Field("cpu family"), model = Field("model");
            int baseFamily = Math.Min(family, 0xF);
            int signature = ((family - baseFamily) << 20) | ((model >> 4) << 16) | (baseFamily << 8) | ((model & 0xF) << 4) | Field("stepping");
            return signature.ToString("X8");
        }
    }
}
