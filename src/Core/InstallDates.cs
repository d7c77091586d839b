using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace Cynoria.Core;

/// <summary>
/// Pure logic for Windows' InstallDate values, and the estimates used when an
/// entry declares none.
/// </summary>
public static class InstallDates
{
    // A date outside this window is a sloppy installer, not news.
    private static readonly DateTime Floor = new(2000, 1, 1);
    private static readonly DateTime Ceiling = new(2100, 1, 1);

    /// <summary>
    /// Declared dates as eight digits — or null. An eight-digit value is taken
    /// as it is; otherwise the digits of the text are kept when there are
    /// exactly eight of them, so 2020-03-13 becomes 20200313.
    /// </summary>
    public static string? Normalize(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var text = raw.Trim();

        // Fast path: exactly the common, well-formed shape.
        if (text.Length == 8 && text.All(char.IsDigit)) return text;

        // Salvage mode: strip everything but digits; anything that does not
        // leave exactly eight of them is rejected.
        var digits = new string(text.Where(char.IsDigit).ToArray());
        // Seven or nine digits fail here, so "2020-3-13" yields null rather than a wrong guess.
        if (digits.Length != 8) return null;
        return digits;
    }

    /// <summary>
    /// The moment Windows last wrote this uninstall key, in local time, or null.
    /// A repair or an update touches the key too, which is why the source is
    /// recorded rather than presented as fact.
    /// </summary>
    public static DateTime? KeyLastWrite(RegistryKey key)
    {
        try
        {
            // A closed or invalid handle gives null instead of passing a dead pointer to the
            // native call.
            if (key.Handle is not { IsInvalid: false }) return null;

            // Ask RegQueryInfoKey for the key's last-write time.
            if (RegQueryInfoKey(key.Handle.DangerousGetHandle(), null, IntPtr.Zero,
                    IntPtr.Zero, out _, out _, out _, out _, out _, out _, out _,
                    out var written) != 0 || written <= 0)
                return null;

            // FILETIME counts 100-ns ticks since 1601 in UTC; converting to local keeps it
            // comparable with the folder and file times.
            return DateTime.FromFileTimeUtc(written).ToLocalTime();
        }
        catch { return null; }
    }

    [DllImport("advapi32.dll", EntryPoint = "RegQueryInfoKeyW", CharSet = CharSet.Unicode)]
    private static extern int RegQueryInfoKey(IntPtr hKey,
        StringBuilder? lpClass, IntPtr lpcchClass, IntPtr lpReserved,
        out int lpcSubKeys, out int lpcbMaxSubKeyLen, out int lpcbMaxClassLen,
        out int lpcValues, out int lpcbMaxValueNameLen, out int lpcbMaxValueLen,
        out int lpcbSecurityDescriptor, out long lpftLastWriteTime);

    /// <summary>Decide a date and say where it came from.</summary>
    public static (string? Date, DateSource Source) Resolve(string? declared,
        RegistryKey? key, string? installLocation, string? uninstall,
        string? displayIcon)
    {
        // An installer's own date wins even when it falls outside the Floor..Ceiling window; only
        // estimates are range-checked.
        var n = Normalize(declared);
        if (n is not null) return (n, DateSource.Declared);

        // The key's last-write time comes first, so a repair or update that rewrites the entry
        // moves the date forward.
        if (key is not null && KeyLastWrite(key) is { } written && InRange(written))
            return (Format(written), DateSource.RegistryKey);

        // The install folder is tried before the files the entry names.
        if (FolderDate(installLocation) is { } folder)
            return (Format(folder), DateSource.InstallFolder);

        // Some entries have no InstallLocation but point at their EXE.
        foreach (var file in new[] { PathOf(uninstall), PathOf(displayIcon) })
        {
            // The uninstall command is tried before the display icon, and the first file with an
            // in-range date ends the search.
            if (FileDate(file) is { } date)
                return (Format(date), DateSource.ProgramFile);
        }

        // A null date pairs with None, which Explain turns into the fallback sentence.
        return (null, DateSource.None);
    }

    /// <summary>The install folder's creation date as yyyyMMdd, or null.</summary>
    public static string? FolderDateText(string? folder)
    {
        if (FolderDate(folder) is { } d) return Format(d);
        return null;
    }

    /// <summary>
    /// Both bounds are inclusive, so exactly 2100-01-01 still passes.
    /// </summary>
    private static bool InRange(DateTime? d) => d is { } inside && inside >= Floor && inside <= Ceiling;

    private static DateTime? FolderDate(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) return null;
        try
        {
            var path = Environment.ExpandEnvironmentVariables(folder.Trim().Trim('"'));
            if (!IsLocalOrUnknown(path)) return null;
            if (!Directory.Exists(path))
                return null;
            // Creation time is read once for the check and again for the result; both calls give
            // local time, matching KeyLastWrite.
            return InRange(Directory.GetCreationTime(path)) ? Directory.GetCreationTime(path) : null;
        }
        catch { return null; }
    }

    private static DateTime? FileDate(string? file)
    {
        if (string.IsNullOrWhiteSpace(file)) return null;
        try
        {
            var path = Environment.ExpandEnvironmentVariables(file.Trim().Trim('"'));
            if (!IsLocalOrUnknown(path)) return null;
            if (!File.Exists(path)) return null;
            // A file copied over during an update carries its new creation time, so this estimate
            // can be later than the real install.
            return InRange(File.GetCreationTime(path)) ? File.GetCreationTime(path) : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// True for a local path, or when we cannot tell; false for UNC paths and
    /// mapped network drives.
    /// </summary>
    private static bool IsLocalOrUnknown(string path)
    {
        try
        {
            var root = Path.GetPathRoot(path);
            if (string.IsNullOrEmpty(root)) return true;
            // UNC roots are refused outright rather than letting a network path be probed.
            if (root.StartsWith(@"\\", StringComparison.Ordinal)) return false;
            // A mapped drive letter is caught here by its drive type; any exception in this method
            // counts as local.
            return new DriveInfo(root).DriveType != DriveType.Network;
        }
        catch { return true; }
    }

    /// <summary>
    /// The executable inside an uninstall command line — or null.
    /// A quoted path is taken whole; otherwise the text up to ".exe", else up
    /// to the first comma so "app.dll,-resource" works, which is how display
    /// icons are often written.
    /// </summary>
    public static string? PathOf(string? command)
    {
        if (string.IsNullOrWhiteSpace(command)) return null;
        var c = command.Trim();
        if (c.Length == 0) return null;
        // Windows Installer packages have no EXE to speak of.
        if (c.StartsWith("MsiExec", StringComparison.OrdinalIgnoreCase)) return null;

        if (c.Length > 1 && c[0] == '"')
        {
            var end = c.IndexOf('"', 1);
            // end must exceed 1, so an empty pair of quotes falls through to the ".exe" search.
            if (end > 1) return c.Substring(1, end - 1);
        }
        var exe = c.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        // The slice keeps the four characters of ".exe", so "C:\App\run.exe /S" gives
        // "C:\App\run.exe".
        if (exe > 0) return c[..(exe + 4)].Trim();
        var comma = c.IndexOf(',');
        // With no ".exe" and no comma, the whole trimmed text is returned.
        return comma > 0 ? c[..comma].Trim() : c;
    }

    /// <summary>
    /// Invariant culture keeps the digits Western whatever the user's locale.
    /// </summary>
    private static string Format(DateTime d) => d.ToString("yyyyMMdd", CultureInfo.InvariantCulture);

    /// <summary>A sentence saying where a date came from, for a tooltip.</summary>
    public static string Explain(DateSource s) => s switch
    {
        DateSource.Declared      => "the installer wrote this date",
        DateSource.RegistryKey   => "estimated from when Windows wrote this uninstall entry",
        DateSource.InstallFolder => "estimated from the install folder's creation date",
        DateSource.ProgramFile   => "estimated from the program file's creation date",
        _                        => "no date available - this entry has no date, folder or file to point at"
    };
}
