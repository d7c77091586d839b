using System.IO;
using System.Text.Json;
using Microsoft.Win32;

namespace Cynoria.Core;

/// <summary>
/// One thing that runs when this person signs in.
/// </summary>
public sealed record StartupItem(string Name, string Command, string Hive, string KeyPath);

/// <summary>
/// The places where programmes choose to start themselves when this person
/// signs in. It is also one of the most direct answers to "why does my
/// computer take so long to start", and the most common way of finding
/// programmes that were put there without being asked.
/// </summary>
public static class StartupItems
{
    /// <summary>
    /// Only the Run and RunOnce keys of both hives are read; start-up folders and other places are
    /// not listed.
    /// </summary>
    static readonly (string Hive, RegistryKey Root, string Path)[] Where =
    {
        ("HKCU", Registry.CurrentUser,  @"Software\Microsoft\Windows\CurrentVersion\Run"),
        ("HKCU", Registry.CurrentUser,  @"Software\Microsoft\Windows\CurrentVersion\RunOnce"),
        ("HKLM", Registry.LocalMachine, @"Software\Microsoft\Windows\CurrentVersion\Run"),
        ("HKLM", Registry.LocalMachine, @"Software\Microsoft\Windows\CurrentVersion\RunOnce"),
    };

    public static List<StartupItem> All()
    {
        var list = new List<StartupItem>();
        foreach (var (hive, root, path) in Where)
        {
            try
            {
                using var key = root.OpenSubKey(path);
                if (key is null) continue;
                foreach (var name in key.GetValueNames())
                {
                    // The unnamed default value is skipped because an entry with no name cannot be
                    // shown or removed by name.
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    list.Add(new StartupItem(name, key.GetValue(name)?.ToString() ?? "", hive, path));
                }
            }
            catch { /* one unreadable place is not the whole list failing */ }
        }
        // The name alone orders the list, so the same name from HKCU and HKLM appears twice, side
        // by side.
        return list.OrderBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>True for an entry signed in users can remove for themselves.</summary>
    public static bool CanTouch(StartupItem i) => i.Hive == "HKCU";

    /// <summary>
    /// Take it out of the list - but keep the line first, in the settings
    /// folder, so putting it back is not a matter of hoping someone listed
    /// the command somewhere.
    /// </summary>
    public static bool Disable(StartupItem item, out string msg)
    {
        try
        {
            // Machine-wide entries need administrator rights, so they are refused before any
            // backup is written.
            if (!CanTouch(item))
            {
                msg = "This one belongs to the system - it needs an administrator. I am not touching it.";
                return false;
            }

            Directory.CreateDirectory(AppSettings.Dir);
            string backup = Path.Combine(AppSettings.Dir, "startup-backup.json");
            var saved = File.Exists(backup)
                ? JsonSerializer.Deserialize<Dictionary<string, string[]>>(File.ReadAllText(backup))
                  ?? new Dictionary<string, string[]>()
                : new Dictionary<string, string[]>();
            // The key is path plus name without the hive; disabling the same entry again replaces
            // its earlier backup.
            saved[item.KeyPath + "|" + item.Name] = new[] { item.Command, DateTime.Now.ToString("s") };
            // The backup is written before the value is deleted, so a failed delete never loses
            // the command.
            File.WriteAllText(backup, JsonSerializer.Serialize(saved, new JsonSerializerOptions { WriteIndented = true }));

            using var key = Registry.CurrentUser.OpenSubKey(item.KeyPath, writable: true);
            if (key is null) { msg = "Not found."; return false; }
            // A value that is already gone is not an error, so disabling twice still reports
            // success.
            key.DeleteValue(item.Name, throwOnMissingValue: false);
            msg = "Disabled (a backup copy was kept).";
            return true;
        }
        catch (Exception ex) { msg = ex.Message; return false; }
    }
}
