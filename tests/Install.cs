using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;

// One temporary copy of build/OBBETOR-Alpha with its own working folder, which the stand-ins in
// stubs/ use as the machine. Programs start through stubs/run, as README says.
public sealed class Install : IDisposable
{
    private static readonly string Repo = FindRepo();
    public readonly string Root;
    public readonly string Machine;
    private readonly string top;

    public Install(string rootName = "OBBETOR-Alpha")
    {
        top = Path.Combine(Path.GetTempPath(), "obbetor-test-" + Guid.NewGuid().ToString("N"));
        Root = Path.Combine(top, rootName);
        Machine = Path.Combine(top, "machine");
        Directory.CreateDirectory(Machine);
        string build = Path.Combine(Repo, "build", "OBBETOR-Alpha");
        // the build's own output only, not what a try of README's start lines left there
        foreach (string f in Directory.GetFiles(build, "*", SearchOption.AllDirectories))
        {
            string rel = Path.GetRelativePath(build, f);
            if (rel.Contains('/') ? !rel.StartsWith("app/") && !rel.StartsWith("tools/") && !rel.StartsWith("games/")
                                  : !rel.EndsWith(".exe") && !rel.EndsWith(".dll") && !rel.EndsWith(".config")) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Root, rel)));
            File.Copy(f, Path.Combine(Root, rel));
        }
    }

    public string Vhd { get { return Path.Combine(Root, "obbetor-vhd-obbetor-alpha.vhdx"); } }
    public string Launcher { get { return Path.Combine(Root, "OBBETORAlphaLauncher.exe"); } }
    public string DiskTool { get { return Path.Combine(Root, "tools", "obbetor-alpha-disk.exe"); } }
    public string Luanti { get { return Path.Combine(Root, "games", "GarbeLio-Cheetah", "engine", "bin", "luanti.exe"); } }

    public string Text(string rel) { return File.ReadAllText(Path.Combine(Root, rel)); }

    public JsonElement Json(string rel) { return JsonDocument.Parse(Text(rel)).RootElement; }

    public string OnMachine(string name) { return Path.Combine(Machine, name); }

    public int Run(string exe, params string[] args)
    {
        ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(Repo, "stubs", "run"));
        psi.ArgumentList.Add(exe);
        foreach (string a in args) psi.ArgumentList.Add(a);
        psi.WorkingDirectory = Machine;
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        // an error dialog fails at once instead of waiting for a click
        psi.Environment.Remove("DISPLAY");
        using (Process p = Process.Start(psi))
        {
            // read as it comes: a program that the run starts may hold the pipes open
            p.OutputDataReceived += delegate { };
            p.ErrorDataReceived += delegate { };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            if (!p.WaitForExit(180000)) { p.Kill(true); throw new TimeoutException(exe + " did not end"); }
            return p.ExitCode;
        }
    }

    public int Disk(string verb, params string[] args)
    {
        return Run(DiskTool, new[] { verb }.Concat(args).ToArray());
    }

    public int Create() { return Disk("create", Vhd, "8", Root, "F"); }

    // The processes whose program lies under this install, as the WMI stand-in sees them.
    public int[] Started()
    {
        return Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(d => d.All(char.IsDigit))
            .Where(d => (ReadLink("/proc/" + d + "/exe") ?? "").StartsWith(top + "/")).Select(int.Parse).ToArray();
    }

    public static string ReadLink(string path)
    {
        try { return new FileInfo(path).LinkTarget; } catch { return null; }
    }

    public static bool Alive(int pid)
    {
        try { return File.ReadAllText("/proc/" + pid + "/stat").Split(") ")[1][0] != 'Z'; } catch { return false; }
    }

    public void Dispose()
    {
        foreach (int pid in Started()) try { Process.GetProcessById(pid).Kill(); } catch { }
        try { Directory.Delete(top, true); } catch { }
    }

    private static string FindRepo()
    {
        string d = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(d, "stubs", "run"))) d = Path.GetDirectoryName(d);
        return d;
    }
}
