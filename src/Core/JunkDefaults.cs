namespace Cynoria.Core;

/// <summary>One junk rule, as it appears in the settings file.</summary>
public sealed class JunkRule
{
    public string Pattern { get; set; } = "";
    public string Description { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public override string ToString() => Pattern;
}

/// <summary>
/// What to look for out of the box. Held in one place so the settings window
/// and the scanner can never disagree about the starting list.
/// </summary>
public static class JunkDefaults
{
    /// <summary>
    /// A new list is built on every call, so a caller can change its copy without touching the
    /// defaults.
    /// </summary>
    public static List<JunkRule> Rules() => new()
    {
        new() { Pattern = "*.tmp",     Description = "Temporary file" },
        new() { Pattern = "*.temp",    Description = "Temporary file" },
        new() { Pattern = "*.old",     Description = "Replaced file kept by an installer" },
        new() { Pattern = "*.bak",     Description = "Backup copy" },
        new() { Pattern = "*.chk",     Description = "Recovered file fragment" },
        new() { Pattern = "*.dmp",     Description = "Crash dump" },
        new() { Pattern = "*.gid",     Description = "Help index" },
        new() { Pattern = "*.$$$",     Description = "Half written file" },
        new() { Pattern = "*.~*",      Description = "Editor backup" },
        new() { Pattern = "thumbcache_*.db", Description = "Windows thumbnail cache" },
        new() { Pattern = "iconcache_*.db",  Description = "Windows icon cache" },
    };

    /// <summary>
    /// Parts of the registry CYNORIA never goes looking in. Covering the
    /// roots here is not enough on its own: the cleaner follows references
    /// through the registry, and it carries on the moment it steps outside
    /// the roots. A reference into a protected part is simply left alone.
    /// </summary>
    public static List<string> RegistryExcludes() => new()
    {
        @"HKLM\SOFTWARE\Classes\CLSID",
        @"HKLM\SOFTWARE\Classes\Interface",
        @"HKLM\SOFTWARE\Classes\TypeLib",
        @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Run",
        @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
        @"HKLM\SYSTEM",
    };

    /// <summary>Folders a removal is refused under. Returned expanded elsewhere.</summary>
    public static List<string> FolderExcludes() => new()
    {
        @"%windir%\security",
        @"%windir%\system32\config",
    };

    /// <summary>
    /// A settings file written by an older build has no junk list at all.
    /// This remembers to put the defaults back rather than quietly cleaning
    /// nothing, which would look exactly like a clean machine.
    /// </summary>
    public static void Fill(AppSettings cfg)
    {
        // An empty list means the defaults come back, so there is no way to save a deliberately
        // empty list; clearing it fills it again on the next load.
        if (cfg.JunkRules.Count == 0) cfg.JunkRules = Rules();
        if (cfg.ExcludeRegistry.Count == 0) cfg.ExcludeRegistry = RegistryExcludes();
        if (cfg.ExcludeFolders.Count == 0) cfg.ExcludeFolders = FolderExcludes();
        // Zero or a negative number of hours would hide nothing, so 24 is used instead.
        if (cfg.IgnoreRecentHours <= 0) cfg.IgnoreRecentHours = 24;
        if (string.IsNullOrWhiteSpace(cfg.Language)) cfg.Language = "English";
    }

    /// <summary>
    /// Turn the words <c>%windir%</c> into a real place, and refuse anything
    /// that still contains a percent sign afterwards - those are variables
    /// this machine does not define, and comparing against the literal text
    /// would quietly protect nothing.
    /// </summary>
    public static bool Expand(string? raw, out string path)
    {
        path = "";
        // A blank entry gives false and an empty path, never a path that would match every folder.
        if (string.IsNullOrWhiteSpace(raw)) return false;
        try
        {
            string v = Environment.ExpandEnvironmentVariables(raw.Trim());
            // Windows leaves a variable it does not know in place, so "%nosuch%\x" stays as
            // written and is rejected.
            if (v.Contains('%')) return false;
            path = v;
            return true;
        }
        catch { return false; }
    }
}
