using System.Diagnostics;

namespace Cynoria.Core;

/// <summary>
/// Where the person is sent, and nowhere else. The web site shows the apps
/// only - nothing is ever downloaded or run from it.
/// </summary>
public static class Links
{
    public const string Website = "https://publisher.example";
    public const string FreeApps = "https://publisher.example/free-apps";
    public const string Publisher = "Sample Publisher";

    public static void Open(string url)
    {
        // UseShellExecute is needed so the address opens in the default browser rather than being
        // run as a program.
        try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); }
        catch { /* no browser to show it - not worth a dialogue box */ }
    }
}
