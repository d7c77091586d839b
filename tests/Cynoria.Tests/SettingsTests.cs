/*
 * Checks the saved settings, which tools are on, the per-page resets, the junk defaults, the
 * history log and the Windows Update texts. The settings file lives in the one temporary settings
 * folder, so tests here that save or garble it share it.
 */
using Cynoria.Core;

namespace Cynoria.Tests;

public class SettingsTests
{
    /// <summary>
    /// Looks a tool up by its id in the feature registry.
    /// </summary>
    static Feature Tool(string id) => FeatureRegistry.ById(id);

    [Fact]
    public void Settings_SaveAndLoad_AndAGarbledFileGivesDefaults()
    {
        // Changes are saved and read back through a new Load, so only what survives the file is
        // checked.
        var cfg = AppSettings.Load();
        cfg.ThemeName = "dark";
        cfg.Enabled["junk"] = true;
        cfg.ExcludeFolders.Add("/data/keep");
        cfg.Save();

        var again = AppSettings.Load();
        Assert.Equal("dark", again.ThemeName);
        Assert.True(again.IsOn(Tool("junk")));
        Assert.Contains("/data/keep", again.ExcludeFolders);

        // Garbled JSON gives defaults instead of an exception: the light theme and the default
        // junk rules and folder excludes.
        File.WriteAllText(Path.Combine(AppSettings.Dir, "settings.json"), "{ not json");
        var fresh = AppSettings.Load();
        Assert.Equal("light", fresh.ThemeName);
        Assert.Equal(JunkDefaults.Rules().Count, fresh.JunkRules.Count);
        Assert.Equal(JunkDefaults.FolderExcludes(), fresh.ExcludeFolders);
    }

    [Fact]
    public void IsOn_AlwaysOn_ThenTheChoice_ThenTheDefault()
    {
        // "uninstall" stays on despite false, so it is always on. "autorun" follows the false
        // choice. With no choice, "winupdate" defaults to on and "junk" to off.
        var cfg = new AppSettings();
        cfg.Enabled["uninstall"] = false;
        cfg.Enabled["autorun"] = false;

        Assert.True(cfg.IsOn(Tool("uninstall")));
        Assert.False(cfg.IsOn(Tool("autorun")));
        Assert.True(cfg.IsOn(Tool("winupdate")));
        Assert.False(cfg.IsOn(Tool("junk")));
    }

    [Fact]
    public void Resets_PutTheirOwnPageBack()
    {
        // Every value starts away from its default, so each reset shows what it puts back and what
        // it leaves.
        var cfg = new AppSettings { ExcludeRegistry = new() { @"HKCU\Mine" }, ExcludeFolders = new(), JunkRules = new(),
            JunkToRecycleBin = false, IgnoreRecentFiles = false, IgnoreRecentHours = 5, ShowHidden = true };

        // The uninstaller reset restores both exclude lists but leaves the junk rules empty.
        cfg.ResetUninstallerDefaults();
        Assert.Equal(JunkDefaults.RegistryExcludes(), cfg.ExcludeRegistry);
        Assert.Equal(JunkDefaults.FolderExcludes(), cfg.ExcludeFolders);
        Assert.Empty(cfg.JunkRules);

        // The junk reset restores the rules, the recycle bin, the recent-file guard and its 24
        // hours. ShowHidden stays true, so neither reset touches it.
        cfg.ResetJunkDefaults();
        Assert.Equal(JunkDefaults.Rules().Select(r => r.Pattern), cfg.JunkRules.Select(r => r.Pattern));
        Assert.True(cfg.JunkToRecycleBin);
        Assert.True(cfg.IgnoreRecentFiles);
        Assert.Equal(24, cfg.IgnoreRecentHours);
        Assert.True(cfg.ShowHidden);
    }

    [Fact]
    public void Fill_PutsBackWhatIsMissing_AndExpandRefusesUnknownVariables()
    {
        // Fill turns 0 hours into 24 and a blank language into "English", and adds the missing
        // rules and registry excludes.
        var cfg = new AppSettings { IgnoreRecentHours = 0, Language = " " };
        JunkDefaults.Fill(cfg);
        Assert.Equal(JunkDefaults.Rules().Count, cfg.JunkRules.Count);
        Assert.Equal(JunkDefaults.RegistryExcludes(), cfg.ExcludeRegistry);
        Assert.Equal(24, cfg.IgnoreRecentHours);
        Assert.Equal("English", cfg.Language);

        Environment.SetEnvironmentVariable("CYNORIA_TEST_PLACE", "/srv/place");
        // The text is trimmed and the variable replaced. An unknown variable gives false with an
        // empty path, and so does a blank text.
        Assert.True(JunkDefaults.Expand(" %CYNORIA_TEST_PLACE%/x ", out var path));
        Assert.Equal("/srv/place/x", path);
        Assert.False(JunkDefaults.Expand(@"%CYNORIA_NO_SUCH%\x", out path));
        Assert.Equal("", path);
        Assert.False(JunkDefaults.Expand(" ", out _));
    }

    [Fact]
    public void History_AddsALineToTodaysFile()
    {
        // With LogHistory on, Write adds a line ending with the area and text between separators
        // to a file named for today.
        var cfg = AppSettings.Load();
        cfg.LogHistory = true;
        cfg.Save();
        History.Write("Uninstall", "Tool -> started");
        Assert.EndsWith("  |  Uninstall  |  Tool -> started" + Environment.NewLine, File.ReadAllText(History.FilePath));
        Assert.Equal("history-" + DateTime.Now.ToString("yyyy-MM-dd") + ".log", Path.GetFileName(History.FilePath));

        // With logging off, Write adds nothing.
        cfg.LogHistory = false;
        cfg.Save();
        History.Write("Uninstall", "Other -> started");
        Assert.DoesNotContain("Other", File.ReadAllText(History.FilePath));
    }

    [Fact]
    public void WindowsUpdate_WithNoEngine_SaysSo()
    {
        // With no update engine, the search gives no items and names the reason in its summary.
        var report = WindowsUpdate.Search(askMicrosoftUpdate: true);
        Assert.Empty(report.Items);
        Assert.Equal("Windows could not be asked: this Windows has no update engine we can talk to", report.Summary);
    }

    [Fact]
    public void UpdateReport_Summary_AndSizes()
    {
        // Sizes are in megabytes: 412 gives "412 MB", 2048 gives "2.0 GB" and 0 gives an empty
        // text. The last value marks a driver.
        var items = new List<UpdateItem>
        {
            new("Intel - Display", "Driver", "", "", 412, true),
            new("Cumulative Update", "Security Updates", "Critical", "KB5034441", 2048, false),
        };
        // The driver clause counts items flagged as drivers. One update takes the singular and has
        // no driver clause.
        Assert.Equal("Windows offers 2 updates, 1 of them for devices and drivers   (850 ms)", new UpdateReport(items, new(), null, 850).Summary);
        Assert.Equal("Windows offers 1 update   (3 ms)", new UpdateReport(items.Skip(1).ToList(), new(), null, 3).Summary);
        // No items gives the up-to-date text with no time, and a problem text replaces the whole
        // summary even when items are present.
        Assert.Equal("Windows says this computer is up to date.", new UpdateReport(new(), new(), null, 3).Summary);
        Assert.Equal("Windows could not be asked: offline", new UpdateReport(items, new(), "offline", 3).Summary);
        Assert.Equal(("412 MB", "2.0 GB", ""), (items[0].SizeText, items[1].SizeText, new UpdateItem("", "", "", "", 0, false).SizeText));
    }
}
