// Stands in for the framework's System.Management (WMI), which Mono does not implement. Only the
// members the project calls: the Win32_Process query (ProcessId, Description, CommandLine), read
// from /proc, and the USB unplug watcher, which never fires (there is no WMI event source here).
namespace System.Management
{
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;

    public class ObjectQuery
    {
        public string QueryString { get; set; }
    }

    public class WqlEventQuery : ObjectQuery
    {
        public WqlEventQuery(string queryString)
        {
            QueryString = queryString;
        }
    }

    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();

        public object this[string propertyName]
        {
            // A property that is not set gives null here, whereas System.Management throws a
            // ManagementException for an unknown property.
            get { return _properties.TryGetValue(propertyName, out object value) ? value : null; }
            set { _properties[propertyName] = value; }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _objects = objects;
        }

        public IEnumerator GetEnumerator() => _objects.GetEnumerator();
    }

    public class ManagementObjectSearcher
    {
        public ObjectQuery Query { get; set; } = new ObjectQuery();

        /// <summary>
        /// Runs "SELECT * FROM Win32_Process": one object per process in /proc. A process run by
        /// mono is listed under its assembly, as Windows lists a .NET program under its exe.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            string[] words = (Query.QueryString ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            int from = Array.FindIndex(words, w => w.Equals("FROM", StringComparison.OrdinalIgnoreCase));
            // Only the word after FROM is checked. Any SELECT list or WHERE clause is ignored, so
            // every process comes back with all three properties, where WMI would filter them.
            if (from < 0 || from + 1 >= words.Length || !words[from + 1].Equals("Win32_Process", StringComparison.OrdinalIgnoreCase))
            {
                throw new ManagementException("Unsupported query: " + Query.QueryString);
            }

            var list = new List<ManagementObject>();
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                if (!int.TryParse(Path.GetFileName(dir), out int pid))
                {
                    continue;
                }

                string[] argv;
                string image;
                try
                {
                    argv = File.ReadAllText(Path.Combine(dir, "cmdline")).Split('\0');
                    image = File.ReadAllText(Path.Combine(dir, "comm")).Trim();
                }
                catch (Exception)
                {
                    continue; // the process ended while listing
                }

                int last = argv.Length;
                while (0 < last && argv[last - 1] == "")
                {
                    last--;
                }
                argv = argv.Take(last).ToArray();

                var mo = new ManagementObject();
                mo["ProcessId"] = (uint)pid;
                string commandLine = null;
                if (0 < argv.Length)
                {
                    int start = 0;
                    if (Path.GetFileName(argv[0]).StartsWith("mono"))
                    {
                        start = Array.FindIndex(argv, 1, a => !a.StartsWith("-"));
                    }
                    if (start < 0)
                    {
                        start = 0;
                    }
                    image = Path.GetFileName(argv[start]);
                    var sb = new StringBuilder("\"" + argv[start] + "\"");
                    foreach (string a in argv.Skip(start + 1))
                    {
                        sb.Append(' ').Append(a.Contains(' ') ? "\"" + a + "\"" : a);
                    }
                    commandLine = sb.ToString();
                }
                mo["Description"] = image;
                mo["CommandLine"] = commandLine;
                list.Add(mo);
            }

            return new ManagementObjectCollection(list);
        }
    }

    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    public class EventArrivedEventArgs : EventArgs
    {
        public ManagementBaseObject NewEvent { get; internal set; }
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    /// <summary>
    /// No event source exists here: starting and stopping change nothing, and EventArrived is
    /// never raised.
    /// </summary>
    public class ManagementEventWatcher
    {
        private readonly WqlEventQuery _query;

        public ManagementEventWatcher(WqlEventQuery query)
        {
            _query = query;
        }

        public event EventArrivedEventHandler EventArrived;

        public void Start()
        {
        }

        public void Stop()
        {
        }
    }
}
