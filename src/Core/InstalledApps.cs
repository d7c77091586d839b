using Microsoft.Win32;

namespace Cynoria.Core;

/// <summary>
/// Programmes are listed where Windows itself keeps them: the 64 bit
/// and 32 bit "Add or remove programs" lists for the whole machine,
/// and the signed-in person's own list.
/// </summary>
public static class InstalledApps
{
    /// <summary>
    /// The three lists Windows keeps a programme's details in: the
    /// machine's own, the same for 32 bit applications on 64 bit
    /// Windows, and the signed-in person's own. The description says
    /// exactly where CYNORIA looked, which is worth something both as
    /// transparency and as a handful of tests.
    /// </summary>
    static readonly (string Hive, RegistryKey Root, string Path)[] Roots =
    {
        ("HKLM", Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
        ("HKLM", Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"),
        ("HKCU", Registry.CurrentUser,  @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
    };

    /// <summary>The same three lists, as text for the log.</summary>
    public static IEnumerable<string> ReadRoots =>
        Roots.Select(r => r.Hive + "\\" + r.Path);

    /// <summary>
    /// Lists registry entries only; store apps are left out and the load report is thrown away.
    /// </summary>
    public static List<InstalledApp> All() => Read(withStore: false, out _);

    /// <summary>Everything Windows knows, with what it could not read.</summary>
    public static List<InstalledApp> Everything(out LoadReport report) => Read(true, out report);

    /// <summary>
    /// Each failure to read counts once in the report, and one bad list or entry never stops the
    /// rest from loading.
    /// </summary>
    static List<InstalledApp> Read(bool withStore, out LoadReport report)
    {
        var timer = System.Diagnostics.Stopwatch.StartNew();
        var found = new List<InstalledApp>();
        int hiddenCount = 0, unreadable = 0;

        foreach (var (hive, root, path) in Roots)
        {
            try
            {
                using var key = root.OpenSubKey(path);
                // A list missing on this machine is not counted as unreadable; 32 bit Windows has
                // no WOW6432Node list at all.
                if (key is null) continue;

                string[] names;
                try { names = key.GetSubKeyNames(); }
                catch { unreadable++; continue; }

                foreach (var name in names)
                {
                    try
                    {
                        using var sub = key.OpenSubKey(name);
                        if (sub is null) { unreadable++; continue; }

                        // Entries with no name, or a name of only spaces, are not programmes to
                        // show and are not counted anywhere.
                        if (sub.GetValue("DisplayName") is not string display ||
                            string.IsNullOrWhiteSpace(display))
                            continue;

                        // Windows can leave some entries out of the list it
                        // shows you, without uninstalling anything.
                        bool hidden =
                            sub.GetValue("SystemComponent") is int sc && sc == 1 ||
                            sub.GetValue("ParentKeyName") is string;

                        string location = sub.GetValue("InstallLocation") as string;
                        string uninstaller = sub.GetValue("UninstallString") as string;

                        // The date is taken from InstallDate first and then from the other clues
                        // passed here; the source says which one gave it.
                        var (date, source) = InstallDates.Resolve(
                            sub.GetValue("InstallDate") as string,
                            sub,
                            location,
                            uninstaller,
                            sub.GetValue("DisplayIcon") as string);

                        // The key path is kept relative to its hive, so ReadValue and
                        // StillInstalled can open the same entry again later.
                        found.Add(new InstalledApp(
                            display.Trim(),
                            sub.GetValue("Publisher") as string,
                            sub.GetValue("DisplayVersion") as string,
                            uninstaller,
                            hive,
                            path + "\\" + name,
                            sub.GetValue("EstimatedSize") is int kb ? kb : 0,
                            date,
                            (sub.GetValue("URLInfoAbout") ?? sub.GetValue("URLUpdateInfo")) as string,
                            sub.GetValue("Comments") as string)
                        { IsHidden = hidden, InstallLocation = location, DateFrom = source });

                        if (hidden) hiddenCount++;
                    }
                    catch { unreadable++; }
                }
            }
            catch { unreadable++; }
        }

        // Store apps are kept under a key Windows itself cannot read without
        // special access, so they are asked for separately and added on.
        int fromStore = 0;
        if (withStore)
        {
            try
            {
                foreach (var a in StoreApps.All())
                {
                    // Store apps have no install date of their own, so the install folder's date
                    // is the only clue.
                    string date = InstallDates.FolderDateText(a.Location);
                    // The "APPX:" prefix marks the uninstall text as a package name and not a
                    // command line.
                    found.Add(new InstalledApp(a.Name, a.Publisher, a.Version, "APPX:" + a.FullName,
                        "STORE", a.FullName, 0, date, null, null)
                    {
                        IsStore = true,
                        InstallLocation = a.Location,
                        DateFrom = date != null ? DateSource.InstallFolder : DateSource.None
                    });
                    fromStore++;
                }
            }
            catch { unreadable++; }
        }

        // A programme kept in both a 32 and a 64 bit entry is one programme,
        // so it is shown once. If the names differ at all they are different
        // programmes and both are shown.
        var list = found
            .GroupBy(a => a.Name + "|" + a.Version, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        // The grouping key joins name and version with "|", so "App 1.0" and "app 1.0" from two
        // lists become one entry, whichever was read first.
        timer.Stop();
        // Registry counts what is left after duplicates are removed, less the store apps; this
        // assumes no store app was dropped as a duplicate.
        report = new LoadReport(Registry: list.Count - fromStore, Store: fromStore, Hidden: hiddenCount,
                                Skipped: unreadable, Milliseconds: timer.ElapsedMilliseconds);
        return list;
    }

    /// <summary>
    /// Read a single value straight from a programme's own entry, for the
    /// raw view. For a store app only <c>InstallLocation</c> means anything.
    /// </summary>
    public static string? ReadValue(InstalledApp app, string valueName)
    {
        // A store app has no registry entry to read, so any other value name gives null.
        if (app.IsStore)
            return valueName == "InstallLocation" ? app.InstallLocation : null;
        try
        {
            // Hive is only ever "HKCU" or "HKLM" for a registry entry, so anything else opens the
            // machine's hive.
            using var root = app.Hive == "HKCU" ? Registry.CurrentUser : Registry.LocalMachine;
            using var key = root.OpenSubKey(app.KeyPath);
            return key?.GetValue(valueName) as string;
        }
        catch { return null; }
    }

    /// <summary>
    /// True only if the programme is still registered. Used after an
    /// uninstaller runs, which is the first chance CYNORIA has to know the
    /// person did not cancel it.
    /// </summary>
    public static bool StillInstalled(InstalledApp app)
    {
        // Store apps are checked by name; two packages with the same name would both count as
        // present.
        if (app.IsStore) return StoreApps.IsPresent(app.Name);
        try
        {
            using var root = app.Hive == "HKCU" ? Registry.CurrentUser : Registry.LocalMachine;
            using var key = root.OpenSubKey(app.KeyPath);
            // If the entry cannot be opened it counts as gone, so a permissions error reads the
            // same as an uninstall.
            return key is not null;
        }
        catch { return false; }
    }
}
