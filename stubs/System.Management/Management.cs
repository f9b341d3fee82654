/* Stand-in for WMI's System.Management, which Mono does not implement (it throws NotImplementedException).
 * It holds only what LorraVia calls, and serves the root\CIMV2 class Win32_PnPEntity from the machine's USB serial
 * devices as Linux shows them under /dev/serial/by-id: usb-EVDAVIO_BQC-4149_0001-if00 -> /dev/ttyACM0 is the
 * Ports-class entity with the caption "EVDAVIO BQC-4149 (/dev/ttyACM0)".
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public enum ImpersonationLevel
    {
        Default,
        Anonymous,
        Identify,
        Impersonate,
        Delegate
    }

    public enum AuthenticationLevel
    {
        Default,
        None,
        Connect,
        Call,
        Packet,
        PacketIntegrity,
        PacketPrivacy,
        Unchanged = -1
    }

    public class ConnectionOptions
    {
        public ImpersonationLevel Impersonation { get; set; }
        public AuthenticationLevel Authentication { get; set; }
        public bool EnablePrivileges { get; set; }
    }

    public class ManagementPath
    {
        public string Path { get; private set; }

        public ManagementPath(string path)
        {
            Path = path;
        }
    }

    public class ManagementScope
    {
        public ManagementPath Path { get; set; }
        public ConnectionOptions Options { get; set; }

        /* Only this machine's root\CIMV2 namespace is served */
        public void Connect()
        {
            if (!Regex.IsMatch(Path.Path, @"^\\\\[^\\]+\\root\\CIMV2$", RegexOptions.IgnoreCase))
            {
                throw new NotSupportedException("Only \\\\<machine>\\root\\CIMV2 is served: " + Path.Path);
            }
        }
    }

    public class ObjectQuery
    {
        public string QueryString { get; private set; }

        public ObjectQuery(string query)
        {
            QueryString = query;
        }
    }

    public class ManagementBaseObject
    {
        readonly Dictionary<string, object> _properties;

        internal ManagementBaseObject(Dictionary<string, object> properties)
        {
            _properties = properties;
        }

        /// <summary>
        /// An unknown property name throws KeyNotFoundException here, whereas System.Management
        /// throws ManagementException.
        /// </summary>
        public object this[string propertyName]
        {
            get { return _properties[propertyName]; }
        }
    }

    /// <summary>
    /// Only enumeration is offered here; the library's collection also has Count and can be
    /// disposed.
    /// </summary>
    public class ManagementObjectCollection : IEnumerable
    {
        readonly List<ManagementBaseObject> _objects;

        internal ManagementObjectCollection(List<ManagementBaseObject> objects)
        {
            _objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return _objects.GetEnumerator();
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        const string SerialDevicesById = "/dev/serial/by-id";

        readonly ManagementScope _scope;
        readonly ObjectQuery _query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            _scope = scope;
            _query = query;
        }

        /* Runs "SELECT * FROM <class> [WHERE <property> = '<value>']" */
        public ManagementObjectCollection Get()
        {
            _scope.Connect();
            Match query = Regex.Match(_query.QueryString, @"^\s*SELECT\s+\*\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*'([^']*)')?\s*$", RegexOptions.IgnoreCase);
            if (!query.Success)
            {
                throw new NotSupportedException("Query not served: " + _query.QueryString);
            }

            var objects = new List<ManagementBaseObject>();
            // A class other than Win32_PnPEntity gives an empty collection here, whereas WMI
            // reports an invalid class with a ManagementException. When /dev/serial/by-id is
            // missing, the collection is empty too.
            if (query.Groups[1].Value.Equals("Win32_PnPEntity", StringComparison.OrdinalIgnoreCase) && Directory.Exists(SerialDevicesById))
            {
                foreach (string link in Directory.GetFiles(SerialDevicesById).OrderBy(l => l))
                {
                    Dictionary<string, object> entity = SerialDeviceEntity(link);
                    if (entity != null && (!query.Groups[2].Success || string.Equals(entity[query.Groups[2].Value] as string, query.Groups[3].Value, StringComparison.OrdinalIgnoreCase)))
                    {
                        objects.Add(new ManagementBaseObject(entity));
                    }
                }
            }
            return new ManagementObjectCollection(objects);
        }

        public void Dispose()
        {
        }

        [System.Runtime.InteropServices.DllImport("libc")]
        static extern int readlink(string path, byte[] buffer, int bufferSize);

        /* usb-<vendor>_<product>_<serial>-if<nn> linked at a device gives "<vendor> <product> (<device>)" */
        static Dictionary<string, object> SerialDeviceEntity(string link)
        {
            byte[] target = new byte[4096];
            int targetLength = readlink(link, target, target.Length);
            Match name = Regex.Match(Path.GetFileName(link), @"^usb-(.+)_[^_]+-if\d+");
            if (!name.Success || targetLength <= 0)
            {
                return null;
            }

            string device = Path.GetFullPath(Path.Combine(SerialDevicesById, Text.Encoding.UTF8.GetString(target, 0, targetLength)));
            if (!File.Exists(device))
            {
                return null;
            }

            string caption = name.Groups[1].Value.Replace('_', ' ') + " (" + device + ")";
            return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            {
                { "Caption", caption },
                { "Name", caption },
                { "PNPClass", "Ports" }
            };
        }
    }
}
