/*
 * Runs the launcher's --obbetor-init step in fresh installs and reads back what it leaves under
 * the root: the setup and network gate JSON, version.txt and portable.flag. The tests cover a
 * first run, the language rules, a repeat run and a numbered install folder.
 */
using System.IO;
using System.Text.Json;
using Xunit;

public class InitTests
{
    private static JsonElement Setup(Install i) { return i.Json("electron-userdata/zenvizo-setup.json"); }

    private static string Lang(Install i)
    {
        JsonElement lang;
        // Returns null rather than throwing when the setup holds no lang yet.
        return Setup(i).TryGetProperty("lang", out lang) ? lang.GetString() : null;
    }

    [Fact]
    public void FreshInitWritesSetupGateVersionAndFlag()
    {
        using (Install i = new Install())
        {
            Assert.Equal(0, i.Run(i.Launcher, "--obbetor-init", "de", "--obbetor-lang-chosen"));
            JsonElement setup = Setup(i);
            Assert.Equal(i.Root, setup.GetProperty("vaultPath").GetString());
            Assert.Equal("de", setup.GetProperty("lang").GetString());
            Assert.True(setup.GetProperty("alphaLangChosen").GetBoolean());
            Assert.Equal("NONE", setup.GetProperty("isolationType").GetString());
            Assert.True(i.Json("electron-userdata/obbetor-net-gate.json").GetProperty("internetEnabled").GetBoolean());
            // The CRLF is part of the match, so the line ending is checked as well.
            Assert.Contains("product=OBBETOR Alpha\r\n", i.Text("version.txt"));
            Assert.Contains("mode=fresh", i.Text("version.txt"));
            Assert.Contains("installRoot=" + i.Root, i.Text("portable.flag"));
        }
    }

    [Fact]
    public void ChosenLanguageOverwritesDefaultOnlyFillsAndUnknownCodeChangesNothing()
    {
        using (Install i = new Install())
        {
            // Trace: default fr on an empty setup fills it; default es then keeps fr; chosen xx is
            // refused and sets no flag; chosen ZH is stored as zh and sets alphaLangChosen.
            i.Run(i.Launcher, "--obbetor-init", "fr", "--obbetor-lang-default");
            Assert.Equal("fr", Lang(i));
            Assert.False(Setup(i).TryGetProperty("alphaLangChosen", out _));
            i.Run(i.Launcher, "--obbetor-init", "es", "--obbetor-lang-default");
            Assert.Equal("fr", Lang(i));
            i.Run(i.Launcher, "--obbetor-init", "xx", "--obbetor-lang-chosen");
            Assert.Equal("fr", Lang(i));
            Assert.False(Setup(i).TryGetProperty("alphaLangChosen", out _));
            i.Run(i.Launcher, "--obbetor-init", "ZH", "--obbetor-lang-chosen");
            Assert.Equal("zh", Lang(i));
            Assert.True(Setup(i).GetProperty("alphaLangChosen").GetBoolean());
        }
    }

    [Fact]
    public void SecondInitKeepsGateAndSaysUpgrade()
    {
        using (Install i = new Install())
        {
            i.Run(i.Launcher, "--obbetor-init", "en");
            string gate = Path.Combine(i.Root, "electron-userdata", "obbetor-net-gate.json");
            // Switching the gate off by hand shows that a second init leaves an existing gate file
            // exactly as it was.
            File.WriteAllText(gate, "{ \"internetEnabled\": false }");
            Assert.Equal(0, i.Run(i.Launcher, "--obbetor-init", "en"));
            Assert.Equal("{ \"internetEnabled\": false }", File.ReadAllText(gate));
            Assert.Contains("mode=upgrade", i.Text("version.txt"));
            Assert.Contains("mode=upgrade", i.Text("portable.flag"));
        }
    }

    [Fact]
    public void NumberedRootGivesNumberedProduct()
    {
        // The root folder name drives the numbering: OBBETOR-Alpha-2 gives the product OBBETOR
        // Alpha 2 and the instance obbetor-alpha-2.
        using (Install i = new Install("OBBETOR-Alpha-2"))
        {
            Assert.Equal(0, i.Run(i.Launcher, "--obbetor-init", "en"));
            Assert.Contains("product=OBBETOR Alpha 2\r\n", i.Text("version.txt"));
            Assert.Contains("instance=obbetor-alpha-2\r\n", i.Text("portable.flag"));
        }
    }
}
