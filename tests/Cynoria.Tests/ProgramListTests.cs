/*
 * Checks how installed programs are listed and described: the load summary, the row texts, the
 * install date and the path found in a command line. Everything runs on a machine with no registry
 * and no PowerShell.
 */
using Cynoria.Core;

namespace Cynoria.Tests;

public class ProgramListTests
{
    /// <summary>
    /// Only the name, the uninstall command and the raw date vary. Every other constructor value is
    /// fixed.
    /// </summary>
    static InstalledApp App(string name, string uninstall = "x.exe", string date = "") =>
        new(name, "", "", uninstall, "HKLM", "k", 0, date, "", "");

    [Fact]
    public void Everything_ListsWithoutThrowing_AndCountsTheListsItCouldNotRead()
    {
        var list = InstalledApps.Everything(out var report);

        // No registry and no PowerShell here: the three lists are unreadable and the Store adds none.
        Assert.Empty(list);
        Assert.Equal(3, report.Skipped);
        // Only the start of the summary is compared, because the elapsed time in the brackets
        // changes from run to run.
        Assert.StartsWith("Found 0 desktop programs, 3 could not be read  (", report.Summary);
    }

    [Fact]
    public void RowTexts()
    {
        // Words in the name give Update, Library or Driver. An empty uninstall command gives
        // "Driver or component". IsStore wins even over a driver name, and IsHidden gives "Hidden
        // entry".
        Assert.Equal("Update", App("Security Update for Intel(R) driver").TypeText);
        Assert.Equal("Library", App("Microsoft Visual C++ 2015 Redistributable").TypeText);
        Assert.Equal("Driver", App("Realtek Audio Driver").TypeText);
        Assert.Equal("Driver or component", App("Something", uninstall: "").TypeText);
        Assert.Equal("Application", App("Something").TypeText);
        Assert.Equal("Store app", (App("Realtek Audio Driver") with { IsStore = true }).TypeText);
        Assert.Equal("Hidden entry", (App("Something") with { IsHidden = true }).TypeText);

        // "20240310" gains dashes. A date taken from the install folder gets a "~" in front. Seven
        // digits give an empty text.
        Assert.Equal("2024-03-10", (App("a", date: "20240310") with { DateFrom = DateSource.Declared }).InstallDateText);
        Assert.Equal("~2024-03-10", (App("a", date: "20240310") with { DateFrom = DateSource.InstallFolder }).InstallDateText);
        Assert.Equal("", App("a", date: "2024031").InstallDateText);

        // 1536 KB is 1.5 MB. Values under 1024 stay in KB, and a size of 0 gives an empty text.
        Assert.Equal("1.5 MB", (App("a") with { SizeKb = 1536 }).SizeText);
        Assert.Equal("512 KB", (App("a") with { SizeKb = 512 }).SizeText);
        Assert.Equal("", App("a").SizeText);

        // Traced: 3 desktop, 1 Store, 1 hidden and 2 unreadable, read in 850 ms.
        Assert.Equal("Found 3 desktop programs and 1 Store app, 1 of them hidden entries, 2 could not be read  (850 ms)",
            new LoadReport(3, 1, 1, 2, 850).Summary);
        // Parts that are zero are left out, and a count of one takes the singular.
        Assert.Equal("Found 1 desktop program  (5 ms)", new LoadReport(1, 0, 0, 0, 5).Summary);
    }

    [Fact]
    public void Resolve_TakesTheDeclaredDate_ThenTheFolder_ThenTheProgramFile()
    {
        // The folder and the program file are made now, so their dates are today.
        var today = DateTime.Now.ToString("yyyyMMdd");
        var folder = Temp.Dir();
        var exe = Path.Combine(Temp.Dir(), "uninstall.exe");
        File.WriteAllText(exe, "");

        // A declared date wins over the folder and is stored without dashes.
        Assert.Equal(("20200313", DateSource.Declared), InstallDates.Resolve("2020-03-13", null, folder, null, null));
        Assert.Equal((today, DateSource.InstallFolder), InstallDates.Resolve(null, null, folder, "\"" + exe + "\" /S", null));
        // When the install folder is missing, the date of the program named in the uninstall
        // command is used.
        Assert.Equal((today, DateSource.ProgramFile), InstallDates.Resolve(null, null, Path.Combine(folder, "gone"), "\"" + exe + "\" /S", null));
        // A declared date without eight digits, with nothing else to fall back on, gives null and
        // None.
        Assert.Equal((null, DateSource.None), InstallDates.Resolve("2020-3-13", null, null, null, null));
    }

    [Fact]
    public void Normalize_KeepsExactlyEightDigits()
    {
        // Spaces are trimmed and dashes dropped. A one-digit month leaves seven digits and is
        // refused.
        Assert.Equal("20200313", InstallDates.Normalize(" 20200313 "));
        Assert.Equal("20200313", InstallDates.Normalize("2020-03-13"));
        Assert.Null(InstallDates.Normalize("2020-3-13"));
        Assert.Null(InstallDates.Normalize("  "));
    }

    [Fact]
    public void PathOf_FindsTheProgramInACommandLine()
    {
        // A quoted path keeps its spaces. An unquoted path ends at the first space, and a resource
        // suffix such as ",-101" is cut off.
        Assert.Equal(@"C:\A b\u.exe", InstallDates.PathOf("\"C:\\A b\\u.exe\" /S"));
        Assert.Equal(@"C:\App\run.exe", InstallDates.PathOf(@"C:\App\run.exe /S"));
        Assert.Equal("app.dll", InstallDates.PathOf("app.dll,-101"));
        // A bare MsiExec command gives no path.
        Assert.Null(InstallDates.PathOf("MsiExec.exe /X{1234}"));
        Assert.Null(InstallDates.PathOf(" "));
    }
}
