/*
 * Checks file listing, folder sizes, name clashes, deleting, size and drive texts, startup entries
 * and the scanner fallback. Each test works in its own new folder from Temp.Dir.
 */
using Cynoria.Core;

namespace Cynoria.Tests;

public class FilesTests
{
    [Fact]
    public void List_PutsFoldersFirst_LeavesHiddenOutUnlessAsked_AndSaysWhenItCannotRead()
    {
        var dir = Temp.Dir();
        Directory.CreateDirectory(Path.Combine(dir, "b"));
        File.WriteAllText(Path.Combine(dir, "a.txt"), "abc");
        File.WriteAllText(Path.Combine(dir, ".hidden"), "");

        // The folder "b" comes before "a.txt" even though "a" sorts first, and ".hidden" is left
        // out by default.
        Assert.Equal(new[] { "b", "a.txt" }, FileManager.List(dir).Select(e => e.Name));
        // With showHidden, ".hidden" sits between the folder and "a.txt", so files keep their name
        // order.
        Assert.Equal(new[] { "b", ".hidden", "a.txt" }, FileManager.List(dir, showHidden: true).Select(e => e.Name));
        // A missing folder throws rather than giving an empty list.
        Assert.Throws<DirectoryNotFoundException>(() => FileManager.List(Path.Combine(dir, "missing")));
    }

    [Fact]
    public void FolderSize_UniqueTarget_Parent_AndDelete()
    {
        var dir = Temp.Dir();
        Directory.CreateDirectory(Path.Combine(dir, "sub"));
        File.WriteAllText(Path.Combine(dir, "report.txt"), "abc");
        File.WriteAllText(Path.Combine(dir, "sub", "b.bin"), "12345");

        // Traced: 3 bytes plus 5 bytes gives 8 bytes, in 2 files and 1 subfolder, so the count
        // goes down into "sub".
        Assert.Equal((8L, 2, 1), FileManager.FolderSize(dir));
        // A name that is taken gets " (2)" before its extension. A free name comes back unchanged.
        Assert.Equal(Path.Combine(dir, "report (2).txt"), FileManager.UniqueTarget(dir, "report.txt"));
        Assert.Equal(Path.Combine(dir, "new.txt"), FileManager.UniqueTarget(dir, "new.txt"));
        Assert.Equal("/", FileManager.Parent("/"));

        // The file is gone after Delete with false, and WhereText(false) gives the matching text
        // for that case.
        Assert.False(Removal.Delete(Path.Combine(dir, "report.txt"), false, new AppSettings()));
        Assert.False(File.Exists(Path.Combine(dir, "report.txt")));
        Assert.Equal("deleted for good", Removal.WhereText(false));
    }

    [Fact]
    public void Human_AndDriveTexts()
    {
        // 1023 stays in bytes. 1536 is 1.5 KB but shows as "2 KB", so kilobytes are whole numbers.
        // Megabytes and gigabytes keep one decimal.
        Assert.Equal("1023 B", FsEntry.Human(1023));
        Assert.Equal("2 KB", FsEntry.Human(1536));
        Assert.Equal("1.5 MB", FsEntry.Human(1572864));
        Assert.Equal("2.0 GB", FsEntry.Human(2147483648));

        // The text is the label, then the root without its backslash, then the kind. The detail is
        // free space of total, here 1024 and 2048 bytes.
        var c = new DriveItem(@"C:\", "System", "disk", 1024, 2048);
        Assert.Equal(@"System  -  C:  (disk)", c.Text);
        Assert.Equal("1 KB free of 2 KB", c.Detail);
        Assert.Equal(@"\", new DriveItem(@"\", "", "", 0, 0).Text);
        // A total of 0 reads as "not ready".
        Assert.Equal("not ready", new DriveItem(@"D:\", "", "optical", 0, 0).Detail);
    }

    [Fact]
    public void Disable_RefusesAMachineEntry_AndKeepsAUserEntryFirst()
    {
        var backup = Path.Combine(AppSettings.Dir, "startup-backup.json");
        const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";

        // An HKLM entry is refused with a message about administrator rights, and nothing is
        // backed up.
        Assert.False(StartupItems.Disable(new StartupItem("Updater", "updater.exe", "HKLM", run), out var msg));
        Assert.Contains("administrator", msg);
        Assert.False(File.Exists(backup));

        // There is no registry here to delete from, but the backup is already written.
        StartupItems.Disable(new StartupItem("Chat", "chat.exe --tray", "HKCU", run), out _);
        Assert.Contains("chat.exe --tray", File.ReadAllText(backup));
    }

    [Fact]
    public void ScanWith_NoScanner_SaysNothingWasScanned()
    {
        Assert.Equal((false, "No scanner could be found on this computer. Nothing was scanned."), ScanWith.Run("/tmp/file"));
    }
}
