// Stand-in for Windows' WMI (System.Management) where there is no Windows. It answers the queries
// of the OBBETOR Alpha programs from the stand-in machine that stubs/windows.c keeps in the working
// folder, and from /proc:
//   MSFT_Disk (Number, Location) from the files \\.\PhysicalDriveN;
//   MSFT_Partition (DiskNumber, PartitionNumber, DriveLetter, Size) from the disk files they name;
//   Win32_Process (ProcessId, ExecutablePath, Name) from /proc/<pid>/exe.
// A WHERE clause of Prop=value terms joined by OR is honoured; any other class throws.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObject
    {
        internal readonly Dictionary<string, object> Props = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string name]
        {
            get { object v; return Props.TryGetValue(name, out v) ? v : null; }
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        internal readonly List<ManagementObject> Items = new List<ManagementObject>();

        public IEnumerator GetEnumerator() { return Items.GetEnumerator(); }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string query;

        public ManagementObjectSearcher(string query) { this.query = query; }

        public ManagementObjectSearcher(string scope, string query) { this.query = query; }

        public void Dispose() { }

        [DllImport("libc", SetLastError = true)]
        private static extern int readlink(string path, byte[] buf, int size);

        public ManagementObjectCollection Get()
        {
            Match q = Regex.Match(query, @"\bFROM\s+(\w+)(?:\s+WHERE\s+(.+))?$", RegexOptions.IgnoreCase);
            string cls = q.Groups[1].Value;
            List<ManagementObject> all;
            if (cls.Equals("MSFT_Disk", StringComparison.OrdinalIgnoreCase)) all = Disks();
            else if (cls.Equals("MSFT_Partition", StringComparison.OrdinalIgnoreCase)) all = Partitions();
            else if (cls.Equals("Win32_Process", StringComparison.OrdinalIgnoreCase)) all = Processes();
            else throw new NotSupportedException("The WMI stand-in has no class " + cls);
            ManagementObjectCollection found = new ManagementObjectCollection();
            foreach (ManagementObject o in all)
            {
                bool hit = !q.Groups[2].Success;
                foreach (string term in Regex.Split(q.Groups[2].Value, @"\s+OR\s+", RegexOptions.IgnoreCase))
                {
                    Match t = Regex.Match(term.Trim(), @"^(\w+)\s*=\s*'?([^']*)'?$");
                    if (t.Success && String.Equals(Convert.ToString(o[t.Groups[1].Value]), t.Groups[2].Value, StringComparison.OrdinalIgnoreCase))
                        hit = true;
                }
                if (hit) found.Items.Add(o);
            }
            return found;
        }

        private static ManagementObject Make(params object[] nameValues)
        {
            ManagementObject o = new ManagementObject();
            for (int i = 0; i < nameValues.Length; i += 2) o.Props[(string)nameValues[i]] = nameValues[i + 1];
            return o;
        }

        // Attached disk N is the file \\.\PhysicalDriveN: the disk file's path, then its letter.
        private static List<ManagementObject> Disks()
        {
            List<ManagementObject> disks = new List<ManagementObject>();
            foreach (string f in Directory.GetFiles("."))
            {
                Match m = Regex.Match(Path.GetFileName(f), @"^\\\\\.\\PhysicalDrive(\d+)$");
                if (!m.Success) continue;
                string[] lines = File.ReadAllLines(f);
                disks.Add(Make("Number", UInt32.Parse(m.Groups[1].Value), "Location", lines.Length > 0 ? lines[0] : ""));
            }
            return disks;
        }

        // A disk file holds maximum=<bytes>, then partition=N once it has a partition; the disk's
        // letter is the second line of its \\.\PhysicalDriveN file.
        private static List<ManagementObject> Partitions()
        {
            List<ManagementObject> parts = new List<ManagementObject>();
            foreach (ManagementObject d in Disks())
            {
                string vhd = (string)d["Location"];
                if (!File.Exists(vhd)) continue;
                string text = File.ReadAllText(vhd);
                string[] disk = File.ReadAllLines(@"\\.\PhysicalDrive" + d["Number"]);
                Match part = Regex.Match(text, @"^partition=(\d+)", RegexOptions.Multiline);
                Match max = Regex.Match(text, @"^maximum=(\d+)", RegexOptions.Multiline);
                if (!part.Success) continue;
                parts.Add(Make("DiskNumber", d["Number"], "PartitionNumber", UInt32.Parse(part.Groups[1].Value),
                    "DriveLetter", disk.Length > 1 && disk[1].Length > 0 ? disk[1][0] : '\0',
                    "Size", max.Success ? UInt64.Parse(max.Groups[1].Value) : 0UL));
            }
            return parts;
        }

        private static List<ManagementObject> Processes()
        {
            List<ManagementObject> procs = new List<ManagementObject>();
            byte[] buf = new byte[4096];
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                uint pid;
                if (!UInt32.TryParse(Path.GetFileName(dir), out pid)) continue;
                int n = readlink(dir + "/exe", buf, buf.Length);
                string exe = n > 0 ? Encoding.UTF8.GetString(buf, 0, n) : null;
                procs.Add(Make("ProcessId", pid, "ExecutablePath", exe, "Name", exe != null ? Path.GetFileName(exe) : null));
            }
            return procs;
        }
    }
}
