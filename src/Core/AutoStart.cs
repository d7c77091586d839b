using Microsoft.Win32;

namespace Cynoria.Core;

/// <summary>"Start together with Windows": this account's Run value for the program.</summary>
public static class AutoStart
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string ValueName = "Cynoria";

    /// <summary>
    /// Never throws: any failure comes back as false with the reason in why, and turning off a
    /// value that is not there still succeeds.
    /// </summary>
    public static bool Set(bool on, out string why)
    {
        why = "";
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey, writable: true);
            // Quoted so a path with spaces starts as one program rather than a program plus
            // arguments.
            if (on) key.SetValue(ValueName, "\"" + Environment.ProcessPath + "\"");
            else key.DeleteValue(ValueName, throwOnMissingValue: false);
            return true;
        }
        catch (Exception ex)
        {
            why = "Windows did not allow the change: " + ex.Message;
            return false;
        }
    }
}
