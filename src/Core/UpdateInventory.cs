using System.Text.Json;

namespace Cynoria.Core;

/// <summary>
/// One update that Windows Update offers and that is not yet installed.
/// </summary>
public sealed record UpdateItem(string Title, string Kind, string Severity, string Kb, double SizeMb, bool IsDriver)
{
    /// <summary>"412 MB", "3.1 GB"; empty for an update of unknown size.</summary>
    public string SizeText => SizeMb <= 0 ? ""
        : SizeMb >= 1024 ? (SizeMb / 1024).ToString("0.0") + " GB"
        : SizeMb.ToString("0.#") + " MB";
}

/// <param name="Items">what Windows says is available and not yet installed</param>
/// <param name="ProblemDevices">device errors</param>
/// <param name="Problem">why the question could not be asked; otherwise null</param>
public sealed record UpdateReport(List<UpdateItem> Items, List<string> ProblemDevices, string? Problem, long Milliseconds)
{
    /// <summary>
    /// Recounts Items on every read, so it always matches the current list.
    /// </summary>
    public int Drivers => Items.Count(i => i.IsDriver);

    /// <summary>A one-line summary of the report.</summary>
    public string Summary
    {
        get
        {
            // A failure reason outranks any items, so a report with both a Problem and updates
            // still reads as a failure.
            if (Problem != null) return "Windows could not be asked: " + Problem;
            if (Items.Count == 0) return "Windows says this computer is up to date.";
            // Pluralises only on exactly one; the driver clause appears only when Drivers is above
            // zero, e.g. "Windows offers 3 updates, 1 of them for devices and drivers   (850 ms)".
            return "Windows offers " + Items.Count + " update" + (Items.Count == 1 ? "" : "s")
                + (Drivers > 0 ? ", " + Drivers + " of them for devices and drivers" : "")
                + "   (" + Milliseconds + " ms)";
        }
    }
}
