using System.ComponentModel;
using System.Diagnostics;
using System.Security.Principal;

namespace Cynoria.Core;

/// <summary>Whether this window has administrator rights, and asking Windows for them.</summary>
public static class Elevate
{
    public static bool IsElevated
    {
        get
        {
            try
            {
                using var id = WindowsIdentity.GetCurrent();
                return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }
    }

    /// <summary>Starts this program again through the Windows prompt; false with the reason otherwise.</summary>
    public static bool Restart(out string reason)
    {
        reason = "";
        try
        {
            var exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe)) { reason = "CYNORIA could not tell where its own program file is."; return false; }
            Process.Start(new ProcessStartInfo { FileName = exe, UseShellExecute = true, Verb = "runas" });
            return true;
        }
        // 1223: the person pressed No on the Windows prompt.
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            reason = "The Windows prompt was declined, so CYNORIA goes on without administrator rights.";
            return false;
        }
        catch (Exception ex)
        {
            reason = "CYNORIA could not start again as administrator: " + ex.Message;
            return false;
        }
    }
}
