using System.Windows;
using System.Windows.Controls;
using Cynoria.Core;

namespace Cynoria.UI;

/// <summary>The right-click menu of the program list.</summary>
public static class AppMenu
{
    /// <summary>The values of an uninstall entry worth reading by eye.</summary>
    static readonly string[] RawValues =
    {
        "DisplayName", "DisplayVersion", "Publisher", "InstallDate", "InstallLocation", "InstallSource",
        "UninstallString", "QuietUninstallString", "ModifyPath", "DisplayIcon", "URLInfoAbout", "HelpLink", "Comments",
    };

    public static void Attach(ListView lv, Window owner, AppSettings cfg, Func<List<InstalledApp>> apps, Action reload, Action<string> status)
    {
        var menu = new ContextMenu();
        lv.ContextMenu = menu;
        // Built when it opens, for the program selected at that moment.
        menu.Opened += (_, _) =>
        {
            // Emptied on every opening, or the items from the last opening would pile up.
            menu.Items.Clear();
            var app = lv.SelectedItem as InstalledApp;
            // A Store app has no registry entry of its own to copy or remove.
            var entry = app is { IsStore: false } ? app : null;
            // Each item gets null instead of an action when the selection gives it nothing to work
            // on, such as no selection or no web address.
            menu.Items.Add(MainWindow.Item("Open its website", string.IsNullOrWhiteSpace(app?.Url) ? null : () => Links.Open(app.Url)));
            menu.Items.Add(MainWindow.Item("Show its registry values", app == null ? null : () => ShowValues(owner, app)));
            menu.Items.Add(MainWindow.Item("Copy its registry path", entry == null ? null : () => Copy(AppActions.FullKeyPath(entry), "Copied the registry path.", status)));
            menu.Items.Add(MainWindow.Item("Remove its entry only", entry == null ? null : () =>
            {
                if (!Dlg.Ask(owner, "Remove the entry",
                    "Remove the entry for \"" + entry.Name + "\" from the list of programs?\n\n" +
                    "Its own uninstaller is not run and its files stay on disk. A .reg backup is kept first.",
                    "Remove the entry", "Cancel", danger: true)) return;
                // The key is given as hive plus path, such as HKLM\SOFTWARE\...\Uninstall\Tool,
                // since Remove only handles keys under HKLM or HKCU.
                var ok = Uninstaller.Remove(new Leftover("Registry", entry.Hive + "\\" + entry.KeyPath, "entry"), cfg, out var how);
                // Written whether or not it worked; how says which.
                History.Write("Remove entry", entry.Name + " (registration only) -> " + how);
                reload();
                status((ok ? "Removed. " : "Failed. ") + how);
            }));
            menu.Items.Add(new Separator());
            // apps is asked at the moment of copying, so the text matches the list as it is then.
            menu.Items.Add(MainWindow.Item("Copy the whole list", () =>
            {
                var all = apps();
                // One line per program with tab-separated fields, so it pastes into a spreadsheet
                // as columns.
                Copy(string.Join(Environment.NewLine, all.Select(a => string.Join("\t", a.Name, a.Version, a.Publisher, a.TypeText, a.InstallDateText, a.SizeText))),
                     "Copied " + all.Count + " programs.", status);
            }));
        };
    }

    static void ShowValues(Window owner, InstalledApp app)
    {
        // Values that cannot be read come back null and are left out rather than shown empty.
        var lines = RawValues.Select(v => (v, InstalledApps.ReadValue(app, v))).Where(p => p.Item2 != null).Select(p => p.v + " = " + p.Item2).ToList();
        var box = new TextBox
        {
            Text = lines.Count > 0 ? string.Join(Environment.NewLine, lines) : "No values could be read for this entry.",
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            MinWidth = 520,
            MaxWidth = 720,
            MaxHeight = 420,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        Dlg.InfoElement(owner, app.Name, box, "Close");
    }

    static void Copy(string text, string done, Action<string> status)
    {
        // Setting the clipboard can throw when another process holds it; the failure goes to the
        // status line instead.
        try { Clipboard.SetText(text); status(done); }
        catch (Exception e) { status("The clipboard could not be used: " + e.Message); }
    }
}
