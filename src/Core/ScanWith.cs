using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace Cynoria.Core;

/// <summary>
/// Hand one file to the virus scanner that is already installed.
///
/// This does not scan anything itself. Windows ships a program for it -
/// Microsoft Defender (MpCmdRun.exe) - and it is already on the machine in
/// nearly every case. CYNORIA only opens its command line with the right
/// switches. Every verdict comes from that scanner, which is the whole point
/// of using the one Windows trusts: there is nothing here to be wrong about,
/// and no file leaves the computer to be checked.
///
/// Paid products are deliberately not driven, even when one is installed:
/// each has its own command line, those change between versions, and getting
/// it slightly wrong means starting the wrong program or no scan at all.
/// CYNORIA lists the scanners it finds and reports them protecting this
/// computer; it does not start another company's scanner directly.
/// </summary>
public static class ScanWith
{
    public sealed record Scanner(string Name, string Kind);

    /// <summary>Microsoft's own command line scanner, built into Windows.</summary>
    public static string DefenderPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                     "Windows Defender", "MpCmdRun.exe");

    /// <summary>
    /// Only Defender's usual folder under Program Files is checked.
    /// </summary>
    public static bool DefenderPresent => File.Exists(DefenderPath);

    /// <summary>
    /// Products registered as a virus scanner with Windows Security
    /// (SecurityCenter2). Empty when there is no security centre service -
    /// a stripped down Windows install - in which case it is not represented
    /// as a problem, because CYNORIA does not depend on it.
    /// </summary>
    public static List<string> RegisteredProducts()
    {
        var found = new List<string>();
        try
        {
            using var av = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Security Center\Provider\Av");
            if (av is null) return found;
            foreach (var name in av.GetSubKeyNames())
            {
                using var k = av.OpenSubKey(name);
                var display = k?.GetValue("DISPLAYNAME") as string;
                // The same product can be registered under more than one key, so each display name
                // is listed only once.
                if (!string.IsNullOrWhiteSpace(display) && !found.Contains(display))
                    found.Add(display);
            }
        }
        catch { /* SecurityCenter2 not running - not an error for CYNORIA */ }
        return found;
    }

    /// <summary>The scanner CYNORIA will use, or null when there is none to use.</summary>
    public static Scanner? Usable()
    {
        // Defender is always preferred; any other products found are only used to word the
        // message.
        if (DefenderPresent) return new Scanner("Microsoft Defender", "defender");
        return null;
    }

    /// <summary>
    /// Start a scan of <paramref name="path"/>. Never scans on its own - the
    /// person has to ask. Returns what happened, so the caller can show it.
    /// </summary>
    public static (bool Started, string Message) Run(string path)
    {
        var scanner = Usable();
        if (scanner is null)
        {
            var others = RegisteredProducts();
            return (false, others.Count > 0
                ? "This computer is protected by " + string.Join(", ", others) +
                  ". CYNORIA cannot start another company's scanner directly. " +
                  "Use its own right-click scan, or open Windows Security."
                : "No scanner could be found on this computer. Nothing was scanned.");
        }

        try
        {
            // -ScanType 3: a scan of one path. The path is passed as a single
            // argument, quoted as needed. The window is left
            // visible on purpose: scanning can take seconds and the person
            // should see it happen, and any detection is shown where the
            // scanner itself shows them.
            var psi = new ProcessStartInfo
            {
                FileName = DefenderPath,
                UseShellExecute = false,
                CreateNoWindow = false
            };
            // ArgumentList quotes each item as needed, so a path containing spaces stays one
            // argument.
            psi.ArgumentList.Add("-Scan");
            psi.ArgumentList.Add("-ScanType");
            psi.ArgumentList.Add("3");
            psi.ArgumentList.Add("-File");
            // A null path is passed as an empty argument, and the scanner reports that itself.
            psi.ArgumentList.Add(path ?? "");
            // Started only means the process was launched; the result of the scan is never read
            // here, so the handle is let go at once.
            Process.Start(psi)?.Dispose();
            return (true, scanner.Name + " is scanning: " + path);
        }
        catch (Exception ex)
        {
            return (false, "The scan could not start: " + ex.Message);
        }
    }

    /// <summary>Open Windows Security itself - for the paid products too.</summary>
    public static void OpenWindowsSecurity()
    {
        // The windowsdefender: link opens the Windows Security app through the shell.
        try { Process.Start(new ProcessStartInfo { FileName = "windowsdefender:", UseShellExecute = true }); }
        catch { /* no security app to open - not worth a dialogue box */ }
    }
}
