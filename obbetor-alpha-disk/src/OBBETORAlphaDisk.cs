using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

// OBBETOR Alpha product VHD manager.
//
// VHD grammar is OBBETOR-Alpha-specific and deliberately different from OBBETOR Lab:
//   file  : obbetor-vhd-obbetor-alpha[-N].vhdx
//   label : "OBBETOR Alpha"  (shown in Explorer as [OBBETOR Alpha (F:)])
// Detach asks virtdisk.dll first (so the loopback device is closed cleanly and
// the file is left free to delete); diskpart remains as a fallback.
internal static class OBBETORAlphaDisk
{
    /// <summary>
    /// Text written into the vault's .obbetor-alpha-disk marker file by Finish.
    /// </summary>
    private const string Marker = "obbetor-vhd-obbetor-alpha";
    /// <summary>
    /// DeviceId for VIRTUAL_STORAGE_TYPE; 3 is the virtdisk API's VHDX device type, used by every
    /// open and create call.
    /// </summary>
    private const uint DEV_VHDX = 3;
    /// <summary>
    /// Requested drive letter, '\0' meaning none; set from the fifth argument of create/recreate or
    /// from mountLetter in the config during Attach, and read only by FreeLetter.
    /// </summary>
    private static char _want = '\0';
    /// <summary>
    /// Install root shared with ReservedLetters; it stays empty when no root is passed, which makes
    /// ReservedLetters return an empty set.
    /// </summary>
    private static string _root = "";
    /// <summary>
    /// Log file path; it stays null when there is no root or the logs folder cannot be created, and
    /// Log then writes nothing.
    /// </summary>
    private static string _log;

    /// <summary>
    /// OEM code page used both to encode diskpart scripts and to decode diskpart's console output.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern uint GetOEMCP();

    [DllImport("virtdisk.dll", CharSet = CharSet.Unicode)]
    private static extern int CreateVirtualDisk(ref VIRTUAL_STORAGE_TYPE type, string path,
        int access, IntPtr sd, int flags, uint providerFlags, IntPtr parameters,
        IntPtr overlapped, out IntPtr handle);

    [DllImport("virtdisk.dll", CharSet = CharSet.Unicode)]
    private static extern int OpenVirtualDisk(ref VIRTUAL_STORAGE_TYPE type, string path,
        int access, int flags, IntPtr parameters, out IntPtr handle);

    [DllImport("virtdisk.dll")]
    private static extern int AttachVirtualDisk(IntPtr handle, IntPtr sd, int flags,
        uint providerFlags, IntPtr parameters, IntPtr overlapped);

    [DllImport("virtdisk.dll")]
    private static extern int DetachVirtualDisk(IntPtr handle, int flags, uint providerFlags);

    [DllImport("virtdisk.dll", CharSet = CharSet.Unicode)]
    private static extern int GetVirtualDiskPhysicalPath(IntPtr handle, ref int sizeBytes, StringBuilder path);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr h);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr p, uint access, out IntPtr token);

    /// <summary>
    /// Pack = 4 places Luid at offset 4 right after Count, matching the native layout of one LUID
    /// (two 32-bit fields) plus attributes; default packing would move the long to offset 8.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct TOKEN_PRIVILEGES { public uint Count; public long Luid; public uint Attr; }

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool LookupPrivilegeValue(string sys, string name, out long luid);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool AdjustTokenPrivileges(IntPtr token, bool disableAll,
        ref TOKEN_PRIVILEGES state, int len, IntPtr prev, IntPtr retLen);

    /// <summary>
    /// Argument layout: a[0] verb, a[1] VHD path; create/recreate take a[2] size in GB, a[3] root
    /// and optional a[4] letter, while attach, detach and remove take an optional root in a[2]. The
    /// returned int is the process exit code.
    /// </summary>
    private static int Main(string[] a)
    {
        try
        {
            if (a.Length < 2) return 10;
            string verb = a[0].ToLowerInvariant();
            if (verb == "uninstall") return Uninstall(a);
            // Quotes are trimmed because callers may pass quoted paths, and GetFullPath normalises
            // relative paths before SafeVhd inspects the file name.
            string vhd = Path.GetFullPath(a[1].Trim().Trim('"'));
            if (!SafeVhd(vhd)) return 11;
            // The root's position depends on the verb: index 3 for create/recreate, index 2
            // otherwise; a missing argument yields an empty root.
            string rootArg = (verb == "create" || verb == "recreate") ? (a.Length > 3 ? a[3] : "") : (a.Length > 2 ? a[2] : "");
            string root = (rootArg ?? "").Trim().Trim('"');
            if (root.Length > 0)
            {
                root = Path.GetFullPath(root);
                if (!SafeRoot(root)) return 11;
                // Failure to create the logs folder is swallowed, leaving _log null so later
                // logging is silent.
                try { Directory.CreateDirectory(Path.Combine(root, "logs")); _log = Path.Combine(root, "logs", "obbetor-alpha-disk.log"); } catch { }
            }
            _root = root;
            Log("=== " + verb + " " + vhd + " root=" + root + (_want != 0 ? " letter=" + _want : ""));
            switch (verb)
            {
                case "create":
                    {
                        if (a.Length < 4) return 10;
                        // The size must parse as an integer of at least 4 GB; otherwise this is a
                        // usage error 10.
                        int gb; if (!int.TryParse(a[2], out gb) || gb < 4) return 10;
                        // Only the first character is kept and upper-cased, e.g. "g:" gives 'G';
                        // FreeLetter later decides whether it is usable.
                        if (a.Length > 4 && a[4].Trim().Length > 0) _want = Char.ToUpperInvariant(a[4].Trim()[0]);
                        // CraftFirewall returns Create's code unchanged and touches the firewall
                        // only when that code is 0 and a root was given.
                        return CraftFirewall(root, Create(vhd, gb, root));
                    }
                case "recreate":
                    {
                        if (a.Length < 4) return 10;
                        int gb; if (!int.TryParse(a[2], out gb) || gb < 4) return 10;
                        if (a.Length > 4 && a[4].Trim().Length > 0) _want = Char.ToUpperInvariant(a[4].Trim()[0]);
                        // Remove detaches and deletes the old file first; a nonzero result (31)
                        // stops before a new disk is created.
                        int rc = Remove(vhd); if (rc != 0) return rc;
                        return CraftFirewall(root, Create(vhd, gb, root));
                    }
                case "attach":
                    return CraftFirewall(root, Attach(vhd, root));
                case "detach":
                    // Detach reports nothing back, so this verb always exits 0, including when the
                    // disk was not attached.
                    Detach(vhd); return 0;
                case "remove":
                    return Remove(vhd);
                default:
                    return 10;
            }
        }
        catch (Exception ex)
        {
            // Any exception escaping a verb is logged (if a log exists) and mapped to exit code
            // 40.
            Log("FATAL " + ex);
            return 40;
        }
    }

    /// <summary>
    /// Uninstall arguments: a[1] root, a[2] fallback VHD path, optional a[3] "detach" to keep the
    /// file. The root must pass SafeRoot before the log or config is touched.
    /// </summary>
    private static int Uninstall(string[] a)
    {
        if (a.Length < 3) return 10;
        string root = Path.GetFullPath(a[1].Trim().Trim('"'));
        if (!SafeRoot(root)) return 11;
        _root = root;
        try { Directory.CreateDirectory(Path.Combine(root, "logs")); _log = Path.Combine(root, "logs", "obbetor-alpha-disk.log"); } catch { }
        string vhd = "";
        try
        {
            string cfg = File.ReadAllText(Path.Combine(root, "isolation-portable.json"));
            // The pattern allows backslash escapes inside the string, and Unescape turns the
            // doubled backslashes written by JsonString back into single ones.
            Match m = Regex.Match(cfg, "\"vhdPath\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            if (m.Success) vhd = Regex.Unescape(m.Groups[1].Value);
        }
        catch { }
        // The config's vhdPath wins; the command-line path is used when the config is unreadable,
        // has no vhdPath, or points to a file that no longer exists.
        if (vhd.Length == 0 || !File.Exists(vhd))
        {
            vhd = Path.GetFullPath(a[2].Trim().Trim('"'));
        }
        bool detachOnly = a.Length > 3 && a[3].ToLowerInvariant() == "detach";
        // The firewall rule is removed before any VHD check, so a refused or missing VHD still
        // clears the rule.
        CraftFirewallRemove(root);
        Log("=== uninstall root=" + root + " vhd=" + vhd + " mode=" + (detachOnly ? "detach" : "remove"));
        // A path taken from the config gets the same SafeVhd check as command-line paths and is
        // refused with 11.
        if (!SafeVhd(vhd)) { Log("refused vhd " + vhd); return 11; }
        // A VHD that is already gone counts as a successful uninstall.
        if (!File.Exists(vhd))
        {
            Log("no vhd file");
            return 0;
        }
        if (detachOnly) { Detach(vhd); return 0; }
        return Remove(vhd);
    }

    /// <summary>
    /// Game server executable under the root that the firewall rule is scoped to.
    /// </summary>
    private static string CraftExe(string root)
    {
        return Path.Combine(root, "games", "GarbeLio-Cheetah", "engine", "bin", "luanti.exe");
    }

    /// <summary>
    /// Runs netsh hidden, logs its arguments, exit code and standard output, and returns the exit
    /// code, or -1 if the process could not be started.
    /// </summary>
    private static int Netsh(string args)
    {
        try
        {
            ProcessStartInfo psi = new ProcessStartInfo("netsh.exe", args);
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            using (Process p = Process.Start(psi))
            {
                string outp = p.StandardOutput.ReadToEnd();
                p.WaitForExit(20000);
                Log("netsh " + args + " -> " + p.ExitCode + " " + outp.Trim());
                return p.ExitCode;
            }
        }
        catch (Exception ex) { Log("netsh failed " + ex.Message); return -1; }
    }

    private static void CraftFirewallRemove(string root)
    {
        if (String.IsNullOrEmpty(root)) return;
        // The delete matches both rule name and program path, so only the rule for this root's
        // executable is removed.
        Netsh("advfirewall firewall delete rule name=\"OBBETOR Craft\" program=\"" + CraftExe(root) + "\"");
    }

    /// <summary>
    /// Passes a verb's result through unchanged; on success with a root it deletes then re-adds the
    /// rule, so repeated attaches leave one rule instead of duplicates.
    /// </summary>
    private static int CraftFirewall(string root, int rc)
    {
        if (rc != 0 || String.IsNullOrEmpty(root)) return rc;
        CraftFirewallRemove(root);
        Netsh("advfirewall firewall add rule name=\"OBBETOR Craft\" dir=in action=allow enable=yes profile=any"
            + " remoteip=127.0.0.1 program=\"" + CraftExe(root)
            + "\" description=\"OBBETOR Craft local game server (loopback only)\"");
        return rc;
    }

    private static bool SafeVhd(string p)
    {
        // The file name may carry up to two numeric suffixes, e.g.
        // obbetor-vhd-obbetor-alpha-2-3.vhdx. UNC paths and Lab or Extra locations are rejected.
        if (!Regex.IsMatch(Path.GetFileName(p), "^obbetor-vhd-obbetor-alpha(-\\d+){0,2}\\.vhdx$", RegexOptions.IgnoreCase)) return false;
        // The lowered copy makes the substring checks case-insensitive; a leading double backslash
        // marks a UNC path.
        string lp = p.ToLowerInvariant();
        if (lp.Contains("zenvizo-data-lab") || lp.Contains("\\obbetor-extra") || lp.StartsWith("\\\\")) return false;
        return true;
    }

    private static bool SafeRoot(string r)
    {
        // A root is accepted only if it is not under a Windows, Lab or Extra path, and it is
        // either named obbetor-alpha[-N] or contains portable.flag.
        string lp = r.ToLowerInvariant().TrimEnd('\\');
        // The "\\windows" substring also rejects any component that merely starts with windows,
        // e.g. D:\WindowsApps\obbetor-alpha.
        if (lp.Contains("zenvizo-data-lab") || lp.Contains("\\obbetor-extra") || lp.Contains("\\windows")) return false;
        // install dirs (obbetor-alpha / obbetor-alpha-2 …), or a folder marked portable
        return Regex.IsMatch(Path.GetFileName(lp), "^obbetor-alpha(-\\d+)?$")
            || File.Exists(Path.Combine(r, "portable.flag"));
    }

    /// <summary>
    /// Appends one timestamped line; any failure is swallowed so logging never breaks an operation,
    /// and nothing is written while _log is null.
    /// </summary>
    private static void Log(string m)
    {
        try { if (_log != null) File.AppendAllText(_log, "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] " + m + "\r\n"); } catch { }
    }

    // diskpart reads the script file in the OEM code page, without a BOM.
    // A path that does not survive the OEM code page must fail early instead
    // of reaching diskpart.
    private static byte[] OemScript(string[] lines)
    {
        Encoding oem;
        try
        {
            // ExceptionFallback: an unrepresentable char (non-Latin username) must
            // throw HERE - the default replacement fallback would silently write
            // '?' and diskpart would then format/assign the wrong thing.
            oem = Encoding.GetEncoding((int)GetOEMCP(),
                new EncoderExceptionFallback(), new DecoderExceptionFallback());
        }
        catch (Exception ex) { Log("oem cp: " + ex.Message); oem = Encoding.ASCII; }
        // Lines are joined with CRLF plus a trailing CRLF so diskpart reads the final command as a
        // full line.
        string text = String.Join("\r\n", lines) + "\r\n";
        try
        {
            byte[] bytes = oem.GetBytes(text);
            // The round trip also catches lossy mappings that do not throw, such as the ASCII
            // fallback turning a non-ASCII character into '?'.
            if (oem.GetString(bytes) != text) return null; // round-trip lossy
            return bytes;
        }
        catch (EncoderFallbackException) { return null; }
    }

    /// <summary>
    /// Writes the script to a temp file, runs diskpart /s on it and returns diskpart's exit code,
    /// or -2 without running anything when the script cannot be encoded; the temp file is deleted
    /// in the finally block.
    /// </summary>
    private static int Diskpart(params string[] lines)
    {
        byte[] script = OemScript(lines);
        if (script == null)
        {
            Log("diskpart [" + string.Join(" | ", lines) +
                "] refused: path not representable in OEM code page " + GetOEMCP());
            return -2;
        }
        // A random 8-hex-digit suffix keeps concurrent runs from sharing one script file.
        string tmp = Path.Combine(Path.GetTempPath(), "obbetor-alpha-dp-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".txt");
        File.WriteAllBytes(tmp, script);
        try
        {
            // diskpart is started by full path under the system directory rather than found
            // through PATH.
            ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "diskpart.exe"), "/s \"" + tmp + "\"");
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            // Output is decoded in the OEM code page to match diskpart's console text; if the
            // encoding lookup fails, the default decoding stays.
            try { psi.StandardOutputEncoding = Encoding.GetEncoding((int)GetOEMCP()); } catch { }
            using (Process p = Process.Start(psi))
            {
                string outp = p.StandardOutput.ReadToEnd();
                // Up to three minutes are allowed, since the script may create, attach and format
                // a disk.
                p.WaitForExit(180000);
                Log("diskpart [" + string.Join(" | ", lines) + "] exit=" + p.ExitCode);
                // diskpart's full output is logged only when it fails.
                if (p.ExitCode != 0) Log(outp.Trim());
                return p.ExitCode;
            }
        }
        finally { try { File.Delete(tmp); } catch { } }
    }

    // ---------------- virtdisk.dll ----------------

    private static void EnablePrivilege(string name)
    {
        // Enables one named privilege on this process's token; every failure is ignored and the
        // caller continues either way.
        IntPtr token;
        // TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY
        if (!OpenProcessToken(GetCurrentProcess(), 0x28, out token)) return;
        try
        {
            long luid;
            if (!LookupPrivilegeValue(null, name, out luid)) return;
            TOKEN_PRIVILEGES tp = new TOKEN_PRIVILEGES();
            tp.Count = 1; tp.Luid = luid; tp.Attr = 0x2; // SE_PRIVILEGE_ENABLED
            // Length 0 and null pointers mean the previous privilege state is not requested.
            AdjustTokenPrivileges(token, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero);
        }
        finally { CloseHandle(token); }
    }

    /// <summary>
    /// Storage type shared by every open and create call: VHDX device plus the Microsoft vendor
    /// GUID.
    /// </summary>
    private static VIRTUAL_STORAGE_TYPE VhdxType()
    {
        VIRTUAL_STORAGE_TYPE t; t.DeviceId = DEV_VHDX; t.VendorId = VendorMicrosoft; return t;
    }

    /// <summary>
    /// The virtdisk API's VIRTUAL_STORAGE_TYPE_VENDOR_MICROSOFT identifier.
    /// </summary>
    private static readonly Guid VendorMicrosoft = new Guid("EC984AEC-A0F9-47E9-901F-71415A66345B");

    /// <summary>
    /// Mirrors the native VIRTUAL_STORAGE_TYPE, a 32-bit DeviceId followed by a GUID, passed by
    /// reference to virtdisk.
    /// </summary>
    private struct VIRTUAL_STORAGE_TYPE
    {
        public uint DeviceId;
        public Guid VendorId;
    }

    // Attaches an open VDISK handle and returns the PhysicalDriveNN number, or a
    // negative virtdisk/storage error.
    private static int VdAttachHandle(IntPtr h, out string err)
    {
        err = "";
        EnablePrivilege("SeManageVolumePrivilege");
        // Eight bytes hold ATTACH_VIRTUAL_DISK_PARAMETERS version 1: Version at offset 0, a
        // reserved zero at offset 4.
        IntPtr attachParam = Marshal.AllocHGlobal(8);
        int rc;
        try
        {
            Marshal.WriteInt32(attachParam, 0, 1); // ATTACH_VIRTUAL_DISK_VERSION_1
            Marshal.WriteInt32(attachParam, 4, 0);
            // Flag 4 is permanent lifetime, so the disk stays attached after its handle is closed;
            // this is why callers close the handle at once and VdDetach must reopen the file.
            rc = AttachVirtualDisk(h, IntPtr.Zero, 4 /*PERMANENT_LIFETIME*/, 0, attachParam, IntPtr.Zero);
            // -1 is the attach-failure code that VdCreateAttach and VdAttach test for.
            if (rc != 0) { err = "AttachVirtualDisk " + rc; return -1; }
        }
        finally { Marshal.FreeHGlobal(attachParam); }
        // size is in bytes: 1024 bytes equals the StringBuilder's 512 UTF-16 characters.
        int size = 1024;
        StringBuilder sb = new StringBuilder(512);
        int rc2 = GetVirtualDiskPhysicalPath(h, ref size, sb);
        if (rc2 != 0) { err = "GetVirtualDiskPhysicalPath " + rc2; return -2; }
        // A physical path such as \\.\PhysicalDrive3 yields disk number 3.
        Match m = Regex.Match(sb.ToString(), "PhysicalDrive(\\d+)$", RegexOptions.IgnoreCase);
        Log("virtdisk attached " + sb);
        // -2 means attached but the number is unknown; Create then polls WMI, and VdAttach still
        // reports success.
        if (!m.Success) return -2;
        return int.Parse(m.Groups[1].Value);
    }

    /// <summary>
    /// Opens an existing VHDX and returns the handle, or IntPtr.Zero with err set; the caller must
    /// close a nonzero handle.
    /// </summary>
    private static IntPtr VdOpen(string vhd, out string err)
    {
        err = "";
        IntPtr h = IntPtr.Zero;
        // OpenVirtualDiskParameters: Version=2, all other fields zeroed.
        VIRTUAL_STORAGE_TYPE type = VhdxType();
        IntPtr p = Marshal.AllocHGlobal(32);
        try
        {
            // All 32 bytes are cleared first, so only Version is nonzero.
            for (int i = 0; i < 32; i += 4) Marshal.WriteInt32(p, i, 0);
            Marshal.WriteInt32(p, 0, 2); // OPEN_VIRTUAL_DISK_VERSION_2
            int rc = OpenVirtualDisk(ref type, vhd, 0, 0, p, out h);
            if (rc != 0) { err = "OpenVirtualDisk " + rc; return IntPtr.Zero; }
        }
        finally { Marshal.FreeHGlobal(p); }
        return h;
    }

    // create vdisk + attach; returns disk number or negative.
    private static int VdCreateAttach(string vhd, int gb, out string err)
    {
        err = "";
        IntPtr h = IntPtr.Zero;
        // CreateVirtualDiskParameters Version2 layout:
        //   +0 Version, +4 UniqueId(GUID,16), +24 MaximumSize(ULONG64), ...
        // We allocate 256 bytes and zero, then set Version=2 and MaximumSize.
        VIRTUAL_STORAGE_TYPE type = VhdxType();
        IntPtr p = Marshal.AllocHGlobal(256);
        try
        {
            for (int i = 0; i < 256; i += 4) Marshal.WriteInt32(p, i, 0);
            Marshal.WriteInt32(p, 0, 2); // CREATE_VIRTUAL_DISK_VERSION_2
            // MaximumSize is in bytes, e.g. gb = 4 gives 4 × 1024³ = 4294967296. The long factors
            // keep large sizes from overflowing int.
            Marshal.WriteInt64(p, 24, gb * 1024L * 1024L * 1024L); // MaximumSize bytes
            // No security descriptor and flags 0; on success h is closed in the finally block
            // below after the attach, which does not detach the disk because of the
            // permanent-lifetime flag.
            int rc = CreateVirtualDisk(ref type, vhd, 0, IntPtr.Zero, 0, 0, p, IntPtr.Zero, out h);
            if (rc != 0) { err = "CreateVirtualDisk " + rc; return -1; }
        }
        finally { Marshal.FreeHGlobal(p); }
        try
        {
            string e2;
            // Only -1 copies the attach error, because -2 is a disk that did attach and the caller
            // recovers its number from WMI.
            int dn = VdAttachHandle(h, out e2);
            if (dn == -1) err = e2;
            return dn;
        }
        finally { CloseHandle(h); }
    }

    // attach existing path; returns operation success.
    private static bool VdAttach(string vhd, out string err)
    {
        // Returns true for an attach with an unknown disk number (-2); Attach looks the number up
        // in WMI afterwards anyway.
        IntPtr h = VdOpen(vhd, out err);
        if (h == IntPtr.Zero) return false;
        try
        {
            string e2;
            int dn = VdAttachHandle(h, out e2);
            if (dn == -1) { err = e2; return false; }
            return true;
        }
        finally { CloseHandle(h); }
    }

    /// <summary>
    /// The file is reopened because the attaching handle was closed right after a
    /// permanent-lifetime attach; the detach uses flags 0.
    /// </summary>
    private static bool VdDetach(string vhd, out string err)
    {
        IntPtr h = VdOpen(vhd, out err);
        if (h == IntPtr.Zero) return false;
        try
        {
            int rc = DetachVirtualDisk(h, 0, 0);
            if (rc != 0) { err = "DetachVirtualDisk " + rc; return false; }
            return true;
        }
        finally { CloseHandle(h); }
    }

    // ---------------- storage WMI ----------------

    private static int DiskNumberOf(string vhd)
    {
        // Scans every MSFT_Disk and returns the number of the one whose Location equals the full
        // VHD path, compared case-insensitively; -1 means not found or a WMI error, and callers
        // read -1 as not attached.
        try
        {
            using (ManagementObjectSearcher s = new ManagementObjectSearcher(
                @"root\Microsoft\Windows\Storage", "SELECT Number, Location FROM MSFT_Disk"))
            {
                foreach (ManagementObject o in s.Get())
                {
                    string loc = Convert.ToString(o["Location"]) ?? "";
                    if (String.Equals(loc.Trim(), vhd, StringComparison.OrdinalIgnoreCase))
                        return Convert.ToInt32(o["Number"]);
                }
            }
        }
        catch (Exception ex) { Log("wmi disk: " + ex.Message); }
        return -1;
    }

    private static void PartitionOf(int disk, out int partNo, out char letter)
    {
        // These defaults remain when the disk has no partitions or the query fails.
        partNo = -1; letter = '\0';
        try
        {
            using (ManagementObjectSearcher s = new ManagementObjectSearcher(
                @"root\Microsoft\Windows\Storage", "SELECT PartitionNumber, DriveLetter, Size FROM MSFT_Partition WHERE DiskNumber=" + disk))
            {
                foreach (ManagementObject o in s.Get())
                {
                    int pn = Convert.ToInt32(o["PartitionNumber"]);
                    // DriveLetter arrives as a 16-bit character code; 0 means the partition has no
                    // letter.
                    char l = (char)Convert.ToUInt16(o["DriveLetter"]);
                    // The first partition is kept as a fallback and a lettered one replaces it and
                    // ends the loop; e.g. partitions 1 (no letter) and 2 (F) give 2 and 'F', while
                    // two unlettered ones give 1 and '\0'.
                    if (partNo < 0 || l != '\0') { partNo = pn; letter = l; }
                    if (l != '\0') break;
                }
            }
        }
        catch (Exception ex) { Log("wmi part: " + ex.Message); }
    }

    private static HashSet<char> ReservedLetters()
    {
        HashSet<char> reserved = new HashSet<char>();
        try
        {
            // Without a root there are no sibling installs to consult.
            if (_root.Length == 0) return reserved;
            // Sibling installs are the folders next to this root; if the parent cannot be found,
            // the outer catch returns the letters gathered so far.
            string parent = Path.GetDirectoryName(_root.TrimEnd('\\'));
            // The search pattern is broad, e.g. it also matches obbetor-alpha-old, so the regex
            // below keeps only exact install names.
            foreach (string d in Directory.GetDirectories(parent, "OBBETOR-Alpha*"))
            {
                if (String.Equals(d.TrimEnd('\\'), _root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                    continue;
                // only other OBBETOR Alpha installs (obbetor-alpha / obbetor-alpha-2 …), never Lab's OBBETOR-Extra
                if (!Regex.IsMatch(Path.GetFileName(d), "^obbetor-alpha(-\\d+)?$", RegexOptions.IgnoreCase))
                    continue;
                try
                {
                    string cfg = File.ReadAllText(Path.Combine(d, "isolation-portable.json"));
                    // Only the first character of the stored mountLetter is read and upper-cased.
                    Match m = Regex.Match(cfg, "\"mountLetter\"\\s*:\\s*\"([A-Za-z])");
                    if (m.Success) reserved.Add(Char.ToUpperInvariant(m.Groups[1].Value[0]));
                }
                catch { }
            }
        }
        catch { }
        return reserved;
    }

    private static char FreeLetter()
    {
        HashSet<char> used = new HashSet<char>();
        // Every drive Windows reports counts as used, including drives that are not ready.
        foreach (DriveInfo d in DriveInfo.GetDrives()) used.Add(Char.ToUpperInvariant(d.Name[0]));
        HashSet<char> reserved = ReservedLetters();
        // The requested letter wins only if it lies in E..Z and is neither in use nor reserved by
        // another install.
        if (_want >= 'E' && _want <= 'Z' && !used.Contains(_want) && !reserved.Contains(_want)) return _want;
        // For example, with C, D and E in use, F reserved and no request, G is returned.
        for (char c = 'E'; c <= 'Z'; c++) if (!used.Contains(c) && !reserved.Contains(c)) return c;
        // When every unreserved letter is taken, a sibling's reserved letter is reused rather than
        // failing.
        for (char c = 'E'; c <= 'Z'; c++) if (!used.Contains(c)) return c;
        // '\0' means E..Z are all in use; callers turn this into exit code 21.
        return '\0';
    }

    private static bool WaitDrive(char l, int ms)
    {
        // Polls every 250 ms, then checks once more; e.g. 20000 ms gives 80 polls, about 20
        // seconds.
        for (int i = 0; i < ms / 250; i++)
        {
            if (Directory.Exists(l + ":\\")) return true;
            Thread.Sleep(250);
        }
        return Directory.Exists(l + ":\\");
    }

    // ---------------- VHD ACL ----------------

    // For VHDs under ProgramData only: grants the current user and the owner of
    // the install root Modify on the VHD folder and on the VHD file.
    private static void GrantVhdAcl(string vhd, string root)
    {
        try
        {
            // Only VHDs under the common application data folder get extra rules; any other
            // location returns at once.
            string programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string pdRoot = programData.TrimEnd('\\') + "\\";
            // Comparing against a prefix that ends in a backslash keeps a sibling such as
            // C:\ProgramDataX from matching.
            if (!vhd.StartsWith(pdRoot, StringComparison.OrdinalIgnoreCase)) return; // only our ProgramData vhds

            var sids = new List<SecurityIdentifier>();
            try
            {
                SecurityIdentifier sid = WindowsIdentity.GetCurrent().User;
                // Only account SIDs are granted, so built-in group SIDs are never added.
                if (sid != null && sid.IsAccountSid()) sids.Add(sid);
            }
            catch { }
            try
            {
                if (root.Length > 0 && Directory.Exists(root))
                {
                    SecurityIdentifier owner = Directory.GetAccessControl(root,
                        AccessControlSections.Owner).GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
                    // The root's owner is added only when it differs from the current user, so no
                    // SID gets two rules.
                    if (owner != null && owner.IsAccountSid() && !sids.Contains(owner)) sids.Add(owner);
                }
            }
            catch { }

            string dir = Path.GetDirectoryName(vhd);
            foreach (SecurityIdentifier sid in sids)
            {
                // The directory rule inherits to both subfolders and files, so a VHD created in
                // this folder afterwards inherits Modify.
                DirectorySecurity ds = Directory.GetAccessControl(dir);
                ds.AddAccessRule(new FileSystemAccessRule(sid,
                    FileSystemRights.Modify, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None, AccessControlType.Allow));
                Directory.SetAccessControl(dir, ds);
                if (File.Exists(vhd))
                {
                    try
                    {
                        FileSecurity fs = File.GetAccessControl(vhd);
                        // A failure on the file is logged and the loop moves on; a failure on the
                        // directory reaches the outer catch and ends the loop.
                        fs.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.Modify, AccessControlType.Allow));
                        File.SetAccessControl(vhd, fs);
                    }
                    catch (Exception ex) { Log("acl file: " + ex.Message); }
                }
                Log("acl: " + sid.Value + " modify on " + dir);
            }
        }
        catch (Exception ex) { Log("acl failed: " + ex.Message); }
    }

    // ---------------- create / attach ----------------

    private static int Create(string vhd, int gb, string root)
    {
        // An existing file is attached instead of recreated; Attach passes -1 as the size, so the
        // config keeps its earlier diskGB.
        if (File.Exists(vhd))
        {
            Log("create: file exists, reuse via attach");
            return Attach(vhd, root);
        }
        Directory.CreateDirectory(Path.GetDirectoryName(vhd));
        // Run before the file exists, this sets only the inheritable directory rule that the new
        // VHD picks up.
        GrantVhdAcl(vhd, root);
        // The letter is chosen before any disk is created, so running out of letters returns 21
        // without leaving a file behind.
        char l = FreeLetter();
        if (l == '\0') return 21;
        string opErr;
        int disk = VdCreateAttach(vhd, gb, out opErr);
        // -1 is a create or attach failure and goes to diskpart; -2 goes to the else branch, which
        // polls WMI for the number.
        if (disk == -1)
        {
            // fallback: let diskpart create, attach and format the disk
            Log("virtdisk create failed (" + opErr + "), diskpart fallback");
            // A partial file is deleted first so that diskpart's create vdisk does not meet an
            // existing file.
            try { if (File.Exists(vhd)) File.Delete(vhd); } catch { }
            // diskpart takes maximum in megabytes, e.g. gb = 8 gives 8192.
            int rc = Diskpart(new string[] {
                "create vdisk file=\"" + vhd + "\" maximum=" + (gb * 1024L) + " type=expandable",
                "select vdisk file=\"" + vhd + "\"",
                "attach vdisk",
                "create partition primary",
                "format fs=ntfs quick label=\"" + VolLabel(root) + "\"",
                "assign letter=" + l,
                "exit"
            });
            // a failing exit code only counts when no file was created
            if (rc != 0 && !File.Exists(vhd)) return 20;
        }
        else
        {
            // The loop runs only when the number is unknown (-2) and polls up to 40 × 250 ms,
            // about 10 seconds.
            for (int i = 0; i < 40 && disk < 0; i++) { disk = DiskNumberOf(vhd); if (disk >= 0) break; Thread.Sleep(250); }
            if (disk < 0) { Log("virtdisk: attached but no disk number"); return 20; }
            Log("virtdisk create+attach ok disk=" + disk);
            // noerr lets the script go on when the disk is already writable or online; it then
            // partitions, quick-formats NTFS with the per-install label and assigns the chosen
            // letter.
            int rc = Diskpart(new string[] {
                "select disk " + disk,
                "attributes disk clear readonly noerr",
                "online disk noerr",
                "create partition primary",
                "format fs=ntfs quick label=\"" + VolLabel(root) + "\"",
                "assign letter=" + l,
                "exit"
            });
            // A failed partition step is only logged; the WaitDrive check below decides the
            // result.
            if (rc != 0)
            {
                Log("diskpart partition step rc=" + rc);
            }
        }
        // assigned letter may not surface immediately
        if (!WaitDrive(l, 20000))
        {
            // If the chosen letter never appears, the partition may carry another letter; WMI
            // supplies the actual one, which gets a further 3 seconds before failing with 21.
            int dn = DiskNumberOf(vhd);
            if (dn >= 0)
            {
                int pn; char actual;
                PartitionOf(dn, out pn, out actual);
                if (actual != '\0') l = actual;
            }
            if (!WaitDrive(l, 3000)) return 21;
        }
        // The real size is passed so the config records it.
        return Finish(vhd, l, gb, root);
    }

    private static int Attach(string vhd, string root)
    {
        // A missing VHD fails with 30 before any ACL or attach work.
        if (!File.Exists(vhd)) return 30;
        GrantVhdAcl(vhd, root);
        // An already attached disk skips the attach step and goes straight to the partition
        // lookup.
        int disk = DiskNumberOf(vhd);
        if (disk < 0)
        {
            string opErr;
            if (VdAttach(vhd, out opErr)) Log("virtdisk attach ok");
            else
            {
                Log("virtdisk attach failed (" + opErr + "), diskpart fallback");
                // diskpart's exit code is ignored here; the WMI poll below decides whether the
                // attach worked.
                Diskpart(new string[] { "select vdisk file=\"" + vhd + "\"", "attach vdisk", "exit" });
            }
            for (int i = 0; i < 40 && disk < 0; i++) { disk = DiskNumberOf(vhd); if (disk >= 0) break; Thread.Sleep(250); }
            // No disk number after about 10 seconds of polling gives 20.
            if (disk < 0) return 20;
        }
        int part = -1; char letter = '\0'; // partition may lag the attach by a few seconds
        for (int polls = 0; polls < 20; polls++)
        {
            PartitionOf(disk, out part, out letter);
            // Stops at a lettered partition or at any partition number above 0; otherwise it
            // retries for up to about 5 seconds.
            if (letter != 0 || part > 0) break;
            Thread.Sleep(250);
        }
        if (letter == '\0')
        {
            // An attached disk with no partition at all cannot be given a letter.
            if (part < 0) return 21;
            // attached but no letter: assign the one recorded in config if free
            try
            {
                string cfg = File.ReadAllText(Path.Combine(root, "isolation-portable.json"));
                Match m = Regex.Match(cfg, "\"mountLetter\"\\s*:\\s*\"([A-Za-z])");
                // The config's letter is used only when no letter was requested earlier in this
                // run, and FreeLetter may still reject it.
                if (m.Success && _want == 0) _want = Char.ToUpperInvariant(m.Groups[1].Value[0]);
            }
            catch { }
            char l = FreeLetter();
            if (l == '\0') return 21;
            // diskpart's result is ignored; WaitDrive below checks that the letter appeared.
            Diskpart(new string[] {
                "select disk " + disk,
                "select partition " + part,
                "assign letter=" + l,
                "exit"
            });
            letter = l;
        }
        if (!WaitDrive(letter, 15000)) return 21;
        // -1 makes WriteCfg keep the diskGB already stored in the config.
        return Finish(vhd, letter, -1, root);
    }

    private static int Finish(string vhd, char l, int gb, string root)
    {
        // The vault lives at the root of the mounted volume.
        string vault = l + ":\\zenvizo-data";
        Directory.CreateDirectory(vault);
        // The marker is rewritten on every create and attach.
        File.WriteAllText(Path.Combine(vault, ".obbetor-alpha-disk"), Marker, Encoding.ASCII);
        // ISOLATION_ACTIVE.txt is written only once, so later runs leave its content alone.
        if (!File.Exists(Path.Combine(vault, "ISOLATION_ACTIVE.txt")))
            File.WriteAllText(Path.Combine(vault, "ISOLATION_ACTIVE.txt"), "OBBETOR Alpha virtual disk (VHD-DISKPART)", Encoding.UTF8);
        string[] folders = {
            "Home\\Desktop", "Home\\Documents", "Home\\Downloads", "Home\\MediaLibrary",
            "Home\\Music", "Home\\Pictures", "Home\\Videos", "apps", "apk",
            "apps-data", "browser", "vpn", "zenvizo-browser-profile"
        };
        foreach (string f in folders)
        {
            // A folder that cannot be created is skipped without failing the run.
            try { Directory.CreateDirectory(Path.Combine(vault, f)); } catch { }
        }
        // Without a root no config is written, though the volume is still prepared.
        if (root.Length > 0)
        {
            Directory.CreateDirectory(root);
            WriteCfg(root, vhd, l, vault, gb);
        }
        Log("ok letter=" + l + " vault=" + vault);
        return 0;
    }

    // Per-install label so "This PC" shows OBBETOR Alpha, OBBETOR Alpha 2, … (not one
    // collapsed "OBBETOR Alpha" for every install root).
    private static string InstanceId(string root)
    {
        // For example, D:\Apps\OBBETOR-Alpha-2\ gives "obbetor-alpha-2"; an empty root gives the
        // default id.
        if (root.Length > 0)
            return Path.GetFileName(root.TrimEnd('\\')).ToLowerInvariant();
        return "obbetor-alpha";
    }

    private static string ProductName(string root)
    {
        // For example, a root named obbetor-alpha-2 gives "OBBETOR Alpha 2", and obbetor-alpha
        // gives "OBBETOR Alpha".
        Match m = Regex.Match(InstanceId(root), "^obbetor-alpha-(\\d+)$");
        return m.Success ? "OBBETOR Alpha " + m.Groups[1].Value : "OBBETOR Alpha";
    }

    private static string VolLabel(string root)
    {
        // The volume label equals the product name, e.g. "OBBETOR Alpha 2".
        return ProductName(root);
    }

    // ---------------- config / detach / remove ----------------

    private static string JsonString(string s)
    {
        // Backslashes are doubled before quotes are escaped, so a quote's added backslash is not
        // doubled again; e.g. C:\a"b becomes "C:\\a\"b". Other characters pass through unchanged.
        return "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }

    private static void WriteCfg(string root, string vhd, char l, string vault, int gb)
    {
        string cfgPath = Path.Combine(root, "isolation-portable.json");
        // A negative size comes from the attach path and means the earlier diskGB should be kept,
        // or 0 when none can be read.
        int disk = gb;
        if (disk < 0)
        {
            try
            {
                string prev = File.ReadAllText(cfgPath);
                Match m = Regex.Match(prev, "\"diskGB\"\\s*:\\s*(\\d+)");
                if (m.Success) disk = int.Parse(m.Groups[1].Value);
            }
            catch { }
            if (disk < 0) disk = 0;
        }
        StringBuilder sb = new StringBuilder();
        sb.Append("{\r\n");
        sb.Append("  \"firstRunComplete\": true,\r\n");
        sb.Append("  \"diskGB\": ").Append(disk).Append(",\r\n");
        sb.Append("  \"vhdPath\": ").Append(JsonString(vhd)).Append(",\r\n");
        sb.Append("  \"mountLetter\": ").Append(JsonString(l.ToString())).Append(",\r\n");
        sb.Append("  \"vaultPath\": ").Append(JsonString(vault)).Append(",\r\n");
        sb.Append("  \"appPath\": ").Append(JsonString(Path.Combine(root, "app"))).Append(",\r\n");
        sb.Append("  \"installRoot\": ").Append(JsonString(root)).Append(",\r\n");
        sb.Append("  \"isolationType\": \"VHD-DISKPART\",\r\n");
        sb.Append("  \"windowsBlocked\": false,\r\n  \"focusLock\": false,\r\n  \"portable\": true,\r\n  \"lab\": false,\r\n");
        sb.Append("  \"safeMode\": false,\r\n  \"vhdFailed\": false,\r\n");
        sb.Append("  \"instanceId\": ").Append(JsonString(InstanceId(root))).Append(",\r\n");
        sb.Append("  \"productName\": ").Append(JsonString(ProductName(root))).Append(",\r\n");
        // Written as a UTC timestamp in the round-trip "o" format.
        sb.Append("  \"setupAt\": ").Append(JsonString(DateTime.UtcNow.ToString("o"))).Append(",\r\n");
        sb.Append("  \"note\": \"OBBETOR Alpha product VHD - separate from Lab\"\r\n}\r\n");
        // The whole file is replaced in UTF-8 without BOM, so any keys not written here are
        // dropped.
        File.WriteAllText(cfgPath, sb.ToString(), new UTF8Encoding(false));
    }

    private static void Detach(string vhd)
    {
        // A missing file needs no detach.
        if (!File.Exists(vhd)) return;
        int disk = DiskNumberOf(vhd);
        // Attachment is judged by whether WMI finds a disk for this path.
        if (disk < 0) { Log("detach: not attached"); return; }
        string opErr;
        if (VdDetach(vhd, out opErr)) Log("virtdisk detach ok");
        else { Log("virtdisk detach failed (" + opErr + "), diskpart fallback");
               // diskpart's exit code is ignored; the wait below is the only check.
               Diskpart(new string[] { "select vdisk file=\"" + vhd + "\"", "detach vdisk", "exit" }); }
        // Waits up to about 10 seconds for the disk to vanish, then returns either way.
        for (int i = 0; i < 40 && DiskNumberOf(vhd) >= 0; i++) Thread.Sleep(250);
    }

    private static int Remove(string vhd)
    {
        // The disk is detached first so the file can be deleted.
        Detach(vhd);
        for (int i = 0; i < 20; i++)
        {
            // Retries for about 10 seconds, since the file may stay locked just after the detach;
            // a missing file also counts as success, and only the last error is logged.
            try { if (File.Exists(vhd)) File.Delete(vhd); return 0; }
            catch (Exception ex) { if (i == 19) Log("delete: " + ex.Message); }
            Thread.Sleep(500);
        }
        // Reached only when every attempt threw; 31 reports a file that still exists.
        return File.Exists(vhd) ? 31 : 0;
    }
}
