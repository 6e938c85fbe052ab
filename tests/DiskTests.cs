/*
 * Drives the disk tool through create, detach, attach, remove, recreate and uninstall in a
 * throwaway install, then checks the results in the machine folder. It reads the config JSON, the
 * files named literally like F:\zenvizo-data/... and \\.\PhysicalDriveN, and the tab-separated
 * firewall rule list. Each test builds its own Install, whose Dispose kills the processes it
 * started and deletes the folder, so the tests share no state.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

public class DiskTests
{
    private static string[] Rules(Install i)
    {
        // Before any rule is written the file may be absent, so a missing list reads as empty
        // rather than throwing.
        string f = i.OnMachine("firewall-rules.txt");
        return File.Exists(f) ? File.ReadAllLines(f) : new string[0];
    }

    private static bool Attached(Install i)
    {
        // The machine folder holds a file named \\.\PhysicalDriveN for each attached disk, so any
        // such name means a disk is attached.
        return Directory.GetFiles(i.Machine).Any(f => Path.GetFileName(f).StartsWith(@"\\.\PhysicalDrive"));
    }

    [Fact]
    public void CreateDetachAttachKeepsTheVaultFiles()
    {
        using (Install i = new Install())
        {
            Assert.Equal(0, i.Create());
            JsonElement cfg = i.Json("isolation-portable.json");
            Assert.Equal(i.Vhd, cfg.GetProperty("vhdPath").GetString());
            Assert.Equal("F", cfg.GetProperty("mountLetter").GetString());
            Assert.Equal(8, cfg.GetProperty("diskGB").GetInt32());
            Assert.Equal(@"F:\zenvizo-data", cfg.GetProperty("vaultPath").GetString());
            // The marker inside the vault holds the disk file's name without its extension.
            Assert.Equal("obbetor-vhd-obbetor-alpha", File.ReadAllText(i.OnMachine(@"F:\zenvizo-data/.obbetor-alpha-disk")));
            Assert.Contains("virtdisk create+attach ok", i.Text("logs/obbetor-alpha-disk.log"));
            // Exactly one rule may match, with name and program checked as whole tab-delimited
            // fields.
            Assert.Single(Rules(i), r => r.Contains("\tname=OBBETOR Craft\t") && r.Contains("\tprogram=" + i.Luanti + "\t"));
            File.WriteAllText(i.OnMachine(@"F:\zenvizo-data/mine.txt"), "kept");

            Assert.Equal(0, i.Disk("detach", i.Vhd, i.Root));
            Assert.False(Directory.Exists(i.OnMachine(@"F:\")));
            Assert.False(File.Exists(i.OnMachine(@"F:\zenvizo-data/.obbetor-alpha-disk")));

            Assert.Equal(0, i.Disk("attach", i.Vhd, i.Root));
            Assert.Equal("F", i.Json("isolation-portable.json").GetProperty("mountLetter").GetString());
            Assert.Equal(8, i.Json("isolation-portable.json").GetProperty("diskGB").GetInt32());
            Assert.Equal("kept", File.ReadAllText(i.OnMachine(@"F:\zenvizo-data/mine.txt")));
            // There is still only one rule in all, so attaching again adds no duplicate.
            Assert.Single(Rules(i));
        }
    }

    [Fact]
    public void RemoveDeletesTheDiskAndRecreateStartsEmpty()
    {
        using (Install i = new Install())
        {
            i.Create();
            Assert.Equal(0, i.Disk("remove", i.Vhd, i.Root));
            Assert.False(File.Exists(i.Vhd));
            Assert.False(Attached(i));

            i.Create();
            File.WriteAllText(i.OnMachine(@"F:\zenvizo-data/old.txt"), "old");
            Assert.Equal(0, i.Disk("recreate", i.Vhd, "6", i.Root, "F"));
            Assert.True(Attached(i));
            Assert.False(File.Exists(i.OnMachine(@"F:\zenvizo-data/old.txt")));
            Assert.True(File.Exists(i.OnMachine(@"F:\zenvizo-data/.obbetor-alpha-disk")));
            Assert.Equal(6, i.Json("isolation-portable.json").GetProperty("diskGB").GetInt32());
        }
    }

    [Fact]
    public void UninstallTakesTheConfigDiskAndDropsTheRule()
    {
        using (Install i = new Install())
        {
            // A second disk path that this test never creates, passed to uninstall along with the
            // root.
            string other = Path.Combine(i.Machine, "obbetor-vhd-obbetor-alpha-9.vhdx");
            i.Create();
            // With the trailing detach word the disk file stays and is only detached; without it,
            // as below, the file is deleted. The rule is dropped in both cases.
            Assert.Equal(0, i.Disk("uninstall", i.Root, other, "detach"));
            Assert.True(File.Exists(i.Vhd));
            Assert.False(Attached(i));
            Assert.Empty(Rules(i));

            i.Disk("attach", i.Vhd, i.Root);
            Assert.Equal(0, i.Disk("uninstall", i.Root, other));
            Assert.False(File.Exists(i.Vhd));
            Assert.False(Attached(i));
            Assert.Empty(Rules(i));
        }
    }

    [Fact]
    public void RefusesBadArgumentsPathsAndMissingDisk()
    {
        using (Install i = new Install())
        {
            string elsewhere = Path.Combine(i.Machine, "somewhere");
            Directory.CreateDirectory(elsewhere);
            // Refusals in order: leaving out the root or giving size 3 returns 10; a disk file
            // inside the root, or a root other than the install, returns 11; attaching before any
            // create returns 30.
            Assert.Equal(10, i.Disk("create", i.Vhd, "8"));
            Assert.Equal(10, i.Disk("create", i.Vhd, "3", i.Root));
            Assert.Equal(11, i.Disk("create", Path.Combine(i.Root, "disk.vhdx"), "8", i.Root));
            Assert.Equal(11, i.Disk("create", i.Vhd, "8", elsewhere));
            Assert.Equal(30, i.Disk("attach", i.Vhd, i.Root));
            // None of the refused calls left the install's disk file behind.
            Assert.False(File.Exists(i.Vhd));
        }
    }
}
