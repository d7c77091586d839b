/*
 * Holds the load summary and one installed-program entry, and turns their stored fields into
 * display text. The size, date, type and explanation strings are all computed on each read from
 * the record's values and init-only flags. TypeText is built from the flags first, then from the
 * lowercased name, and ExplainText builds on it.
 */
using Microsoft.Win32;
using System;
using System.Globalization;

namespace Cynoria.Core;

public sealed record LoadReport(int Registry, int Store, int Hidden, int Skipped, long Milliseconds)
{
    /// <summary>
    /// Hidden entries are already inside Registry or Store, and Skipped ones were never read, so
    /// neither is added: 10 desktop plus 3 Store gives 13.
    /// </summary>
    public int Total => Registry + Store;
    public string Summary => $"Found {Registry} desktop program{(Registry == 1 ? "" : "s")}" +
        (Store > 0 ? $" and {Store} Store app{(Store == 1 ? "" : "s")}" : "") +
        (Hidden > 0 ? $", {Hidden} of them hidden entries" : "") +
        (Skipped > 0 ? $", {Skipped} could not be read" : "") +
        $"  ({Milliseconds} ms)";
}

public sealed record InstalledApp(string Name, string Publisher, string Version, string Uninstall,
    string Hive, string KeyPath, long SizeKb, string InstallDateRaw, string Url, string Comment)
{
    public bool IsStore { get; init; }

    public bool IsHidden { get; init; }

    public string? InstallLocation { get; init; }

    public DateSource DateFrom { get; init; }

    /// <summary>
    /// 2560 KB gives 2560 / 1024.0 = 2.5, shown as "2.5 MB"; 500 gives "500 KB"; zero or less gives
    /// an empty string.
    /// </summary>
    public string SizeText => SizeKb <= 0 ? "" :
        SizeKb < 1024 ? (SizeKb + " KB") :
        ((SizeKb / 1024.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB");

    public string InstallDateText
    {
        get
        {
            var raw = InstallDateRaw;
            // Only the length is checked, not the digits. "20200313" becomes "2020-03-13", or
            // "~2020-03-13" for any source other than Declared, which marks an estimate.
            if (string.IsNullOrWhiteSpace(raw) || raw.Length != 8) return "";
            var day = raw.Substring(0, 4) + "-" + raw.Substring(4, 2) + "-" + raw.Substring(6, 2);
            return DateFrom != DateSource.Declared
                ? "~" + day
                : day;
        }
    }

    public DateSource DateSourceKind => DateFrom;

    public string SourceText => IsStore ? "Store" : "Desktop program";

    public string TypeText
    {
        get
        {
            if (IsStore) return "Store app";
            if (IsHidden) return "Hidden entry";
            // The first rule that matches wins. A hidden "NVIDIA Driver" stays "Hidden entry", and
            // "Intel(R) Runtime" is a Library because Library is tested before Driver.
            var n = Name.ToLowerInvariant();
            if (n.StartsWith("update for") || n.Contains("security update") || n.Contains("hotfix"))
                return "Update";
            if (n.Contains("redistributable") || n.Contains("runtime") || n.Contains(".net framework") || n.Contains("visual c++"))
                return "Library";
            if (n.Contains("driver") || n.Contains("wavlink") || n.Contains("realtek") || n.Contains("nvidia") || n.Contains("intel("))
                return "Driver";
            if (string.IsNullOrWhiteSpace(Uninstall)) return "Driver or component";
            return "Application";
        }
    }

    public string ExplainText
    {
        get
        {
            // The result looks like "Application - by X - version 1.2"; a Store app gets the
            // account note and never the hidden one.
            var parts = new List<string> { TypeText };
            if (!string.IsNullOrWhiteSpace(Publisher)) parts.Add("by " + Publisher);
            if (!string.IsNullOrWhiteSpace(Version)) parts.Add("version " + Version);
            if (IsStore) parts.Add("removes for this account only");
            else if (IsHidden) parts.Add("Windows normally hides this entry");
            return string.Join(" - ", parts);
        }
    }
}
