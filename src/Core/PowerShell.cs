using System.Diagnostics;

namespace Cynoria.Core;

/// <summary>
/// The one place that starts Windows PowerShell for a command and reads its answer,
/// for the classes that ask Windows things only PowerShell says plainly.
/// </summary>
public static class PowerShell
{
    /// <summary>
    /// Ok is true only when the command ran and ended with code 0. Otherwise Text is the
    /// reason as a sentence: PowerShell missing, too slow, or its own first error line.
    /// </summary>
    public static (bool Ok, string Text) Run(string command, int timeoutMs = 60000)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            foreach (var a in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-Command", command })
                psi.ArgumentList.Add(a);

            using var p = Process.Start(psi);
            if (p == null) return (false, "PowerShell could not be started.");
            // Both streams are read at once, so neither can fill up and stall the other.
            var output = p.StandardOutput.ReadToEndAsync();
            var error = p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit(timeoutMs))
            {
                try { p.Kill(true); } catch { }
                return (false, "PowerShell gave no answer within " + timeoutMs / 1000 + " seconds.");
            }
            if (p.ExitCode == 0) return (true, output.Result);
            var first = error.Result.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0);
            return (false, first ?? "PowerShell ended with code " + p.ExitCode + ".");
        }
        catch (Exception ex)
        {
            return (false, "PowerShell is not available here: " + ex.Message);
        }
    }

    /// <summary>Text inside single quotes, where PowerShell expands nothing.</summary>
    public static string Quote(string text) => "'" + text.Replace("'", "''") + "'";
}
