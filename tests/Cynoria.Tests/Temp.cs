using System.Runtime.CompilerServices;

namespace Cynoria.Tests;

/// <summary>Every folder a test makes, the settings folder among them, is under one temporary folder.</summary>
static class Temp
{
    static readonly string Root = Path.Combine(Path.GetTempPath(), "cynoria-tests-" + Guid.NewGuid().ToString("N"));

    // ApplicationData follows XDG_CONFIG_HOME here, so AppSettings.Dir lands in the temporary folder.
    [ModuleInitializer]
    internal static void PointSettingsHere() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Dir());

    public static string Dir()
    {
        var dir = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
