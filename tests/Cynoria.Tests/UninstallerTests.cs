/*
 * Runs Uninstaller against real temporary folders: starting an uninstall command, finding
 * leftovers and removing them. A small shell script is run as the uninstall command. The settings
 * used turn the recycle bin off, so removals delete outright.
 */
using Cynoria.Core;

namespace Cynoria.Tests;

public class UninstallerTests
{
    /// <summary>
    /// The registry key is named after the app, and the install location is optional.
    /// </summary>
    static InstalledApp App(string name, string uninstall = "", string? location = null) =>
        new(name, "", "", uninstall, "HKLM", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + name, 0, "", "", "")
        { InstallLocation = location };

    static AppSettings Cfg(params string[] excludeFolders) =>
        new() { ExcludeFolders = excludeFolders.ToList(), JunkToRecycleBin = false };

    [Fact]
    public void Run_StartsTheUninstaller_AndWaitsForIt()
    {
        var dir = Temp.Dir();
        var script = Path.Combine(dir, "uninstall.sh");
        var marker = Path.Combine(dir, "done");
        // The script sleeps one second, then writes the marker named by its first argument and
        // exits with its second. The marker shows that Run waited for it to finish.
        File.WriteAllText(script, "#!/bin/sh\nsleep 1\necho gone > \"$1\"\nexit $2\n");
        // Without the execute bit the script cannot be started directly.
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        var (ran, text) = Uninstaller.Run(App("Tool", "\"" + script + "\" " + marker + " 0"), 60000);

        Assert.True(ran, text);
        Assert.Equal("The uninstaller finished.", text);
        Assert.True(File.Exists(marker));

        (ran, text) = Uninstaller.Run(App("Tool", "\"" + script + "\" " + marker + " 3"), 60000);
        // Exit code 3 counts as a failure, and the text reports the code.
        Assert.False(ran);
        Assert.Contains("code 3", text);
    }

    [Fact]
    public void Run_WithNoCommandOrNoPowerShell_SaysWhy()
    {
        // An empty command fails with a reason. A Store app needs PowerShell, which is absent
        // here.
        var (ran, text) = Uninstaller.Run(App("Tool"), 1000);
        Assert.False(ran);
        Assert.StartsWith("This entry has no uninstall command", text);

        (ran, text) = Uninstaller.Run(App("Tool", "APPX:Some.Package_1.0_x64__abc") with { IsStore = true }, 1000);
        Assert.False(ran);
        Assert.StartsWith("The Store app was not removed: PowerShell", text);
    }

    [Fact]
    public void Scan_FindsTheInstallFolder_ButNothingExcludedARootOrAStoreApp()
    {
        var kept = Temp.Dir();
        var home = Path.Combine(Temp.Dir(), "Tool");
        var guarded = Path.Combine(kept, "Guarded");
        Directory.CreateDirectory(home);
        Directory.CreateDirectory(guarded);
        var cfg = Cfg(kept);

        // Only the install folder is found, labelled "install folder".
        var found = Uninstaller.Scan(App("Tool-" + Guid.NewGuid(), location: home), cfg);
        Assert.Equal(new Leftover("Folder", home, "install folder"), Assert.Single(found));

        // Nothing is found for a folder under an excluded one, for the root, or for a Store app.
        Assert.Empty(Uninstaller.Scan(App("Guarded-" + Guid.NewGuid(), location: guarded), cfg));
        Assert.Empty(Uninstaller.Scan(App("Rooted-" + Guid.NewGuid(), location: "/"), cfg));
        Assert.Empty(Uninstaller.Scan(App("Tool", location: home) with { IsStore = true }, cfg));
    }

    [Fact]
    public void Remove_DeletesAFolder_AndRefusesWhatItMayNotTouch()
    {
        var left = Path.Combine(Temp.Dir(), "Tool");
        Directory.CreateDirectory(Path.Combine(left, "data"));
        var kept = Temp.Dir();

        // A folder with contents is removed, and the text says it was deleted for good.
        Assert.True(Uninstaller.Remove(new Leftover("Folder", left, ""), Cfg(), out var how), how);
        Assert.Equal("deleted for good", how);
        Assert.False(Directory.Exists(left));

        // A folder that is excluded is refused and still exists afterwards.
        Assert.False(Uninstaller.Remove(new Leftover("Folder", kept, ""), Cfg(kept), out how));
        Assert.StartsWith("This is under a folder that is never touched", how);
        Assert.True(Directory.Exists(kept));

        // A registry leftover outside HKLM and HKCU is refused before any backup folder is made.
        Assert.False(Uninstaller.Remove(new Leftover("Registry", @"STORE\Some.Package", "entry"), Cfg(), out how));
        Assert.Equal("This is not a registry key under HKLM or HKCU, so it was left alone.", how);
        Assert.False(Directory.Exists(Uninstaller.BackupDir));

        // A missing folder fails and still gives a reason.
        Assert.False(Uninstaller.Remove(new Leftover("Folder", Path.Combine(kept, "missing"), ""), Cfg(), out how));
        Assert.NotEmpty(how);
    }
}
