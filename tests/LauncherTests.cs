/*
 * Runs the launcher and the game launcher in throwaway installs, then checks exit codes, the
 * launcher log, the host's console log and the live processes under the install through /proc.
 * Ready runs init and creates the disk on F first, ignoring both exit codes, so the start tests
 * begin from a mounted vault.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

public class LauncherTests
{
    private static Install Ready()
    {
        Install i = new Install();
        i.Run(i.Launcher, "--obbetor-init", "en");
        i.Create();
        return i;
    }

    [Fact]
    public void StartLaunchesTheHostOnceAndStopEndsIt()
    {
        using (Install i = Ready())
        {
            Assert.Equal(0, i.Run(i.Launcher));
            // int.Parse throws when the log has no launch ok pid= line, so a failed start shows up
            // here.
            int pid = int.Parse(Regex.Match(i.Text("logs/launcher.log"), @"launch ok pid=(\d+)").Groups[1].Value);
            Assert.True(Install.Alive(pid));
            string host = i.Text("launch/electron-console.log");
            Assert.Contains(" OBBETOR_DATA=F:\\zenvizo-data", host);
            Assert.Contains(" ZENVIZO_DATA=F:\\zenvizo-data", host);
            Assert.Contains(" OBBETOR_EDITION=alpha", host);
            // The space after the folder makes sure the argument ends there.
            Assert.Contains(" --user-data-dir=" + Path.Combine(i.Root, "electron-userdata") + " ", host);

            Assert.Equal(0, i.Run(i.Launcher));
            Assert.EndsWith("already running", i.Text("logs/launcher.log").TrimEnd());
            // Only one process from this install is running, so the second start launched nothing.
            Assert.Single(i.Started());

            Assert.Equal(0, i.Run(i.Launcher, "--obbetor-stop"));
            Assert.False(Install.Alive(pid));
            Assert.Contains("stopped " + pid, i.Text("logs/launcher.log"));
        }
    }

    [Fact]
    public void StartAttachesADetachedDiskItself()
    {
        using (Install i = Ready())
        {
            i.Disk("detach", i.Vhd, i.Root);
            Assert.Equal(0, i.Run(i.Launcher));
            string log = i.Text("logs/launcher.log");
            Assert.Contains("mount " + i.Vhd, log);
            Assert.Contains("disk attach exit=0", log);
            Assert.Contains("launch ok pid=", log);
            i.Run(i.Launcher, "--obbetor-stop");

            // A vault on drive C doesn't count as mounted, even with the disk's marker in it.
            i.Disk("detach", i.Vhd, i.Root);
            Directory.CreateDirectory(i.OnMachine(@"C:\zenvizo-data"));
            File.WriteAllText(i.OnMachine(@"C:\zenvizo-data/.obbetor-alpha-disk"), "obbetor-vhd-obbetor-alpha");
            string cfg = Path.Combine(i.Root, "isolation-portable.json");
            // The config holds the path JSON-escaped, so the match needs the doubled backslash.
            File.WriteAllText(cfg, File.ReadAllText(cfg).Replace(@"F:\\zenvizo", @"C:\\zenvizo"));
            Assert.Equal(0, i.Run(i.Launcher));
            // The C vault never reaches the host's console log.
            Assert.DoesNotContain(@"C:\zenvizo-data", i.Text("launch/electron-console.log"));

            // An attach that outlasts the two-minute wait leaves the outcome to the vault's re-check.
            i.Disk("detach", i.Vhd, i.Root);
            // The script sleeps 125 s, which is past the launcher's two-minute wait but under
            // Run's 180 s limit, so the launcher's own exit 1 comes back instead of a timeout.
            File.WriteAllText(i.DiskTool, "#!/bin/sh\nsleep 125\n");
            File.SetUnixFileMode(i.DiskTool, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            Assert.Equal(1, i.Run(i.Launcher));
            Assert.Contains("ERROR OBBETOR Alpha needs its virtual disk", i.Text("logs/launcher.log"));
        }
    }

    [Fact]
    public void StartRefusesWithoutDiskOrAppFiles()
    {
        using (Install i = new Install())
        {
            // A bare install has no disk yet, so the start fails with exit 1.
            Assert.Equal(1, i.Run(i.Launcher));
            Assert.Contains("ERROR OBBETOR Alpha does not start without its virtual disk", i.Text("logs/launcher.log"));
            File.Delete(Path.Combine(i.Root, "app", "main.js"));
            Assert.Equal(1, i.Run(i.Launcher));
            Assert.Contains("ERROR App files are missing", i.Text("logs/launcher.log"));
            // Neither failed start left a process from the install running.
            Assert.Empty(i.Started());
        }
    }

    [Fact]
    public void GarbeLioLauncherStartsTheEngineInItsBinFolder()
    {
        using (Install i = new Install())
        {
            string launcher = Path.Combine(i.Root, "games", "GarbeLio-Cheetah", "GarbeLioCheetahLauncher.exe");
            Assert.Equal(0, i.Run(launcher));
            // Single fails unless exactly one process from the install is running.
            int pid = i.Started().Single();
            Assert.Equal(i.Luanti, Install.ReadLink("/proc/" + pid + "/exe"));
            Assert.Equal(Path.GetDirectoryName(i.Luanti), Install.ReadLink("/proc/" + pid + "/cwd"));
            // Skipping the engine path and its NUL leaves only the arguments, each ending in a
            // NUL.
            Assert.Equal("--gameid\0garbelio_cheetah\0", File.ReadAllText("/proc/" + pid + "/cmdline").Substring(i.Luanti.Length + 1));
            System.Diagnostics.Process.GetProcessById(pid).Kill();

            File.Delete(i.Luanti);
            // With the engine file gone, the game launcher fails with exit 1.
            Assert.Equal(1, i.Run(launcher));
        }
    }
}
