// Stand-in for the members of System.Management (WMI) that Util.KillProcessTree calls, which Mono
// does not implement: answers "Select * From Win32_Process Where ParentProcessID=<pid>" from /proc,
// each process with its ProcessID and Name.
using System.Collections;
using System.IO;

namespace System.Management
{
    class ManagementObjectSearcher : IDisposable
    {
        private string query;

        public ManagementObjectSearcher(string queryString)
        {
            query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            // Only the value after the last '=' is read; unlike WMI, the rest of the query is
            // ignored.
            string parentId = query.Substring(query.LastIndexOf('=') + 1).Trim();
            ManagementObjectCollection children = new ManagementObjectCollection();
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                int pid;
                if (!int.TryParse(Path.GetFileName(dir), out pid))
                {
                    continue;
                }
                try
                {
                    // /proc/<pid>/stat: pid (name) state ppid ...
                    string stat = File.ReadAllText(dir + "/stat");
                    int open = stat.IndexOf('('), close = stat.LastIndexOf(')');
                    if (stat.Substring(close + 2).Split(' ')[1] == parentId)
                    {
                        children.Add(new ManagementObject(pid, stat.Substring(open + 1, close - open - 1)));
                    }
                }
                catch (IOException)
                {
                    // the process ended while the list was read
                }
            }
            return children;
        }

        // /proc holds nothing open between queries
        public void Dispose()
        {
        }
    }

    class ManagementObjectCollection : ArrayList, IDisposable
    {
        public void Dispose()
        {
        }
    }

    class ManagementObject
    {
        private Hashtable properties = new Hashtable();

        public ManagementObject(int processId, string name)
        {
            properties["ProcessID"] = processId;
            properties["Name"] = name;
        }

        public object this[string propertyName]
        {
            get
            {
                return properties[propertyName];
            }
        }
    }
}
