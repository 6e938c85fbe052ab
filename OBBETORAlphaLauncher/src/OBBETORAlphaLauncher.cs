/*
 * Starts a portable Electron host from the folder that holds the running executable, once a
 * virtual disk is attached and recorded as the data vault. Main chooses by the first argument:
 * "--obbetor-stop" ends processes running from under the install root, "--obbetor-init" writes the
 * setup and marker files, and anything else runs Start. Start reads isolation-portable.json and
 * runs an elevated attach tool when the vault check fails. It then checks the vault again and
 * spawns the host, retrying once with GPU off. Main sets Root and Log before any other work, and
 * every other method builds its paths from them. JSON is read and edited with regular expressions
 * rather than a parser.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

internal static class OBBETORAlphaLauncher
{
    /// <summary>
    /// Every path in the class is built from this folder, so it must be set before any other member
    /// runs.
    /// </summary>
    private static string Root;
    private static string Log;

    [STAThread]
    private static int Main(string[] args)
    {
        Root = Path.GetDirectoryName(Application.ExecutablePath);
        // A failure here is ignored, and Say then drops its lines silently.
        try { Directory.CreateDirectory(Path.Combine(Root, "logs")); } catch { }
        Log = Path.Combine(Root, "logs", "launcher.log");
        try
        {
            // The check ignores case, so a root containing either marker fails before any argument
            // is looked at, and the error box below reports it.
            string lower = Root.ToLowerInvariant();
            if (lower.Contains("zenvizo-data-lab") || lower.Contains("\\obbetor-extra"))
                throw new Exception("Refusing to start Lab or Extra from the OBBETOR Alpha launcher.");
            // Only the first argument selects a mode.
            if (args.Length > 0 && args[0] == "--obbetor-stop") { StopAll(); return 0; }
            if (args.Length > 0 && args[0] == "--obbetor-init")
            {
                string lang = ""; bool chosen = false;
                // For example, "--obbetor-init --obbetor-lang-chosen de fr" gives lang "de" and
                // chosen true: the first non-empty value not starting with "--" wins, and the
                // later of the two flags decides chosen.
                for (int i = 1; i < args.Length; i++)
                {
                    if (args[i] == "--obbetor-lang-chosen") chosen = true;
                    else if (args[i] == "--obbetor-lang-default") chosen = false;
                    else if (lang.Length == 0 && args[i].Length > 0 && !args[i].StartsWith("--")) lang = args[i];
                }
                Init(lang, chosen);
                return 0;
            }
            // Returns 0 on launch, handoff or an already running host; any exception below returns
            // 1.
            return Start();
        }
        catch (Exception e)
        {
            // Every mode ends here on failure, so init errors such as an unreadable setup file
            // also show the dialog.
            Say("ERROR " + e.Message);
            MessageBox.Show("OBBETOR Alpha could not start.\r\n\r\n" + e.Message + "\r\n\r\nLog: " + Log, "OBBETOR Alpha", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    private static void Say(string m)
    {
        // Any IO error is discarded, so logging never stops a launch.
        try { File.AppendAllText(Log, "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] " + m + "\r\n"); } catch { }
    }

    /// <summary>
    /// Start reads this file again after the attach tool has run, so the second vault check sees
    /// any change made by the tool.
    /// </summary>
    private static string CfgPath { get { return Path.Combine(Root, "isolation-portable.json"); } }

    /// <summary>
    /// Returns the first "key": "string" pair found at any nesting depth, or "" when json is null,
    /// the key is absent or its value is not a string. The key goes into the pattern unescaped, so
    /// callers pass plain identifiers.
    /// </summary>
    private static string Field(string json, string key)
    {
        Match m = Regex.Match(json ?? "", "\"" + key + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
        if (!m.Success) return "";
        // Turns backslash escapes such as \" and \\ back into characters.
        return Regex.Unescape(m.Groups[1].Value);
    }

    /// <summary>
    /// A missing or unreadable file gives "", so every Field lookup then returns "".
    /// </summary>
    private static string ReadCfg() { try { return File.ReadAllText(CfgPath); } catch { return ""; } }

    /// <summary>
    /// For example, "E:\zenvizo-data" passes the path rule and "E:\zenvizo-data\x" fails. The
    /// vhdPath in the config must also equal the disk being checked, and the marker file must
    /// contain the tag.
    /// </summary>
    private static bool VaultOk(string cfg, string vhd)
    {
        string v = Field(cfg, "vaultPath");
        // The vault must be the folder zenvizo-data at the root of drive D through Z. The C drive
        // and nested paths are rejected.
        if (!Regex.IsMatch(v, @"^[D-Zd-z]:\\zenvizo-data$", RegexOptions.IgnoreCase)) return false;
        if (!string.Equals(Field(cfg, "vhdPath"), vhd, StringComparison.OrdinalIgnoreCase)) return false;
        // An unmounted drive or a missing marker file throws, which counts as not mounted.
        try { return File.ReadAllText(Path.Combine(v, ".obbetor-alpha-disk")).Contains("obbetor-vhd-obbetor-alpha"); }
        catch { return false; }
    }

    /// <summary>
    /// Checks run in this order: app files, disk file, vault, running host, host exe, data folders,
    /// spawn. The vault must pass before a host is spawned.
    /// </summary>
    private static int Start()
    {
        string app = Path.Combine(Root, "app");
        if (!File.Exists(Path.Combine(app, "main.js")))
            throw new Exception("App files are missing: " + app + "\r\nRun OBBETOR Alpha Setup again.");
        string cfg = ReadCfg();
        string vhd = Field(cfg, "vhdPath");
        if (vhd.Length == 0 || !File.Exists(vhd))
            throw new Exception("OBBETOR Alpha does not start without its virtual disk (" + (vhd.Length > 0 ? vhd : "obbetor-vhd-obbetor-alpha*.vhdx") + " was not found).\r\nRun OBBETOR Alpha Setup again and choose a disk size.");
        if (!VaultOk(cfg, vhd))
        {
            Say("mount " + vhd);
            string attach = Path.Combine(Root, "tools", "obbetor-alpha-disk.exe");
            try
            {
                // The tool gets the disk path and the install root, each quoted.
                ProcessStartInfo psi = new ProcessStartInfo(attach, "attach \"" + vhd + "\" \"" + Root + "\"");
                psi.UseShellExecute = true;
                // The runas verb needs UseShellExecute true and brings up the elevation prompt.
                // Declining it throws a Win32Exception, which is caught below.
                psi.Verb = "runas";
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                using (Process p = Process.Start(psi))
                {
                    // The wait is capped at two minutes. A tool still running then has no exit code
                    // yet, and the re-check below decides.
                    if (p.WaitForExit(120000)) Say("disk attach exit=" + p.ExitCode);
                }
            }
            catch (System.ComponentModel.Win32Exception e)
            {
                // A cancelled prompt is only logged. The re-check then turns it into the error the
                // user sees.
                Say("attach cancelled: " + e.Message);
            }
            cfg = ReadCfg();
            if (!VaultOk(cfg, vhd))
                throw new Exception("OBBETOR Alpha needs its virtual disk.\r\nAllow the Windows administrator prompt and open OBBETOR Alpha again.");
        }
        string vault = Field(cfg, "vaultPath");
        // This runs after the disk is ready, so a second launch returns 0 without spawning another
        // host.
        if (Running().Count > 0) { Say("already running"); return 0; }
        string exe = Path.Combine(app, "node_modules", "electron", "dist", "OBBETOR Alpha.exe");
        if (!File.Exists(exe)) exe = Path.Combine(app, "node_modules", "electron", "dist", "electron.exe");
        if (!File.Exists(exe)) throw new Exception("OBBETOR Alpha host is missing under " + app);
        string userData = Path.Combine(Root, "electron-userdata");
        Directory.CreateDirectory(userData);
        Directory.CreateDirectory(Path.Combine(Root, "launch"));
        string logFile = Path.Combine(Root, "launch", "electron-console.log");
        // When the root holds non-ASCII characters, user data and the console log move to an ASCII
        // folder if one is writable. Otherwise the paths under Root stay.
        if (!IsAscii(Root))
        {
            string fallback = AsciiHostDir(Field(cfg, "vaultPath"));
            if (fallback.Length > 0)
            {
                userData = Path.Combine(fallback, "userdata");
                Directory.CreateDirectory(userData);
                Directory.CreateDirectory(Path.Combine(fallback, "launch"));
                logFile = Path.Combine(fallback, "launch", "electron-console.log");
                Say("non-ASCII install root: host dir " + fallback);
            }
        }
        // The empty first mode leaves two spaces in the argument string, and the Replace below
        // collapses them into one.
        string[] gpuModes = new string[] { "", "--disable-gpu --no-sandbox" };
        foreach (string gpu in gpuModes)
        {
            ProcessStartInfo psi = new ProcessStartInfo(exe);
            psi.WorkingDirectory = app;
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.Arguments = ("--user-data-dir=\"" + userData + "\" --disable-gpu-sandbox --enable-logging --log-file=\"" + logFile + "\" " + gpu + " \"" + app + "\"").Replace("  ", " ");
            string[] envs = new string[] {
                "OBBETOR_EDITION=alpha", "ZENVIZO_EDITION=alpha",
                "OBBETOR_PORTABLE=1", "ZENVIZO_PORTABLE=1",
                "OBBETOR_LAB=0", "ZENVIZO_LAB=0",
                "ELECTRON_ENABLE_LOGGING=1"
            };
            foreach (string kv in envs)
            {
                // Splits each entry at its first '=' only, so a value may itself contain '='.
                int eq = kv.IndexOf('=');
                psi.EnvironmentVariables[kv.Substring(0, eq)] = kv.Substring(eq + 1);
            }
            // The host gets the vault path checked above under both variable names.
            psi.EnvironmentVariables["OBBETOR_DATA"] = vault;
            psi.EnvironmentVariables["ZENVIZO_DATA"] = vault;
            Say("spawn " + exe + " " + psi.Arguments);
            Process host = Process.Start(psi);
            // A host still alive after 3.5 seconds counts as launched and is not waited on
            // further.
            if (!host.WaitForExit(3500))
            {
                Say("launch ok pid=" + host.Id);
                return 0;
            }
            // A host that exited while another process from the app folder is running still counts
            // as success.
            if (Running().Count > 0) { Say("handoff ok"); return 0; }
            // After a failed default mode the GPU-off mode is tried. If both fail, the loop ends
            // in the exception below.
            Say("host exited code=" + host.ExitCode + (gpu.Length > 0 ? " (gpu fallback)" : ""));
        }
        throw new Exception("The OBBETOR Alpha window could not open. See " + logFile);
    }

    private static bool IsAscii(string s)
    {
        // Any character above '~' (0x7E) counts as non-ASCII. Control characters pass.
        foreach (char c in s ?? "") if (c > '~') return false;
        return true;
    }

    private static string RootHash()
    {
        using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
        {
            // Hashes the UTF-16 root without its trailing backslash. The first four bytes become
            // eight lowercase hex characters, giving each install root its own folder.
            byte[] h = md5.ComputeHash(Encoding.Unicode.GetBytes(Root.TrimEnd('\\')));
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < 4; i++) sb.Append(h[i].ToString("x2"));
            return sb.ToString();
        }
    }

    /// <summary>
    /// Tries the common application data folder first, then the vault's electron-host folder. The
    /// first one that can be created and written with a probe file wins; "" if none can.
    /// </summary>
    private static string AsciiHostDir(string vault)
    {
        List<string> cands = new List<string>();
        string cad = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        if (IsAscii(cad)) cands.Add(Path.Combine(cad, "OBBETOR-Alpha", "e-" + RootHash(), "electron"));
        if (vault.Length > 0 && IsAscii(vault)) cands.Add(Path.Combine(vault, "electron-host"));
        foreach (string c in cands)
        {
            try
            {
                Directory.CreateDirectory(c);
                string p = Path.Combine(c, ".w"); File.WriteAllText(p, "ok"); File.Delete(p);
                return c;
            }
            catch (Exception e) { Say("host dir " + c + " not writable: " + e.Message); }
        }
        return "";
    }

    /// <summary>
    /// Escapes only backslash and double quote, so other control characters go in unchanged.
    /// </summary>
    private static string Esc(string v) { return (v ?? "").Replace("\\", "\\\\").Replace("\"", "\\\""); }

    private static string SetStr(string json, string key, string val)
    {
        // For example, SetStr("{ \"a\": 1 }", "lang", "de") finds no match and gives { "lang":
        // "de", "a": 1 }. An existing value is replaced in place, first match only.
        Regex rx = new Regex("\"" + key + "\"\\s*:\\s*\"(?:[^\"\\\\]|\\\\.)*\"");
        string rep = "\"" + key + "\": \"" + Esc(val) + "\"";
        // Each $ is doubled so that Regex.Replace reads it literally and not as a group reference.
        if (rx.IsMatch(json)) return rx.Replace(json, rep.Replace("$", "$$"), 1);
        int idx = json.IndexOf('{');
        return idx >= 0 ? json.Insert(idx + 1, " " + rep + ",") : json;
    }

    private static string SetBool(string json, string key, bool val)
    {
        // Only a value that is literally true or false is matched. Otherwise a new pair is
        // inserted after the first '{'.
        Regex rx = new Regex("\"" + key + "\"\\s*:\\s*(true|false)");
        string rep = "\"" + key + "\": " + (val ? "true" : "false");
        if (rx.IsMatch(json)) return rx.Replace(json, rep, 1);
        int idx = json.IndexOf('{');
        return idx >= 0 ? json.Insert(idx + 1, " " + rep + ",") : json;
    }

    private static bool HasKey(string json, string key)
    {
        // Unlike Field and SetStr, the key is escaped here.
        return Regex.IsMatch(json ?? "", "\"" + Regex.Escape(key) + "\"\\s*:");
    }

    private static void WriteUtf8(string path, string text)
    {
        // Writes UTF-8 without a byte order mark.
        File.WriteAllText(path, text, new UTF8Encoding(false));
    }

    private static void Init(string lang, bool chosen)
    {
        string userData = Path.Combine(Root, "electron-userdata");
        Directory.CreateDirectory(userData);
        string setupPath = Path.Combine(userData, "zenvizo-setup.json");
        string seedPath = Path.Combine(Root, "install", "seed", "zenvizo-setup.json");
        bool fresh = !File.Exists(setupPath);
        // A fresh install starts from the seed, or from a minimal object when there is no seed. An
        // existing file keeps its values except the language keys.
        string json = fresh ? (File.Exists(seedPath) ? File.ReadAllText(seedPath) : "{ \"firstRunComplete\": true }")
                            : File.ReadAllText(setupPath);
        if (fresh)
        {
            json = SetStr(json, "vaultPath", Root);
            json = SetStr(json, "isolationType", "NONE");
            json = SetStr(json, "mountLetter", "");
            json = SetBool(json, "portable", true);
        }
        lang = (lang ?? "").Trim().ToLowerInvariant();
        // Only these six codes are accepted. Any other value leaves the language keys unchanged.
        bool goodLang = Array.IndexOf(new string[] { "en", "ru", "de", "es", "fr", "zh" }, lang) >= 0;
        // A chosen language overwrites lang and sets alphaLangChosen. A default language only
        // fills lang when the key is missing.
        if (chosen)
        {
            if (goodLang)
            {
                json = SetStr(json, "lang", lang);
                json = SetBool(json, "alphaLangChosen", true);
            }
        }
        else
        {
            if (goodLang && !HasKey(json, "lang")) json = SetStr(json, "lang", lang);
        }
        WriteUtf8(setupPath, json);
        Say("init fresh=" + fresh + " lang=" + lang + " chosen=" + chosen);
        string gate = Path.Combine(userData, "obbetor-net-gate.json");
        // The gate file is written once, and an existing one is left untouched.
        if (!File.Exists(gate))
        {
            WriteUtf8(gate, "{\r\n  \"internetEnabled\": true,\r\n  \"updatedAt\": \"" + DateTime.UtcNow.ToString("o") + "\",\r\n" +
                "  \"note\": \"OBBETOR Alpha: media (TV/Radio/Music) needs OBBETOR internet\"\r\n}\r\n");
        }
        // "0.0.0" stays when the bundle file is unreadable or has no version string.
        string version = "0.0.0";
        try
        {
            Match vm = Regex.Match(File.ReadAllText(Path.Combine(Root, "obbetor-bundle.json")), "\"version\"\\s*:\\s*\"([^\"]+)\"");
            if (vm.Success) version = vm.Groups[1].Value;
        }
        catch { }
        string stamp = DateTime.UtcNow.ToString("o");
        // The folder name of the root, lower-cased, becomes the instance value in portable.flag.
        string leaf = Path.GetFileName(Root.TrimEnd('\\')).ToLowerInvariant();
        // For example, the leaf "obbetor-alpha-2" gives "OBBETOR Alpha 2". Any other folder name gives
        // plain "OBBETOR Alpha".
        Match num = Regex.Match(leaf, @"^obbetor-alpha-(\d+)$");
        string displayName = num.Success ? "OBBETOR Alpha " + num.Groups[1].Value : "OBBETOR Alpha";
        // The mode is "fresh" exactly when the setup file did not exist at the start of Init.
        WriteUtf8(Path.Combine(Root, "version.txt"),
            "product=" + displayName + "\r\nversion=" + version + "\r\nedition=alpha\r\nmode=" + (fresh ? "fresh" : "upgrade") +
            "\r\ninstalledAt=" + stamp + "\r\ninstallRoot=" + Root +
            "\r\nsecurityExtra=False\r\ninstaller=inno-v3\r\n");
        WriteUtf8(Path.Combine(Root, "portable.flag"),
            "OBBETOR_PORTABLE=1\r\nedition=alpha\r\ninstance=" + leaf + "\r\nisolation=VHD-DISKPART\r\ninstallRoot=" + Root +
            "\r\nversion=" + version + "\r\nmode=" + (fresh ? "fresh" : "upgrade") + "\r\nsecurityExtra=False\r\n");
    }

    /// <summary>
    /// Lists process ids of hosts whose executable lies under Root\app. If the query fails, the
    /// list is empty, which Start reads as nothing running.
    /// </summary>
    private static List<int> Running()
    {
        List<int> ids = new List<int>();
        string app = Path.Combine(Root, "app");
        // The trailing separator stops a sibling folder such as "app2" from matching.
        string prefix = app.TrimEnd('\\') + Path.DirectorySeparatorChar;
        try
        {
            using (ManagementObjectSearcher mos = new ManagementObjectSearcher(
                "SELECT ProcessId, ExecutablePath FROM Win32_Process WHERE Name='OBBETOR Alpha.exe' OR Name='electron.exe'"))
            {
                foreach (ManagementObject mo in mos.Get())
                {
                    // A process whose path cannot be read becomes "" and never matches.
                    string path = Convert.ToString(mo["ExecutablePath"]) ?? "";
                    if (path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        ids.Add(Convert.ToInt32(mo["ProcessId"]));
                }
            }
        }
        catch { }
        return ids;
    }

    /// <summary>
    /// Ends every process, other than this launcher, whose executable lies under the install root.
    /// The query runs twice with a 0.6 second pause, so the second pass also sees processes that
    /// appeared after the first.
    /// </summary>
    private static void StopAll()
    {
        string prefix = Root.TrimEnd('\\') + Path.DirectorySeparatorChar;
        int self = Process.GetCurrentProcess().Id;
        for (int pass = 0; pass < 2; pass++)
        {
            try
            {
                using (ManagementObjectSearcher mos = new ManagementObjectSearcher(
                    "SELECT ProcessId, ExecutablePath FROM Win32_Process"))
                {
                    foreach (ManagementObject mo in mos.Get())
                    {
                        string path = Convert.ToString(mo["ExecutablePath"]) ?? "";
                        int id = Convert.ToInt32(mo["ProcessId"]);
                        if (id == self || !path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                        // Kill errors, such as a process that already exited or access being
                        // denied, are skipped one process at a time.
                        try { Process.GetProcessById(id).Kill(); Say("stopped " + id + " " + path); } catch { }
                    }
                }
            }
            catch { }
            Thread.Sleep(600);
        }
    }
}
