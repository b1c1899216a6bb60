// Stand-in for the framework's System.Management (WMI), which Mono leaves unimplemented. It answers
// WQL SELECTs on Win32_Process from /proc: the properties Name, ProcessId, Handle, ExecutablePath
// and CommandLine, a WHERE clause of comparisons joined by AND, and the GetOwner method from the
// process's user in the system's user database. Only the members the runtime calls.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message) { }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string query) { QueryString = query; }
        public string QueryString { get; set; }
    }

    public class SelectQuery : ObjectQuery
    {
        public SelectQuery(string className, string condition, string[] selectedProperties)
            : base("SELECT " + (selectedProperties == null || selectedProperties.Length == 0 ? "*" : string.Join(",", selectedProperties))
                + " FROM " + className + (string.IsNullOrEmpty(condition) ? "" : " WHERE " + condition)) { }
    }

    public class PropertyData
    {
        internal PropertyData(string name, object value) { Name = name; Value = value; }
        public string Name { get; }
        public object Value { get; }
    }

    public class ManagementObject
    {
        private readonly int _ProcessId;

        internal ManagementObject(int processId, List<PropertyData> properties) { _ProcessId = processId; Properties = properties; }

        public List<PropertyData> Properties { get; }

        public object this[string propertyName] =>
            (Properties.FirstOrDefault(p => string.Equals(p.Name, propertyName, StringComparison.OrdinalIgnoreCase)) ?? throw new ManagementException("Not found")).Value;

        /// <summary>Win32_Process.GetOwner: fills args with the user and domain; 0 on success, 8 when the process is gone.</summary>
        public object InvokeMethod(string methodName, object[] args)
        {
            if (methodName != "GetOwner") throw new ManagementException("Method not found");
            string user = Win32Process.Owner(_ProcessId);
            // The stub gives 8, which GetOwner uses for an unknown failure, whenever the status
            // file cannot be read. It never gives the access-denied codes of WMI.
            if (user == null) return 8u;
            args[0] = user;
            args[1] = Environment.MachineName;
            return 0u;
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> _Objects;
        internal ManagementObjectCollection(List<ManagementObject> objects) { _Objects = objects; }
        public int Count => _Objects.Count;
        public IEnumerator GetEnumerator() => _Objects.GetEnumerator();
        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex Select = new Regex(@"^\s*SELECT\s+(?<fields>\*|\w+(\s*,\s*\w+)*)\s+FROM\s+(?<class>\w+)(\s+WHERE\s+(?<where>.+?))?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex Comparison = new Regex(@"\G\s*(?<name>\w+)\s*(?<op><>|!=|<=|>=|=|<|>)\s*('(?<value>[^']*)'|""(?<value>[^""]*)""|(?<value>[-\w.]+))(\s+AND\s+(?=\S)|\s*$)", RegexOptions.IgnoreCase);

        public ManagementObjectSearcher(ObjectQuery query) { Query = query; }
        public ManagementObjectSearcher(string queryString) : this(new ObjectQuery(queryString)) { }

        public ObjectQuery Query { get; set; }

        public ManagementObjectCollection Get()
        {
            Match select = Select.Match(Query.QueryString ?? string.Empty);
            if (!select.Success) throw new ManagementException("Invalid query");
            // Any class other than Win32_Process throws "Invalid class" here, whereas WMI answers
            // a query on each class it defines.
            if (!string.Equals(select.Groups["class"].Value, "Win32_Process", StringComparison.OrdinalIgnoreCase)) throw new ManagementException("Invalid class");
            string[] fields = select.Groups["fields"].Value == "*" ? Win32Process.Names : select.Groups["fields"].Value.Split(',').Select(f => Win32Process.Name(f.Trim())).ToArray();
            string where = select.Groups["where"].Value;
            List<Match> comparisons = Comparison.Matches(where).Cast<Match>().ToList();
            // The comparisons must cover the whole WHERE text. So OR, NOT, LIKE, IS NULL or
            // parentheses, all of which WQL accepts, throw "Invalid query" here. An empty WHERE
            // matches every process.
            if (comparisons.Sum(c => c.Length) != where.Length) throw new ManagementException("Invalid query");
            comparisons.ForEach(c => Win32Process.Name(c.Groups["name"].Value));

            List<ManagementObject> objects = new List<ManagementObject>();
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                if (!int.TryParse(Path.GetFileName(dir), out int pid)) continue;
                Dictionary<string, object> process = Win32Process.Read(pid);
                if (process != null && comparisons.All(c => Compare(process[Win32Process.Name(c.Groups["name"].Value)], c.Groups["op"].Value, c.Groups["value"].Value)))
                    objects.Add(new ManagementObject(pid, fields.Select(f => new PropertyData(f, process[f])).ToList()));
            }
            return new ManagementObjectCollection(objects);
        }

        /// <summary>Numbers compare as numbers, text without regard to case; a null value satisfies nothing.</summary>
        private static bool Compare(object value, string op, string operand)
        {
            if (value == null) return false;
            int order = value is uint number && long.TryParse(operand, out long other)
                ? ((long)number).CompareTo(other)
                : string.Compare(value.ToString(), operand, StringComparison.OrdinalIgnoreCase);
            switch (op)
            {
                case "=": return order == 0;
                case "<": return order < 0;
                case ">": return order > 0;
                case "<=": return order <= 0;
                case ">=": return order >= 0;
                default: return order != 0;
            }
        }

        public void Dispose() { }
    }

    /// <summary>A Win32_Process read from /proc.</summary>
    internal static class Win32Process
    {
        public static readonly string[] Names = { "Name", "ProcessId", "Handle", "ExecutablePath", "CommandLine" };

        public static string Name(string name) => Names.FirstOrDefault(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)) ?? throw new ManagementException("Invalid query");

        /// <summary>The process's properties, or null when it has gone.</summary>
        public static Dictionary<string, object> Read(int pid)
        {
            string dir = "/proc/" + pid.ToString(CultureInfo.InvariantCulture);
            try
            {
                string commandLine = File.ReadAllText(dir + "/cmdline").Replace('\0', ' ').TrimEnd();
                // Name is the kernel's comm, which Linux cuts to 15 bytes and which lacks the file
                // extension that Win32_Process puts in its Name.
                return new Dictionary<string, object>
                {
                    { "Name", File.ReadAllText(dir + "/comm").TrimEnd('\n') },
                    { "ProcessId", (uint)pid },
                    { "Handle", pid.ToString(CultureInfo.InvariantCulture) },
                    { "ExecutablePath", ReadLink(dir + "/exe") },
                    { "CommandLine", commandLine.Length == 0 ? null : commandLine },
                };
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        /// <summary>The user name of the process's real user id, from /etc/passwd; null when the process has gone.</summary>
        public static string Owner(int pid)
        {
            string uid;
            try { uid = File.ReadAllLines("/proc/" + pid + "/status").First(l => l.StartsWith("Uid:")).Split(new[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]; }
            catch (IOException) { return null; }
            string[] entry = File.ReadAllLines("/etc/passwd").Select(l => l.Split(':')).FirstOrDefault(f => f.Length > 2 && f[2] == uid);
            return entry != null ? entry[0] : uid;
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int readlink(string path, byte[] buffer, int size);

        private static string ReadLink(string path)
        {
            byte[] buffer = new byte[4096];
            int length = readlink(path, buffer, buffer.Length);
            return length > 0 ? Encoding.UTF8.GetString(buffer, 0, length) : null;
        }
    }
}
