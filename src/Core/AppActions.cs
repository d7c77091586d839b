namespace Cynoria.Core;

/// <summary>What the program list does for one program besides uninstalling it.</summary>
public static class AppActions
{
    /// <summary>The path as regedit shows it, so it can be pasted into its address bar.</summary>
    public static string FullKeyPath(InstalledApp a) =>
        (a.Hive == "HKCU" ? "HKEY_CURRENT_USER" : "HKEY_LOCAL_MACHINE") + "\\" + a.KeyPath;

    /// <summary>Windows makes restore points for administrators only, so a refusal says so.</summary>
    public static (bool, string) CreateRestorePoint(string description)
    {
        var (ok, text) = PowerShell.Run("Checkpoint-Computer -Description " + PowerShell.Quote(description)
            + " -RestorePointType APPLICATION_UNINSTALL", 300000);
        if (ok) return (true, "created.");
        return (false, (Elevate.IsElevated ? "" : "Windows only makes one for an administrator. ") + text);
    }
}
