using System.IO;
using System.Text.Json;

namespace Cynoria.Core;

/// <summary>
/// Everything the person chose, kept as one JSON file in the program's own folder
/// under their ApplicationData. Every value has a public setter so the Options window
/// can copy it through System.Text.Json and put it back on Cancel.
/// </summary>
public sealed class AppSettings
{
    /// <summary>Read on every call, so the folder always follows the current account.</summary>
    public static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Cynoria");

    static string FilePath => Path.Combine(Dir, "settings.json");

    /// <summary>Tool id to on or off; a tool missing here keeps its own default.</summary>
    public Dictionary<string, bool> Enabled { get; set; } = new();

    public bool ShowHidden { get; set; }
    public bool JunkToRecycleBin { get; set; } = true;
    public bool ConfirmBeforeRemove { get; set; } = true;
    public bool CreateRestorePoint { get; set; } = true;
    public bool CleanLeftovers { get; set; } = true;
    public bool CheckUpdates { get; set; }
    public bool ShowMessages { get; set; } = true;
    public bool LogHistory { get; set; } = true;
    public bool StartWithWindows { get; set; }
    public bool IgnoreRecentFiles { get; set; } = true;
    public int IgnoreRecentHours { get; set; } = 24;
    public bool ToolbarText { get; set; } = true;
    public bool ToolbarSmallIcons { get; set; }
    public bool ToolbarSmallIconsDetails { get; set; }
    public string Language { get; set; } = "English";
    public string ThemeName { get; set; } = "light";

    public List<string> ExcludeRegistry { get; set; } = new();
    public List<string> ExcludeFolders { get; set; } = new();
    public List<string> JunkExclude { get; set; } = new();
    public List<string> JunkInclude { get; set; } = new();
    public List<JunkRule> JunkRules { get; set; } = new();

    /// <summary>
    /// A missing or unreadable file gives fresh settings rather than a failed start, and
    /// JunkDefaults fills whatever an older file left out.
    /// </summary>
    public static AppSettings Load()
    {
        AppSettings? cfg = null;
        try { cfg = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)); }
        catch { /* no file yet, or one that is not ours any more */ }
        cfg ??= new AppSettings();
        JunkDefaults.Fill(cfg);
        return cfg;
    }

    public void Save()
    {
        // A folder that cannot be written costs the saved choice, never the action that saved it.
        try
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    /// <summary>An always-on tool cannot be switched off, whatever the file says.</summary>
    public bool IsOn(Feature f) =>
        f.AlwaysOn || (Enabled.TryGetValue(f.Id, out var on) ? on : f.OnByDefault);

    public void ResetUninstallerDefaults()
    {
        ExcludeRegistry = JunkDefaults.RegistryExcludes();
        ExcludeFolders = JunkDefaults.FolderExcludes();
    }

    /// <summary>Everything on the Junk Files Cleaner's General sub page, the rules with it.</summary>
    public void ResetJunkDefaults()
    {
        var fresh = new AppSettings();
        JunkRules = JunkDefaults.Rules();
        JunkToRecycleBin = fresh.JunkToRecycleBin;
        IgnoreRecentFiles = fresh.IgnoreRecentFiles;
        IgnoreRecentHours = fresh.IgnoreRecentHours;
    }
}
