using System.Text.Json;

namespace Cynoria.Core;

/// <summary>One Microsoft Store package installed for this account.</summary>
public sealed record StoreApp(string Name, string Publisher, string Version, string FullName, string Location);

/// <summary>
/// Store apps, as Get-AppxPackage lists them for the signed-in person. Frameworks and
/// the packages Windows marks as not removable are left out, since nobody can remove them.
/// </summary>
public static class StoreApps
{
    public static List<StoreApp> All()
    {
        var list = new List<StoreApp>();
        var (ok, json) = PowerShell.Run(
            "Get-AppxPackage -PackageTypeFilter Main | Where-Object { -not $_.NonRemovable -and $_.SignatureKind -ne 'System' } | " +
            "Select-Object Name,Publisher,Version,PackageFullName,InstallLocation | ConvertTo-Json -Compress");
        if (!ok || string.IsNullOrWhiteSpace(json)) return list;
        try
        {
            using var doc = JsonDocument.Parse(json);
            // ConvertTo-Json does not wrap a lone object in brackets.
            var items = doc.RootElement.ValueKind == JsonValueKind.Array
                ? doc.RootElement.EnumerateArray().ToList()
                : new List<JsonElement> { doc.RootElement };
            foreach (var e in items)
            {
                var full = Text(e, "PackageFullName");
                if (full.Length == 0) continue;
                list.Add(new StoreApp(Text(e, "Name"), Text(e, "Publisher"), Text(e, "Version"), full, Text(e, "InstallLocation")));
            }
        }
        catch { /* an answer that is not JSON lists nothing */ }
        return list;
    }

    /// <summary>Asked again by name, so an app removed a moment ago reads as gone.</summary>
    public static bool IsPresent(string name) =>
        All().Any(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));

    static string Text(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";
}
