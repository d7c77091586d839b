/*
 * Runs the main window of a Windows utility. A side list shows the tools that the settings switch
 * on, and picking one draws its page into Body, with buttons in the action bar and messages in the
 * status line. Three pages are built here: the installed-program list (uninstall, forced removal
 * and leftover cleanup), the startup entries and a file manager. ToolPages builds every other tool
 * from a ToolContext. The fields hold the state these pages share, such as the current tool, the
 * program list with its filter and sort, and the file manager's folder and back history. The
 * program list is re-read in the background after the window loads.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Cynoria.Core;
using Cynoria.UI;
using static Cynoria.UI.Ui;

namespace Cynoria;

public partial class MainWindow : Window
{
    /// <summary>
    /// Loaded once and shared with every page, the options window and the tools through Ctx; pages
    /// call Save on it themselves.
    /// </summary>
    private readonly AppSettings _cfg = AppSettings.Load();
    /// <summary>
    /// Unsaved choices from the "What loads" page, keyed by tool id in any letter case, copied into
    /// _cfg.Enabled only when Save is pressed.
    /// </summary>
    private readonly Dictionary<string, bool> _pending = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The tool whose page is shown; null on the settings page or when no tool is on. Navigation
    /// compares against it to skip redrawing the same page.
    /// </summary>
    private Feature? _current;
    /// <summary>
    /// Replaced as a whole by each re-read rather than edited, so a lambda that reads the field
    /// always sees the latest list.
    /// </summary>
    private List<InstalledApp> _apps = new();
    /// <summary>
    /// _sortKey holds a column's binding path, which FillApps switches on; _filter matches name or
    /// publisher.
    /// </summary>
    private string _filter = "", _sortKey = "Name";
    /// <summary>
    /// _loading stops Reload from starting a second background read while one is running.
    /// </summary>
    private bool _sortAsc = true, _loading;
    /// <summary>
    /// The file manager's folder. It lives on the window, so leaving the page and coming back opens
    /// the same folder.
    /// </summary>
    private string _fmPath = "";
    /// <summary>
    /// Folders left by Go, popped by the Back button; Back itself pushes nothing, so it only walks
    /// backwards.
    /// </summary>
    private readonly Stack<string> _fmBack = new();
    /// <summary>
    /// The list and counter of the last uninstall page built, kept so a finished background read
    /// can refill them.
    /// </summary>
    private ListView? _appsList;
    private TextBlock? _countBlock;
    private LoadReport? _lastReport;

    public MainWindow()
    {
        InitializeComponent();

        var v = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
        SubTitle.Text = "version " + v;
        PublisherHost.Content = Ui.PublisherBadge(false);
        TrySetLogo();

        // Filled right away so the uninstall page has rows before Reload swaps in the fuller
        // InstalledApps.Everything result.
        _apps = InstalledApps.All();
        // Falls back to C:\ only when FileManager.Roots returns nothing.
        _fmPath = FileManager.Roots().FirstOrDefault() ?? "C:\\";

        RebuildNav();
        // The first background read starts once the window has loaded, so opening the window does
        // not wait for it.
        Loaded += (_, _) => Reload();

        // An elevated process replaces the subtitle and hides the button that would restart it
        // elevated.
        if (Elevate.IsElevated)
        {
            SubTitle.Text = "version " + v + "   -   running as administrator";
            BtnElevate.Visibility = Visibility.Collapsed;
        }
    }

    private void TrySetLogo()
    {
        // A missing or broken logo resource hides the image instead of stopping the window from
        // opening.
        try { Logo.Source = new BitmapImage(new Uri("pack://application:,,,/assets/cynoria-logo.png")); }
        catch { Logo.Visibility = Visibility.Collapsed; }
    }

    // The logo shown against each tool; null when its image cannot be loaded.
    static ImageSource? TryToolIcon(Feature f)
    {
        // OnLoad reads the whole image during EndInit, so any failure happens inside this try and
        // the image holds nothing open afterwards. A bad IconUri gives a row with no icon.
        try { var b = new BitmapImage(); b.BeginInit(); b.UriSource = new Uri(f.IconUri); b.CacheOption = BitmapCacheOption.OnLoad; b.EndInit(); return b; }
        catch { return null; }
    }

    // ---------- small UI helpers ----------

    static Border Box(UIElement child) => Ui.Box(child, 10);
    static Border Info(string text, string colorKey = "FgText") => Ui.Info(text, colorKey);
    static Button Btn(string label, Action click, bool primary = false) => Ui.Btn(label, click, primary);
    static ScrollViewer Scroll(UIElement child) => Ui.Scroll(child);

    private void Header(string glyph, string title, string desc)
    {
        HeadGlyph.Text = glyph;
        HeadTitle.Text = title;
        HeadDesc.Text = desc;
    }

    /// <summary>
    /// Replaces the action bar's buttons and always clears the status text. With no items the whole
    /// bar is collapsed, which pages use to wipe a previous page's buttons.
    /// </summary>
    private void SetActions(params UIElement[] items)
    {
        ActionHost.Children.Clear();
        ActionInfo.Text = "";
        if (items.Length == 0) { ActionBar.Visibility = Visibility.Collapsed; return; }
        foreach (var i in items) ActionHost.Children.Add(i);
        ActionBar.Visibility = Visibility.Visible;
    }

    /// <summary>Everything a finished tool needs from the window that owns the navigation.</summary>
    private ToolContext Ctx() => new()
    {
        Owner = this,
        Cfg = _cfg,
        Status = t => ActionInfo.Text = t,
        Refresh = () => { if (_current != null) Show(_current); },
        Go = id => { var f = FeatureRegistry.ById(id); if (f != null) { _current = f; Show(f); } },
    };

    // ---------- navigation ----------

    private sealed class NavRow
    {
        /// <summary>
        /// Group headings use only Label; tool rows also carry their Feature.
        /// </summary>
        public string Label { get; set; } = "";
        public ImageSource? IconUri { get; set; }
        public Feature? Feature { get; set; }
    }

    /// <summary>
    /// Rebuilds the side list from FeatureRegistry.All, keeping only tools that _cfg turns on, then
    /// selects keep if it is still there, or else the first tool.
    /// </summary>
    private void RebuildNav(Feature? keep = null)
    {
        // Cleared first so the selection made below never equals _current, and
        // Nav_SelectionChanged therefore always shows the page again.
        _current = null;
        Nav.Items.Clear();
        string? group = null;
        // A heading is added each time a tool's group differs from the previous tool's, so a group
        // split by another group in registry order gets a second heading.
        foreach (var f in FeatureRegistry.All.Where(_cfg.IsOn))
        {
            if (f.Group != group)
            {
                group = f.Group;
                Nav.Items.Add(new NavRow { Label = group.ToUpperInvariant() });
            }
            Nav.Items.Add(new NavRow { Label = f.Name, IconUri = TryToolIcon(f), Feature = f });
        }

        // keep counts only if it is still registered and switched on. Otherwise the first row with
        // a Feature is chosen, which skips the heading rows.
        var want = keep != null && FeatureRegistry.All.Contains(keep) && _cfg.IsOn(keep)
            ? keep
            : Nav.Items.OfType<NavRow>().FirstOrDefault(r => r.Feature != null)?.Feature;
        // With no tool switched on at all, nothing is selected and the page area is emptied.
        if (want != null)
        {
            var row = Nav.Items.OfType<NavRow>().FirstOrDefault(r => r.Feature == want);
            if (row != null) { Nav.SelectedItem = row; return; }   // raises SelectionChanged -> Show
        }
        else Body.Content = null;
    }

    private void Nav_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A null selection, as set by PageSettings, lands here and does nothing.
        if (Nav.SelectedItem is not NavRow row) return;
        if (row.Feature == null) { e.Handled = true; return; }      // a group heading is not clickable
        // Reselecting the tool already shown does not rebuild its page or lose its state.
        if (row.Feature == _current) return;
        _current = row.Feature;
        Show(row.Feature);
    }

    private void Show(Feature f)
    {
        // The header is set before the page is built, so a page such as ShowResult can still
        // overwrite it.
        Header(f.Glyph, f.Name, f.Desc);

        switch (f.Id)
        {
            // Both ids lead to the same installed-program page, where forced removal is one of the
            // buttons.
            case "uninstall":  PageUninstall(); break;
            case "forced":     PageUninstall(); break;
            case "autorun":    PageStartup(); break;
            case "filemanager": PageFiles(); break;
            default:
                // Everything else is a real, non-destructive tool in Cynoria.UI - take it.
                var tool = ToolPages.Build(f.Id, Ctx());
                // The tool gets a ToolContext from Ctx. Its Refresh re-shows _current, and its Go
                // switches to another tool by id without moving the side list's selection. A null
                // from ToolPages means no page exists for that id.
                if (tool != null) { SetActions(); Body.Content = tool; break; }
                PageNotBuilt(f);
                break;
        }
    }

    private void PageNotBuilt(Feature f)
    {
        // Clears the buttons left by the previous page, since this page has none.
        SetActions();
        Body.Content = Scroll(new StackPanel
        {
            Children =
            {
                Info("This tool is not finished yet, so there is nothing here to press.", "Warn"),
                Ui.Muted("It is listed because the program can be extended with it, and nothing is pretended about it."),
            },
        });
    }

    // ---------- the installed-program list ----------

    private void Reload()
    {
        // Runs InstalledApps.Everything on a worker thread and continues on the UI thread, because
        // only that thread may touch the list and the status line.
        if (_loading) { ActionInfo.Text = "Still reading the list - one moment."; return; }
        _loading = true;
        ActionInfo.Text = "Reading the installed programs...";

        // Captured here on the UI thread. The continuation is scheduled on it, which makes the
        // control updates below legal.
        var ui = TaskScheduler.FromCurrentSynchronizationContext();
        Task.Run(() => new AppLoad(InstalledApps.Everything(out var report), report))
            .ContinueWith(t =>
            {
                // Cleared before the fault check, so a failed read still allows another Refresh.
                _loading = false;
                if (t.IsFaulted)
                {
                    // GetBaseException unwraps the AggregateException a faulted task carries, so
                    // the message shown is the one thrown by the read.
                    ActionInfo.Text = "The list could not be read: " +
                                      (t.Exception?.GetBaseException().Message ?? "unknown reason");
                    return;
                }
                _apps = t.Result.Apps;
                _lastReport = t.Result.Report;
                // Refills the last uninstall page built, if any; other pages just pick up the new
                // _apps when the uninstall page is next built.
                if (_appsList != null && _countBlock != null) FillApps(_appsList, _countBlock);
                ActionInfo.Text = _lastReport.Summary;
            }, ui);
    }

    /// <summary>
    /// Carries the list and its report together out of the worker thread as one Task result.
    /// </summary>
    private sealed record AppLoad(List<InstalledApp> Apps, LoadReport Report);

    /// <summary>
    /// Builds a two-row grid: a search bar on top and the program list filling the rest. It also
    /// wires sorting, filtering, selection details, the context menu and the four action buttons.
    /// </summary>
    private void PageUninstall()
    {
        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var bar = new DockPanel { LastChildFill = false, Margin = new Thickness(0, 0, 0, 10) };
        var box = new TextBox { Width = 340, ToolTip = "Search by name or company" };
        var count = new TextBlock { Foreground = Theme.Brush("FgMuted"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
        DockPanel.SetDock(box, Dock.Left);
        DockPanel.SetDock(count, Dock.Left);
        bar.Children.Add(box);
        bar.Children.Add(count);
        Grid.SetRow(bar, 0);
        grid.Children.Add(bar);

        var lv = new ListView { Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
        lv.View = BuildColumns();
        // A GridViewColumnHeader is a button, so its Click bubbles up to the list. The column's
        // binding path then serves as the sort key.
        lv.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((_, e) =>
        {
            if (e.OriginalSource is not GridViewColumnHeader h || h.Column?.DisplayMemberBinding is not Binding b) return;
            var key = b.Path?.Path;
            if (string.IsNullOrEmpty(key)) return;
            // Clicking the sorted column again flips the direction. A new column starts ascending,
            // except the date column, so the first click on Installed shows the newest first.
            if (_sortKey == key) _sortAsc = !_sortAsc;
            else { _sortKey = key; _sortAsc = key != "InstallDateText"; }  // the date column starts newest-first
            FillApps(lv, count);
        }));

        // Apply reads the search box into _filter and refills. Running it once below resets any
        // filter left over from a previous visit, because the new box starts empty.
        void Apply() { _filter = box.Text ?? ""; FillApps(lv, count); }
        box.TextChanged += (_, _) => Apply();
        Apply();

        Grid.SetRow(lv, 1);
        grid.Children.Add(lv);

        Body.Content = grid;
        // Remembered so that Reload can refresh this list and its counter when a background read
        // finishes.
        _appsList = lv;
        _countBlock = count;
        // The counter's tooltip lists the places InstalledApps reads from.
        count.ToolTip = "Where we look: " + string.Join(", ", InstalledApps.ReadRoots);

        // A right-click selects the row under the pointer before the menu opens.
        lv.PreviewMouseRightButtonDown += (_, e) =>
        {
            if (e.OriginalSource is not DependencyObject d) return;
            // ContainerFromElement walks up from the clicked element to its row. A click on empty
            // space finds no row and leaves the selection alone.
            if (ItemsControl.ContainerFromElement(lv, d) is ListViewItem cell) cell.IsSelected = true;
        };
        lv.SelectionChanged += (_, _) =>
        {
            var sel = Selected(lv);
            if (sel == null) return;
            // Store apps show their KeyPath as it is; other apps show the full key path built by
            // AppActions.
            var dateLine = string.IsNullOrWhiteSpace(sel.InstallDateText)
                ? "Date: none available"
                : "Date: " + sel.InstallDateText + " (" + InstallDates.Explain(sel.DateFrom) + ")";
            ActionInfo.Text = sel.ExplainText + "   |   " + dateLine + "   |   " +
                              (sel.IsStore ? sel.KeyPath : AppActions.FullKeyPath(sel));
        };
        // Given a function rather than the list itself, because _apps is replaced on each re-read
        // and the menu must read the current one.
        AppMenu.Attach(lv, this, _cfg, () => _apps, Reload, m => ActionInfo.Text = m);

        // OpenLocationOfSelection and ForceRemove return actions that read the selection when
        // clicked, not when the page is built.
        SetActions(
            Btn("Refresh list", Reload),
            Btn("Open file location", OpenLocationOfSelection(lv)),
            Btn("Force removal", ForceRemove(lv)),
            Btn("Uninstall", () => UninstallSelected(lv), primary: true));
    }

    private GridView BuildColumns()
    {
        var gv = new GridView();
        // Each column binds a property of InstalledApp. The path doubles as the sort key in
        // FillApps, so the two must use the same names.
        void Col(string header, string path, double width) =>
            gv.Columns.Add(new GridViewColumn
            {
                Header = header,
                DisplayMemberBinding = new Binding(path),
                Width = width,
            });

        Col("Name", "Name", 300);
        Col("Size", "SizeText", 80);
        Col("Version", "Version", 95);
        Col("Type", "TypeText", 90);
        Col("Installed", "InstallDateText", 100);
        Col("Company", "Publisher", 150);
        Col("Website", "Url", 160);
        Col("Comment", "Comment", 160);
        return gv;
    }

    /// <summary>
    /// Filters _apps by _filter, sorts by _sortKey and _sortAsc, and shows the result. The counter
    /// shows filtered against total, for example "12 of 240".
    /// </summary>
    private void FillApps(ListView lv, TextBlock count)
    {
        // An empty filter keeps everything. Otherwise a case-insensitive match in the name or the
        // publisher keeps a program, and a missing publisher counts as empty text.
        var shown = _apps.Where(a => _filter.Length == 0 ||
                                     a.Name.Contains(_filter, StringComparison.OrdinalIgnoreCase) ||
                                     (a.Publisher ?? "").Contains(_filter, StringComparison.OrdinalIgnoreCase))
                         .ToList();

        // Text columns compare in the current culture ignoring case, with missing values as empty
        // text. Size sorts on the number SizeKb rather than the shown text, and the date column
        // goes to ByInstallDate.
        IEnumerable<InstalledApp> ordered = _sortKey switch
        {
            "Name"            => _sortAsc ? shown.OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase)
                                          : shown.OrderByDescending(a => a.Name, StringComparer.CurrentCultureIgnoreCase),
            "SizeText"        => _sortAsc ? shown.OrderBy(a => a.SizeKb) : shown.OrderByDescending(a => a.SizeKb),
            "Version"         => _sortAsc ? shown.OrderBy(a => a.Version ?? "", StringComparer.CurrentCultureIgnoreCase)
                                          : shown.OrderByDescending(a => a.Version ?? "", StringComparer.CurrentCultureIgnoreCase),
            "TypeText"        => _sortAsc ? shown.OrderBy(a => a.TypeText) : shown.OrderByDescending(a => a.TypeText),
            "InstallDateText" => ByInstallDate(shown, _sortAsc),
            "Publisher"       => _sortAsc ? shown.OrderBy(a => a.Publisher ?? "", StringComparer.CurrentCultureIgnoreCase)
                                          : shown.OrderByDescending(a => a.Publisher ?? "", StringComparer.CurrentCultureIgnoreCase),
            "Url"             => _sortAsc ? shown.OrderBy(a => a.Url ?? "", StringComparer.CurrentCultureIgnoreCase)
                                          : shown.OrderByDescending(a => a.Url ?? "", StringComparer.CurrentCultureIgnoreCase),
            "Comment"         => _sortAsc ? shown.OrderBy(a => a.Comment ?? "", StringComparer.CurrentCultureIgnoreCase)
                                          : shown.OrderByDescending(a => a.Comment ?? "", StringComparer.CurrentCultureIgnoreCase),
            _                 => _sortAsc ? shown.OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase).ToList()
                                          : shown.OrderByDescending(a => a.Name, StringComparer.CurrentCultureIgnoreCase).ToList(),
        };

        // A materialised list is given to the view, so the LINQ sort runs once here rather than
        // each time the view enumerates.
        lv.ItemsSource = ordered.ToList();
        count.Text = shown.Count + " of " + _apps.Count;
    }

    /// <summary>
    /// Newest first by default. Programs with no recorded date sort to the end either way,
    /// so they never drown out the dates we actually have.
    /// </summary>
    private static IEnumerable<InstalledApp> ByInstallDate(List<InstalledApp> items, bool ascending)
    {
        // Dated programs are ordered by their raw date text, compared character by character.
        // Undated ones are sorted by name and always follow them, whichever direction is asked
        // for.
        IEnumerable<InstalledApp> dated = items.Where(a => !string.IsNullOrWhiteSpace(a.InstallDateRaw));
        var undated = items.Where(a => string.IsNullOrWhiteSpace(a.InstallDateRaw))
                           .OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase);
        var sorted = ascending
            ? dated.OrderBy(a => a.InstallDateRaw, StringComparer.Ordinal)
            : dated.OrderByDescending(a => a.InstallDateRaw, StringComparer.Ordinal);
        return sorted.Concat(undated);
    }

    private static InstalledApp? Selected(ListView lv) => lv.SelectedItem as InstalledApp;

    /// <summary>
    /// Finds the program's declared InstallLocation and opens it in the file manager page. If that
    /// page is switched off, the path is only reported.
    /// </summary>
    private Action OpenLocationOfSelection(ListView lv) => () =>
    {
        var app = Selected(lv);
        if (app == null) { ActionInfo.Text = "Pick a program first."; return; }
        // A blank value or a folder that is no longer on disk gives the same message.
        var loc = InstalledApps.ReadValue(app, "InstallLocation");
        if (string.IsNullOrWhiteSpace(loc) || !Directory.Exists(loc))
        { ActionInfo.Text = "This program did not declare an install folder."; return; }
        // Set before Show, so PageFiles opens on this folder. The folder left behind is not pushed
        // onto _fmBack.
        _fmPath = loc;
        var fm = FeatureRegistry.ById("filemanager");
        if (fm != null && _cfg.IsOn(fm)) { _current = fm; Show(fm); }
        else ActionInfo.Text = "Install folder: " + loc;
    };

    // Take the registration out without running the program's own uninstaller.
    private Action ForceRemove(ListView lv) => () =>
    {
        // The registry entry is passed to Uninstaller.Remove as a Leftover of kind "Registry"
        // whose path is hive\key. It is removed through the same path as a leftover key, backup
        // included.
        var app = Selected(lv);
        if (app == null) { ActionInfo.Text = "Pick a program first."; return; }
        if (!Dlg.Ask(this, "Force removal",
            "Remove the entry for \"" + app.Name + "\" without running its own uninstaller?\n\n" +
            "This deletes the registration only. A .reg backup is kept first.\n" +
            "The program files stay on disk - clean them with the Uninstaller scan afterwards.",
            "Remove the entry", "Cancel", danger: true)) return;

        var ok = Uninstaller.Remove(new Leftover("Registry", app.Hive + "\\" + app.KeyPath, "entry"), _cfg, out var how);
        // Logged whether or not the removal worked, with the text that explains the outcome.
        History.Write("Force removal", app.Name + " (registration only) -> " + how);
        // Re-read and redrawn so the removed entry leaves the list at once.
        _apps = InstalledApps.All();
        ActionInfo.Text = (ok ? "Removed. " : "Failed. ") + how;
        if (_current != null) Show(_current);
    };

    /// <summary>
    /// Runs the uninstaller for the selected program, then checks whether it is still registered,
    /// optionally scans for leftovers and re-reads the list, in that order, before showing the
    /// result page.
    /// </summary>
    private void UninstallSelected(ListView lv)
    {
        var app = Selected(lv);
        if (app == null) { ActionInfo.Text = "Pick a program first."; return; }

        // The question is asked only when ConfirmBeforeRemove is on; otherwise the removal starts
        // without asking.
        if (_cfg.ConfirmBeforeRemove &&
            !Dlg.Ask(this, "Uninstall",
                "Uninstall \"" + app.Name + "\"?\n\n" +
                (app.IsStore ? "It came from the Microsoft Store, so it is removed for the Windows account you are using.\n"
                             : "Its own uninstaller will open.\n") +
                (_cfg.CleanLeftovers ? "Afterwards I will look for everything it left behind."
                                     : "Leftover scanning is switched off in Options."),
                "Uninstall", "Cancel", danger: true)) return;

        var pre = "";
        if (_cfg.CreateRestorePoint)
        {
            // An attempt to make a restore point, when that option is on. Its outcome is put at
            // the top of the result message either way.
            var (ok, msg) = AppActions.CreateRestorePoint("Before removing " + app.Name);
            pre = (ok ? "Restore point: " : "No restore point: ") + msg + "\n\n";
        }

        History.Write("Uninstall", app.Name + " -> started");
        // Returns whether the uninstaller ran, plus the text to show.
        var (ran, text) = Uninstaller.Run(app, 900000);
        // Checked separately from the uninstaller's own result, so a run that returns without
        // removing the program is still reported as registered.
        var stillThere = InstalledApps.StillInstalled(app);
        // With leftover cleaning off, an empty list stands in, and ShowResult explains that
        // nothing was searched for.
        var left = _cfg.CleanLeftovers ? Uninstaller.Scan(app, _cfg) : new List<Leftover>();
        _apps = InstalledApps.All();   // re-read so the entry is really gone from the next scan

        ShowResult(app, pre + text, ran, stillThere, left);
    }

    /// <summary>
    /// Shows the uninstall outcome and the registration check. An empty leftover list ends on a
    /// one-line summary; any leftovers go to RenderLeftovers.
    /// </summary>
    private void ShowResult(InstalledApp app, string msg, bool ok, bool still, List<Leftover> left)
    {
        Header("🗑", "Uninstall - " + app.Name, "Result and everything it left behind.");
        SetActions();

        var panel = new StackPanel();
        panel.Children.Add(Info(msg, ok ? "Good" : "Warn"));
        panel.Children.Add(Info(
            still ? "The program is still registered on this computer."
                  : "The program is no longer registered on this computer.",
            still ? "Warn" : "Good"));

        if (left.Count == 0)
        {
            // Three cases for an empty list: a Store package, a clean removal, or scanning
            // switched off; only the last one is coloured as a warning.
            var none = app.IsStore
                ? "A Store package keeps its files where Windows manages them, so there is nothing here to attribute to it."
                : _cfg.CleanLeftovers ? "Clean removal - nothing was left behind."
                                      : "Leftover scanning is switched off in Options, so nothing was searched for.";
            panel.Children.Add(Info(none, app.IsStore || _cfg.CleanLeftovers ? "Good" : "Warn"));
            Body.Content = Scroll(panel);
            SetActions(Btn("Back to the list", () => { if (_current != null) Show(_current); }));
            return;
        }

        RenderLeftovers(app, left);
    }

    /// <summary>
    /// Draws the leftover checklist with Delete and backup buttons. It is called again after each
    /// deletion with the remaining items and a summary; resultKind must be given whenever
    /// resultText is.
    /// </summary>
    private void RenderLeftovers(InstalledApp app, List<Leftover> left, string? resultText = null, string? resultKind = null)
    {
        Header("🗑", "Uninstall - " + app.Name, "Result and everything it left behind.");

        var panel = new StackPanel();
        if (resultText != null) panel.Children.Add(Info(resultText, resultKind!));

        if (left.Count == 0)
        {
            panel.Children.Add(Info("Nothing is left behind any more.", "Good"));
            Body.Content = Scroll(panel);
            SetActions(Btn("Back to the list", () => { if (_current != null) Show(_current); }));
            return;
        }

        panel.Children.Add(new TextBlock
        {
            Text = "Still on this computer (" + left.Count + ")",
            Foreground = Theme.Brush("FgHead"),
            FontSize = 16, FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 10, 0, 8),
        });

        // Pairs each checkbox with its leftover so DeleteSelected can read the ticks back. Every
        // item starts ticked.
        var checks = new List<(CheckBox cb, Leftover l)>();
        foreach (var l in left)
        {
            var cb = new CheckBox { IsChecked = true, Content = l.Kind + "   -   " + l.Path };
            checks.Add((cb, l));
            panel.Children.Add(cb);
        }

        Body.Content = Scroll(panel);
        // The buttons act on this list and its checkboxes, so a new call here, with a new list,
        // replaces them.
        SetActions(
            Btn("Open backup folder", () => OpenFolder(Uninstaller.BackupDir)),
            Btn("Delete selected", () => DeleteSelected(app, checks, left), primary: true));
    }

    /// <summary>
    /// Deletes the ticked leftovers after one confirmation, then redraws the page with what is left
    /// and a summary of what could not be removed.
    /// </summary>
    private void DeleteSelected(InstalledApp app, List<(CheckBox cb, Leftover l)> checks, List<Leftover> all)
    {
        var picked = checks.Where(c => c.cb.IsChecked == true).Select(c => c.l).ToList();
        if (picked.Count == 0) { ActionInfo.Text = "Nothing selected."; return; }

        // The preview names at most 12 paths. For example, 15 ticked items show 12 lines and then
        // "... and 3 more".
        var preview = "Permanently delete " + picked.Count + " item(s)?\n\n" +
                      string.Join("\n", picked.Take(12).Select(c => "- " + c.Path)) +
                      (picked.Count > 12 ? "\n... and " + (picked.Count - 12) + " more" : "") +
                      "\n\nRegistry keys are backed up (.reg) first. " +
                      (_cfg.JunkToRecycleBin ? "Folders go to the Recycle Bin." : "Folders are deleted for good.");
        if (!Dlg.Ask(this, "Delete leftovers", preview, "Delete", "Cancel", danger: true)) return;

        var removed = new List<Leftover>();
        var refused = new List<string>();   // with the reason, so the next step is obvious
        foreach (var l in picked)
        {
            // Each item is tried on its own, so one failure does not stop the rest; a refusal
            // keeps Remove's reason under its path.
            if (Uninstaller.Remove(l, _cfg, out var line)) removed.Add(l);
            else refused.Add(l.Path + "\n      " + line);
        }

        // Remaining items are matched by kind and by path in any letter case. Both ticked items
        // that failed and items left unticked stay on the page.
        var left = all.Where(x => !removed.Any(r => r.Kind == x.Kind && string.Equals(r.Path, x.Path, StringComparison.OrdinalIgnoreCase))).ToList();

        var summary = "Removed " + removed.Count + " of " + picked.Count + ".";
        if (refused.Count > 0)
        {
            summary += "\n\nThe rest could NOT be removed:\n\n   - " + string.Join("\n\n   - ", refused);
            // The administrator hint is added only when this process is not already elevated.
            if (!Elevate.IsElevated)
                summary += "\n\nThese need administrator rights. Press \"Run as administrator\" at the bottom left, " +
                           "accept the Windows prompt, and then do it again.";
            // Line breaks are flattened so the refusals make one history line.
            History.Write("Delete leftovers refused", string.Join(" | ", refused).Replace("\n", " "));
        }

        ActionInfo.Text = $"Removed {removed.Count} of {picked.Count}." +
                          (refused.Count > 0 ? $" {refused.Count} could not be removed - the reason is on the page." : "");
        RenderLeftovers(app, left, summary, refused.Count == 0 ? "Good" : "Warn");
    }

    // ---------- startup ----------

    private void PageStartup()
    {
        // Lists the startup entries, each with a Disable button or a "system" label. Fill redraws
        // the whole panel from items, and the closures reassign items before calling it again.
        var panel = new StackPanel();
        var items = StartupItems.All();

        void Fill()
        {
            panel.Children.Clear();
            panel.Children.Add(new TextBlock
            {
                Text = items.Count + " entries start together with Windows",
                Foreground = Theme.Brush("FgHead"), FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 10),
            });
            foreach (var it in items)
            {
                var g = new Grid();
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var text = new StackPanel();
                text.Children.Add(new TextBlock { Text = it.Name, Foreground = Theme.Brush("FgHead"), FontWeight = FontWeights.SemiBold });
                text.Children.Add(new TextBlock
                {
                    Text = it.Hive + "   -   " + it.Command,
                    Foreground = Theme.Brush("FgMuted"), FontSize = 11,
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0),
                });
                Grid.SetColumn(text, 0);
                g.Children.Add(text);

                // Only entries StartupItems.CanTouch accepts get a button.
                if (StartupItems.CanTouch(it))
                {
                    var btn = Btn("Disable", () =>
                    {
                        // The list is re-read and redrawn only when disabling worked; the message
                        // is shown either way.
                        if (StartupItems.Disable(it, out var m)) { items = StartupItems.All(); Fill(); }
                        ActionInfo.Text = m;
                    });
                    Grid.SetColumn(btn, 1);
                    g.Children.Add(btn);
                }
                else
                {
                    var lbl = new TextBlock
                    {
                        Text = "system", Foreground = Theme.Brush("FgMuted"),
                        VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0),
                    };
                    Grid.SetColumn(lbl, 1);
                    g.Children.Add(lbl);
                }

                panel.Children.Add(Box(g));
            }
            // The empty message is added after the heading, so it reads "0 entries..." followed by
            // the note.
            if (items.Count == 0) panel.Children.Add(Info("Nothing starts with Windows. Clean.", "Good"));
        }

        Fill();
        Body.Content = Scroll(panel);
        // Refresh re-reads the entries rather than redrawing the old list.
        SetActions(Btn("Refresh", () => { items = StartupItems.All(); Fill(); }));
    }

    // ---------- file manager ----------

    private void PageFiles()
    {
        // Builds the file manager: a drive picker, path box, Up, Hidden files and Go on top, and
        // the folder's contents below. The local functions Fill and Go, which every handler here
        // calls, redraw and move to a folder.
        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        // Some PCs have no C: at all, so the drive comes from a list, not from a letter.
        List<DriveItem> driveList = FileManager.Drives();

        var list = new ListView { Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
        var path = new TextBox { Margin = new Thickness(0, 0, 8, 0) };

        // LastChildFill makes the path box, added last, take the space between the left-docked
        // drive picker and the right-docked buttons.
        var nav = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 0, 0, 10) };
        var drives = new ComboBox { Width = 250, Margin = new Thickness(0, 0, 8, 0) };
        foreach (var d in driveList) drives.Items.Add(d.Text);
        // The drive whose root equals _fmPath is selected; any other folder falls back to the
        // first drive in the list.
        int driveAt = driveList.FindIndex(d => string.Equals(d.Root, _fmPath, StringComparison.OrdinalIgnoreCase));
        // Set before the SelectionChanged handler is attached, so choosing the start drive does
        // not navigate away from _fmPath.
        drives.SelectedIndex = driveAt >= 0 ? driveAt : 0;
        // Also fires when Fill moves the selection to match a drive root; that root is already
        // _fmPath, so it is not navigated to a second time.
        drives.SelectionChanged += (_, _) => { if (drives.SelectedIndex >= 0 && drives.SelectedIndex < driveList.Count && !string.Equals(driveList[drives.SelectedIndex].Root, _fmPath, StringComparison.OrdinalIgnoreCase)) Go(driveList[drives.SelectedIndex].Root); };

        DockPanel.SetDock(drives, Dock.Left);
        nav.Children.Add(drives);
        // Made with an empty action, and the real handler is added below, where it reads the path
        // box. Right-docked items stack from the right in the order added, so Go sits rightmost.
        var goBtn = Btn("Go", () => { }); DockPanel.SetDock(goBtn, Dock.Right); nav.Children.Add(goBtn);
        var hidden = new CheckBox { Content = "Hidden files", IsChecked = _cfg.ShowHidden, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 12, 0) };
        // The choice is saved into the shared settings at once and the folder is listed again.
        hidden.Checked += (_, _) => { _cfg.ShowHidden = true; _cfg.Save(); Fill(); };
        hidden.Unchecked += (_, _) => { _cfg.ShowHidden = false; _cfg.Save(); Fill(); };
        DockPanel.SetDock(hidden, Dock.Right); nav.Children.Add(hidden);
        // Goes to FileManager.Parent of the current folder; Go ignores a blank result.
        var upBtn = Btn("Up", () => Go(FileManager.Parent(_fmPath))); DockPanel.SetDock(upBtn, Dock.Right); nav.Children.Add(upBtn);
        nav.Children.Add(path);
        // A typed path is visited only if it exists as a folder; anything else leaves the current
        // folder in place.
        goBtn.Click += (_, _) => { if (Directory.Exists(path.Text)) Go(path.Text); else ActionInfo.Text = "That folder does not exist."; };

        Grid.SetRow(nav, 0);
        grid.Children.Add(nav);

        list.View = BuildFileColumns();
        Grid.SetRow(list, 1);
        grid.Children.Add(list);

        // Created once, filled when it opens - a menu built up front cannot see the clipboard
        // or the current selection that decide what is offered.
        var menu = new ContextMenu();
        list.ContextMenu = menu;
        // The menu's items are rebuilt on every open from the current selection and clipboard.
        menu.Opened += (_, _) => BuildFileMenu(menu, list, Fill, Go);

        // A double click enters a folder or opens a file with its associated program.
        list.MouseDoubleClick += (_, _) =>
        {
            if (list.SelectedItem is not FsEntry en) return;
            if (en.IsDir) Go(en.FullPath);
            else OpenWith(en.FullPath);
        };

        void Fill()
        {
            // The path box always shows _fmPath, so it also follows Up, Back and drive changes.
            path.Text = _fmPath;
            // A folder that cannot be listed says why, rather than showing as empty.
            try { list.ItemsSource = FileManager.List(_fmPath, _cfg.ShowHidden); ActionInfo.Text = _fmPath; }
            catch (Exception e) { list.ItemsSource = null; ActionInfo.Text = e.Message; }
            // The drive list is read again here, and its position is matched against the picker,
            // which was filled from driveList.
            int at = FileManager.Drives().FindIndex(d => string.Equals(d.Root, _fmPath, StringComparison.OrdinalIgnoreCase));
            // Changed only when the index differs, because setting it raises SelectionChanged; that
            // root is already _fmPath, so it is not navigated to again.
            if (at >= 0 && drives.SelectedIndex != at) drives.SelectedIndex = at;
        }

        // Moves to dir and records the previous folder for Back. A blank dir does nothing and adds
        // no history.
        void Go(string dir)
        {
            if (string.IsNullOrWhiteSpace(dir)) return;
            _fmBack.Push(_fmPath);
            _fmPath = dir;
            Fill();
        }

        Body.Content = grid;
        // Back pops the history without pushing, so repeated presses walk further back until the
        // stack is empty.
        SetActions(
            Btn("Back", () => { if (_fmBack.Count > 0) { _fmPath = _fmBack.Pop(); Fill(); } }),
            Btn("Refresh", Fill),
            Btn("New folder", () =>
            {
                var n = Dlg.Prompt(this, "New folder", "New folder", "Create");
                if (string.IsNullOrWhiteSpace(n)) return;
                // The name is combined with the current folder, and any error, such as an invalid
                // name, goes to the status line.
                try { Directory.CreateDirectory(Path.Combine(_fmPath, n)); Fill(); }
                catch (Exception ex) { ActionInfo.Text = ex.Message; }
            }),
            Btn("Folder size", () =>
            {
                if (list.SelectedItem is not FsEntry en) { ActionInfo.Text = "Pick a folder first."; return; }
                // For a file, its containing folder is measured instead.
                var dir = en.IsDir ? en.FullPath : (Path.GetDirectoryName(en.FullPath) ?? _fmPath);
                var (b, files, dirs) = FileManager.FolderSize(dir);
                // Sizes come back in bytes and FsEntry.Human formats them.
                ActionInfo.Text = $"{FsEntry.Human(b)}   ({files} files, {dirs} folders)";
            }));

        Fill();
    }

    private GridView BuildFileColumns()
    {
        var gv = new GridView();
        gv.Columns.Add(new GridViewColumn { Header = "Name", DisplayMemberBinding = new Binding("Display"), Width = 420 });
        gv.Columns.Add(new GridViewColumn { Header = "Size", DisplayMemberBinding = new Binding("SizeText"), Width = 100 });
        gv.Columns.Add(new GridViewColumn { Header = "Modified", DisplayMemberBinding = new Binding("ModifiedText"), Width = 140 });
        gv.Columns.Add(new GridViewColumn { Header = "Kind", DisplayMemberBinding = new Binding("Kind"), Width = 120 });
        return gv;
    }

    private static FsEntry? Picked(ListView lv) => lv.SelectedItem as FsEntry;

    /// <summary>
    /// A menu entry is disabled when either enabled is false or there is no action, so callers pass
    /// null to gray an entry out.
    /// </summary>
    internal static MenuItem Item(string header, Action? action, bool enabled = true)
    {
        var item = new MenuItem { Header = header, IsEnabled = enabled && action != null };
        if (action != null) item.Click += (_, _) => action();
        return item;
    }

    /// <summary>
    /// Rebuilt each time the menu opens, so entries that need a selection, or something
    /// copied, are grayed out while there is none.
    /// </summary>
    private void BuildFileMenu(ContextMenu menu, ListView list, Action fill, Action<string> nav)
    {
        // The selected entry is read once here, so the actions below act on what was selected when
        // the menu opened.
        menu.Items.Clear();
        var en = Picked(list);
        bool hasClip = FileManager.Clipboard.Count > 0;

        menu.Items.Add(Item("Open", en == null ? null : () =>
        {
            if (en.IsDir) nav(en.FullPath);
            else OpenWith(en.FullPath);
        }, en != null));
        menu.Items.Add(Item("Open in Windows Explorer", en == null ? null : () =>
        {
            // A folder opens as itself; a file opens its folder with the file selected through
            // Explorer's /select switch. Failures to start Explorer are ignored.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                  { FileName = "explorer.exe", Arguments = en.IsDir ? "\"" + en.FullPath + "\"" : "/select,\"" + en.FullPath + "\"", UseShellExecute = true }); }
            catch { }
        }, en != null));
        menu.Items.Add(new Separator());

        menu.Items.Add(Item("Copy", en == null ? null : () =>
        {
            // The clipboard holds one path at a time. Copy and Cut differ only in the
            // ClipboardIsCut flag, which Paste reads.
            FileManager.Clipboard.Clear(); FileManager.Clipboard.Add(en.FullPath); FileManager.ClipboardIsCut = false;
            ActionInfo.Text = "Copied: " + en.Display;
        }, en != null));
        menu.Items.Add(Item("Cut", en == null ? null : () =>
        {
            FileManager.Clipboard.Clear(); FileManager.Clipboard.Add(en.FullPath); FileManager.ClipboardIsCut = true;
            ActionInfo.Text = "Cut: " + en.Display;
        }, en != null));
        // Pastes every clipboard path into the current folder under a name from UniqueTarget. A
        // cut folder on the same drive is moved; a cut folder on another drive is copied and then
        // deleted; files are moved or copied with no overwrite.
        Action paste = () =>
        {
            // Counts only the items that succeeded; a failure's message is kept after the final
            // count.
            int done = 0;
            string failed = "";
            // A snapshot of the clipboard is walked, so changes to it during the loop cannot break
            // the enumeration.
            foreach (var src in FileManager.Clipboard.ToList())
            {
                try
                {
                    string target = FileManager.UniqueTarget(_fmPath, Path.GetFileName(src));
                    if (Directory.Exists(src))
                    {
                        // Directory.Move cannot cross volumes, so another drive gets a copy and the
                        // source is deleted once the copy is whole.
                        if (FileManager.ClipboardIsCut && string.Equals(Path.GetPathRoot(src), Path.GetPathRoot(target), StringComparison.OrdinalIgnoreCase)) Directory.Move(src, target);
                        else { CopyFolder(src, target); if (FileManager.ClipboardIsCut) Directory.Delete(src, true); }
                    }
                    else if (FileManager.ClipboardIsCut) File.Move(src, target);
                    else File.Copy(src, target, false);
                    // Reached only when the move or copy did not throw; when several fail, only
                    // the last failure's message is kept.
                    done++;
                }
                catch (Exception e) { failed = " " + e.Message; }
            }
            // After a cut the clipboard is emptied, since its sources have moved. After a copy it
            // is kept, so the same items can be pasted again elsewhere.
            if (FileManager.ClipboardIsCut) FileManager.Clipboard.Clear();
            // Filled first, since Fill shows the folder's path in the same status line.
            fill();
            // Written after fill, which would otherwise replace it with the folder path.
            ActionInfo.Text = $"Pasted {done} item(s)." + failed;
        };
        // The label says "move here" when the clipboard holds a cut, and the entry is grayed out
        // while the clipboard is empty.
        menu.Items.Add(Item(FileManager.ClipboardIsCut ? "Paste (move here)" : "Paste", paste, hasClip));
        menu.Items.Add(new Separator());

        menu.Items.Add(Item("Rename", en == null ? null : () =>
        {
            var name = Dlg.Prompt(this, "Rename", en.Display, "Rename");
            // A blank answer or the unchanged name cancels without touching the disk.
            if (string.IsNullOrWhiteSpace(name) || name == en.Display) return;
            try
            {
                // The new name stays in the same parent folder, so Rename never moves an item
                // elsewhere.
                string to = Path.Combine(Path.GetDirectoryName(en.FullPath) ?? _fmPath, name);
                if (en.IsDir) Directory.Move(en.FullPath, to); else File.Move(en.FullPath, to);
                fill();
            }
            catch (Exception e) { ActionInfo.Text = e.Message; }
        }, en != null));
        menu.Items.Add(Item("Delete", en == null ? null : () =>
        {
            if (!Dlg.Ask(this, "Delete", $"Delete \"{en.Display}\"?\n\n" +
                (_cfg.JunkToRecycleBin ? "It goes to the Recycle Bin, so it can be put back."
                                       : "This cannot be undone."), "Delete", "Cancel", danger: true)) return;
            try
            {
                // Removal.Delete follows the Recycle Bin setting and returns where the item went,
                // which WhereText turns into words. The status is set after fill for the same
                // reason as in Paste.
                var where = Removal.Delete(en.FullPath, en.IsDir, _cfg);
                fill();
                ActionInfo.Text = $"Removed {en.Display} - {Removal.WhereText(where)}.";
            }
            catch (Exception e) { ActionInfo.Text = e.Message; }
        }, en != null));
        menu.Items.Add(Item("Properties", en == null ? null : () => ShowProperties(en), en != null));
        menu.Items.Add(new Separator());

        // Named after the scanner that will run; with none usable, a registered product
        // is offered through Windows Security.
        var scanner = ScanWith.Usable();
        var others = ScanWith.RegisteredProducts();
        // The label names the scanner that Run will use. Without one it names the first registered
        // product, or says no scanner was found.
        string scanLabel = scanner != null ? "Scan with " + scanner.Name
                         : others.Count > 0 ? "Scan with " + others[0] + " (opens Windows Security)"
                         : "Scan (no scanner found)";
        menu.Items.Add(Item(scanLabel, en == null ? null : () =>
        {
            var (ok, msg) = ScanWith.Run(en.FullPath);
            ActionInfo.Text = msg;
            // When the scan fails and a security product is registered, Windows Security is opened
            // as the fallback.
            if (!ok && ScanWith.RegisteredProducts().Count > 0) ScanWith.OpenWindowsSecurity();
        }, en != null));
    }

    private static void CopyFolder(string from, string to, string? top = null)
    {
        // The first target is skipped wherever it is met, so a folder pasted inside itself is not
        // copied into its own copy.
        top ??= to;
        // Copies files without overwriting and recurses into subfolders, passing top down
        // unchanged. For example, pasting C:\A into C:\A makes a target inside C:\A, and that
        // target is skipped when it turns up in the listing.
        Directory.CreateDirectory(to);
        foreach (var f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)), false);
        foreach (var d in Directory.GetDirectories(from))
            if (!string.Equals(d, top, StringComparison.OrdinalIgnoreCase)) CopyFolder(d, Path.Combine(to, Path.GetFileName(d)), top);
    }

    private void OpenFolder(string dir)
    {
        try
        {
            // Created first, so Explorer has a folder to open even before anything has been
            // written to it.
            Directory.CreateDirectory(dir);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = "explorer.exe", Arguments = "\"" + dir + "\"", UseShellExecute = true });
        }
        catch (Exception e) { ActionInfo.Text = e.Message; }
    }

    private static void OpenWith(string path)
    {
        // UseShellExecute opens the file with whatever program Windows associates with it. Being
        // static, it reports errors in a message box instead of the status line.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = path, UseShellExecute = true }); }
        catch (Exception e) { System.Windows.MessageBox.Show(e.Message); }
    }

    private void ShowProperties(FsEntry en)
    {
        // Builds a read-only dialog with the name, selectable path, kind, dates, size for files,
        // attributes and the code points of any non-ASCII characters in the name.
        var panel = new StackPanel { MinWidth = 520 };

        // A text box, not a label: a path has to be selectable and Ctrl+C-able, and at a
        // readable size - a label is the wrong tool for either.
        var path = new TextBox
        {
            Text = en.FullPath, IsReadOnly = true, TextWrapping = TextWrapping.Wrap,
            MinWidth = 500, Margin = new Thickness(0, 2, 0, 6),
        };
        // Puts the caret at the start, so a long path shows its beginning first.
        path.CaretIndex = 0;

        string attrs = "";
        // Attributes are read live from disk; an entry that vanished or is locked shows a note
        // instead.
        try { attrs = File.GetAttributes(en.FullPath).ToString(); }
        catch { attrs = "could not be read"; }

        // The code point of every character outside plain ASCII, so an odd-looking name
        // can be checked exactly.
        var exact = new List<string>();
        // Values are UTF-16 code units in four hex digits, so é shows as U+00E9. A character
        // beyond U+FFFF appears as its two surrogate halves.
        foreach (char c in en.Name) if (c > 127) exact.Add("U+" + ((int)c).ToString("X4"));

        panel.Children.Add(new TextBlock { Text = "Name: " + en.Display, Foreground = Theme.Brush("FgText"), TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = "Path - you can select and copy this:", Foreground = Theme.Brush("FgMuted"), Margin = new Thickness(0, 8, 0, 2) });
        panel.Children.Add(path);
        panel.Children.Add(new TextBlock { Text = "Kind: " + en.Kind, Foreground = Theme.Brush("FgText"), Margin = new Thickness(0, 6, 0, 0) });
        panel.Children.Add(new TextBlock { Text = "Modified: " + en.ModifiedText, Foreground = Theme.Brush("FgText") });
        if (!en.IsDir) panel.Children.Add(new TextBlock { Text = "Size: " + en.SizeText, Foreground = Theme.Brush("FgText") });
        panel.Children.Add(new TextBlock { Text = "Attributes: " + attrs, Foreground = Theme.Brush("FgText"), TextWrapping = TextWrapping.Wrap });
        // At most 40 code points are listed, while the count covers them all.
        panel.Children.Add(new TextBlock
        {
            Text = exact.Count == 0
                ? "Every character in this name is plain Latin, so nothing about it can be lost on screen."
                : "Characters outside plain Latin (" + exact.Count + "): " + string.Join(" ", exact.Take(40)),
            Foreground = Theme.Brush("FgMuted"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0),
        });
        panel.Children.Add(new TextBlock
        {
            Text = "If the name above does not match what Explorer shows you, then the name on disk is the problem - not this window.",
            Foreground = Theme.Brush("FgMuted"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0),
        });

        Dlg.InfoElement(this, "Properties", panel, "Close");
    }

    // ---------- settings ----------

    private void BtnLoad_Click(object sender, RoutedEventArgs e) => PageSettings();

    private void PageSettings()
    {
        // Clearing the selection raises SelectionChanged with no row, which Nav_SelectionChanged
        // ignores, so no tool page replaces this one.
        Nav.SelectedItem = null;
        _current = null;
        Header("⚙", "What loads", "Pick freely. Nothing changes until you press Save.");

        // A fresh snapshot of the current enabled state each time the page opens, so edits left
        // unsaved from an earlier visit are dropped.
        _pending.Clear();
        foreach (var f in FeatureRegistry.All) _pending[f.Id] = _cfg.IsOn(f);

        var panel = new StackPanel();
        string? group = null;
        // Every registered tool is listed, switched on or not, with a group heading whenever the
        // group changes, as in RebuildNav.
        foreach (var f in FeatureRegistry.All)
        {
            if (f.Group != group)
            {
                group = f.Group;
                panel.Children.Add(new TextBlock
                {
                    Text = group.ToUpperInvariant(), Foreground = Theme.Brush("FgMuted"),
                    FontSize = 11, FontWeight = FontWeights.Bold,
                    Margin = new Thickness(2, 14, 0, 6),
                });
            }
            // Always-on tools are shown ticked but disabled, so their checkbox cannot change
            // _pending.
            var cb = new CheckBox
            {
                Content = f.Name + (f.AlwaysOn ? "   (always on)" : ""),
                IsChecked = _pending[f.Id],
                IsEnabled = !f.AlwaysOn,
            };
            // Copied into a local so each handler writes the id of its own tool.
            var id = f.Id;
            cb.Checked += (_, _) => _pending[id] = true;
            cb.Unchecked += (_, _) => _pending[id] = false;
            panel.Children.Add(cb);
        }

        Body.Content = Scroll(panel);
        SetActions(Btn("Save", () =>
        {
            // Every pending entry is written, changed or not, then saved; the side list is rebuilt
            // to show only the tools now switched on.
            foreach (var kv in _pending) _cfg.Enabled[kv.Key] = kv.Value;
            _cfg.Save();
            ActionInfo.Text = "Saved.";
            RebuildNav(keep: _current);
        }, primary: true));
    }

    private void BtnOptions_Click(object sender, RoutedEventArgs e)
    {
        // The theme is compared across the modal dialog, because ShowDialog returns only when the
        // options window closes.
        var before = Theme.Current;
        new OptionsWindow(this, _cfg).ShowDialog();
        if (Theme.Current != before) RebuildNav(keep: _current);   // reloads the tool icons for the new theme
        // Redrawn either way, since an option may change what the current page shows.
        if (_current != null) Show(_current);                      // the page may have changed defaults
    }

    private void BtnAbout_Click(object sender, RoutedEventArgs e) => new AboutWindow(this).ShowDialog();

    private void BtnElevate_Click(object sender, RoutedEventArgs e)
    {
        if (Elevate.IsElevated)
        { ActionInfo.Text = "This window already has administrator rights."; return; }

        // On failure the reason is shown and this window stays open. On success this instance
        // shuts down and leaves the restarted one running.
        if (!Elevate.Restart(out var reason))
        { Dlg.Info(this, "Run as administrator", reason, "Close"); return; }
        Application.Current?.Shutdown();
    }
}
