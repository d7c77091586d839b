/*
 * Builds the modal Options dialog, which edits the caller's AppSettings object in place. A
 * category list on the left picks one of four pages, and each page is rebuilt from the settings
 * every time it is shown. Every page build leaves behind a closure in _collect that copies its
 * controls back into the settings, and that closure runs before any redraw so edits survive the
 * rebuild. The constructor snapshots the settings through a JSON round trip and records the theme
 * and startup flag. Save persists the settings and registers startup; Cancel, or any other close,
 * reapplies the theme and copies the snapshot back field by field. Themed elements carry a spec
 * string in Tag, and Paint walks the logical tree to re-read their brushes after a live theme
 * switch.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Cynoria.Core;

namespace Cynoria.UI;

/// <summary>
/// OPTIONS: a category list down the left, the selected page on the right, and the
/// Uninstaller and Junk Files Cleaner pages split again into their own General / Exclude /
/// Include sub pages. Same flat palette as the rest of the app.
///
/// Nothing is written to disk until Save is chosen, and Cancel puts back the settings and
/// the theme that were in place when the window opened. Closing the window any other way counts
/// as Cancel.
/// </summary>
public sealed class OptionsWindow : Window
{
    // Same face as the main window, with declared fallbacks for other scripts.
    private const string FontStack =
        "Segoe UI, Tahoma, Microsoft YaHei UI, Microsoft JhengHei UI, Yu Gothic UI, "
        + "Malgun Gothic, Arial Unicode MS, Arial";

    /// <summary>
    /// The caller's own settings object. Every collector writes straight into it, so Cancel has to
    /// roll it back from _before instead of discarding a copy.
    /// </summary>
    private readonly AppSettings _cfg;
    /// <summary>
    /// Snapshot taken before any edit. It is null when the JSON round trip threw, and then Cancel
    /// restores only the theme and leaves _cfg as edited.
    /// </summary>
    private readonly AppSettings? _before;
    private readonly string _themeAtOpen;
    /// <summary>
    /// SaveNow compares the edited tick against this, so AutoStart.Set runs only when the tick
    /// actually changed, and uses it to put the tick back when the change fails.
    /// </summary>
    private readonly bool _startWithWindowsAtOpen;
    private readonly ContentControl _host = new();
    /// <summary>
    /// Footer line shared by all pages; the View page's reset links write to it.
    /// </summary>
    private readonly TextBlock _status = new();
    /// <summary>
    /// Shell replaces this with the real category list; the initializer only keeps the field
    /// non-null until then.
    /// </summary>
    private ListBox _pages = new();
    // Copies the controls still on screen back into _cfg, for the page that is showing.
    // Switching pages and pressing Save both run it first, so nothing in the middle of a
    // sub page is lost.
    private Action _collect = Noop;

    /// <summary>
    /// Order matters here: the snapshot is taken first, the shell is built next, and selecting the
    /// first category comes last, because that selection is what builds the first page.
    /// </summary>
    public OptionsWindow(Window owner, AppSettings cfg)
    {
        _cfg = cfg;
        _before = Clone(cfg);
        _themeAtOpen = Theme.Current;
        _startWithWindowsAtOpen = cfg.StartWithWindows;

        Title = "Options";
        Owner = owner;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        MinWidth = 660;

        Background = Theme.Brush("BgHeader");
        Foreground = Theme.Brush("FgText");
        UseLayoutRounding = true;
        FontFamily = new FontFamily(FontStack);
        // Shell must run before the selection below, because it creates _pages and attaches the
        // SelectionChanged handler to it.
        Content = Shell();
        // Raises SelectionChanged, which calls ShowPage. _collect is still Noop at this point, so
        // the General page is simply built.
        _pages.SelectedIndex = 0;
        // The title bar's close button and Alt+F4 leave DialogResult unset; Save and Cancel set it.
        Closing += (_, _) => { if (DialogResult == null) CancelNow(); };
    }

    // ---- the outer shell: category list + page host + option footer -------------------

    private UIElement Shell()
    {
        // A two-by-two grid: the category rail sits in row 0, column 0, the page host in row 0,
        // column 1, and the footer spans both columns in row 1.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // Left category column.
        var rail = Mark(new Border
        {
            Background = Theme.Brush("BgSidebar"),
            BorderBrush = Theme.Brush("Line"),
            BorderThickness = new Thickness(0, 0, 1, 0),
            Padding = new Thickness(12, 16, 12, 16),
        }, "bg=BgSidebar;bd=Line");
        var railStack = new StackPanel { MinWidth = 170 };
        railStack.Children.Add(Mark(new TextBlock
        {
            Text = "SETTINGS",
            Foreground = Theme.Brush("FgMuted"),
            FontSize = 11,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(2, 0, 0, 6),
        }, "fg=FgMuted"));
        // The order of the items below fixes the indexes used by RenderPage: 0 General, 1
        // Uninstaller, 2 Junk Files Cleaner, 3 View.
        _pages = Mark(new ListBox
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Margin = new Thickness(0, 4, 0, 0),
            Foreground = Theme.Brush("FgText"),
        }, "fg=FgText");
        _pages.Items.Add(Row("General"));
        _pages.Items.Add(Row("Uninstaller"));
        _pages.Items.Add(Row("Junk Files Cleaner"));
        _pages.Items.Add(Row("View"));
        // Every category change first collects the outgoing page and then rebuilds the new one.
        _pages.SelectionChanged += (_, _) => ShowPage();
        railStack.Children.Add(_pages);
        rail.Child = railStack;
        Grid.SetRow(rail, 0);
        Grid.SetColumn(rail, 0);
        grid.Children.Add(rail);

        // The selected page.
        var pageHost = new Border
        {
            Background = Theme.Brush("BgHeader"),
            Padding = new Thickness(22, 18, 22, 10),
            MinWidth = 470,
        };
        Mark(pageHost, "bg=BgHeader");
        // With SizeToContent on, the window follows the page size. This floor keeps short pages
        // from shrinking the window below it.
        _host.MinHeight = 290;
        _host.VerticalAlignment = VerticalAlignment.Top;
        pageHost.Child = _host;
        Grid.SetRow(pageHost, 0);
        Grid.SetColumn(pageHost, 1);
        grid.Children.Add(pageHost);

        // Footer with the global Save / Cancel.
        var footer = Mark(new Border
        {
            Background = Theme.Brush("BgWindow"),
            BorderBrush = Theme.Brush("Line"),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(16, 8, 16, 12),
        }, "bg=BgWindow;bd=Line");
        _status.Foreground = Theme.Brush("FgMuted");
        _status.FontSize = 11.5;
        _status.TextWrapping = TextWrapping.Wrap;
        _status.MinHeight = 16;
        Mark(_status, "fg=FgMuted");
        var save = Dlg.Primary("Save");
        var cancel = Dlg.Plain("Cancel");
        Mark(save, "bg=Accent;bd=Accent;fg=AccentFg");
        Mark(cancel, "bg=BgButton;bd=Line;fg=FgText");
        // Enter presses Save and Escape presses Cancel through these flags.
        save.IsDefault = true;
        cancel.IsCancel = true;
        save.Click += (_, _) => SaveNow();
        cancel.Click += (_, _) => CancelNow();
        var footStack = new StackPanel();
        footStack.Children.Add(_status);
        // Cancel is passed first and Save second, which fixes their order in the button row.
        footStack.Children.Add(Dlg.ButtonRow(cancel, save));
        footer.Child = footStack;
        Grid.SetRow(footer, 1);
        Grid.SetColumn(footer, 0);
        Grid.SetColumnSpan(footer, 2);
        grid.Children.Add(footer);

        return grid;
    }

    // Files any changes from the page on screen, then builds the selected page into the host.
    private void ShowPage()
    {
        // Must run before RenderPage, because the closure reads controls that belong to the
        // outgoing page.
        _collect();
        RenderPage();
    }

    private void RenderPage()
    {
        // SelectedIndex is -1 when nothing is selected; that case falls back to the General page.
        int i = _pages.SelectedIndex;
        if (i < 0) i = 0;
        // Reset before the build so the outgoing page's collector, which has already run or been
        // skipped on purpose, cannot run again. Each builder below then assigns its own collector.
        _collect = Noop;
        _host.Content = i switch
        {
            1 => BuildUninstaller(),
            2 => BuildJunkFiles(),
            3 => BuildView(),
            _ => BuildGeneral(),
        };
        // Refreshes the row backgrounds and the window brushes so the new page matches the live
        // theme.
        Paint();
    }

    // ---- Save / Cancel ----------------------------------------------------------------

    private void SaveNow()
    {
        // Pulls the page on screen into _cfg first, so edits made since the last page switch are
        // saved too.
        _collect();
        // Windows refusing to register us must not lock somebody out of their own options:
        // we say so, put the tick back where it was, and stay on this window.
        bool want = _cfg.StartWithWindows;
        // Short-circuits, so AutoStart.Set is called only when the tick differs from the value at
        // open; the message in why is shown only on failure.
        if (want != _startWithWindowsAtOpen && !AutoStart.Set(want, out string why))
        {
            Dlg.Info(this, "Startup could not be changed", why, "Close");
            // Only the startup tick is rolled back. Other edits stay in _cfg, and the window stays
            // open so the user can save again; the page is rebuilt from _cfg so the tick shows it.
            _cfg.StartWithWindows = _startWithWindowsAtOpen;
            // RenderPage is used here, not ShowPage. ShowPage would collect first and copy the
            // still-ticked checkbox back over the value just restored.
            RenderPage();
            return;
        }
        // Taken from the live theme rather than the radio buttons, because the buttons apply a
        // theme the moment they are clicked.
        _cfg.ThemeName = Theme.IsDark ? "dark" : "light";
        _cfg.Save();
        // Setting DialogResult closes the modal window. Because the result is then non-null, the
        // Closing handler does not run CancelNow.
        DialogResult = true;
    }

    private void CancelNow()
    {
        // The theme is restored even when the snapshot is missing, because theme changes were
        // applied live.
        Theme.Apply(_themeAtOpen);
        if (_before != null)
        {
            // Copies field by field into the same object, because the caller holds the _cfg
            // reference and a new object would not reach it.
            Restore(_before);
        }
        DialogResult = false;
    }

    private void Restore(AppSettings b)
    {
        _cfg.Language = b.Language;
        _cfg.ThemeName = b.ThemeName;
        _cfg.CheckUpdates = b.CheckUpdates;
        _cfg.ShowMessages = b.ShowMessages;
        _cfg.LogHistory = b.LogHistory;
        _cfg.StartWithWindows = b.StartWithWindows;
        _cfg.ConfirmBeforeRemove = b.ConfirmBeforeRemove;
        _cfg.CreateRestorePoint = b.CreateRestorePoint;
        _cfg.CleanLeftovers = b.CleanLeftovers;
        // Fresh lists, so _cfg never shares a list instance with the snapshot.
        _cfg.ExcludeRegistry = new List<string>(b.ExcludeRegistry);
        _cfg.ExcludeFolders = new List<string>(b.ExcludeFolders);
        _cfg.JunkToRecycleBin = b.JunkToRecycleBin;
        _cfg.IgnoreRecentFiles = b.IgnoreRecentFiles;
        _cfg.IgnoreRecentHours = b.IgnoreRecentHours;
        _cfg.JunkExclude = new List<string>(b.JunkExclude);
        _cfg.JunkInclude = new List<string>(b.JunkInclude);
        // The rules are copied one by one because RuleRow ticks change JunkRule objects directly.
        // Sharing the snapshot's rule objects would let later ticks alter the snapshot.
        _cfg.JunkRules = new List<JunkRule>(
            b.JunkRules.Select(r => new JunkRule
            {
                Pattern = r.Pattern,
                Description = r.Description,
                Enabled = r.Enabled,
            }));
        _cfg.ToolbarText = b.ToolbarText;
        _cfg.ToolbarSmallIcons = b.ToolbarSmallIcons;
        _cfg.ToolbarSmallIconsDetails = b.ToolbarSmallIconsDetails;
    }

    // A copy of everything as it stood when OPTIONS opened, so Cancel can put it back.
    private static AppSettings? Clone(AppSettings src)
    {
        try
        {
            // Serializing and then deserializing gives a deep copy, including the lists and rules.
            // Any exception is treated as no snapshot available.
            return System.Text.Json.JsonSerializer.Deserialize<AppSettings>(
                System.Text.Json.JsonSerializer.Serialize(src));
        }
        catch
        {
            return null;
        }
    }

    // ---- the General page --------------------------------------------------------------

    private UIElement BuildGeneral()
    {
        var page = new StackPanel();

        page.Children.Add(Head("General"));

        page.Children.Add(Section("Language"));
        // English is the only language the interface carries today. The control stays so the
        // page keeps its place and the value round trips through AppSettings.Language.
        var language = Mark(new ComboBox
        {
            Width = 240,
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = Theme.Brush("BgInput"),
            BorderBrush = Theme.Brush("BgInputBorder"),
            Foreground = Theme.Brush("FgText"),
            Padding = new Thickness(8, 5, 8, 5),
        }, "bg=BgInput;bd=BgInputBorder;fg=FgText");
        // Holds a single item. The collector stores the selected string into Language.
        language.Items.Add("English");
        language.SelectedIndex = 0;
        page.Children.Add(language);
        page.Children.Add(Hint("Only English is available in this version."));

        page.Children.Add(Section("Appearance"));
        var theme = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
        var light = Mark(new RadioButton { Content = "Light", GroupName = "theme", Margin = new Thickness(0, 0, 26, 0) }, "fg=FgText");
        var dark = Mark(new RadioButton { Content = "Dark", GroupName = "theme" }, "fg=FgText");
        theme.Children.Add(light);
        theme.Children.Add(dark);
        page.Children.Add(theme);
        page.Children.Add(Hint("The change is shown straight away and is kept when you press Save."));

        // The guard makes this a no-op when the theme is already light. For example, the initial
        // IsChecked assignment below raises Checked without reapplying the theme.
        light.Checked += (_, _) =>
        {
            if (!Theme.IsDark)
            {
                return;
            }
            // Applied immediately and repainted, so the whole dialog switches at once. Cancel
            // undoes it through _themeAtOpen.
            Theme.Apply("light");
            Paint();
        };
        dark.Checked += (_, _) =>
        {
            if (Theme.IsDark)
            {
                return;
            }
            Theme.Apply("dark");
            Paint();
        };
        // Set after the handlers are attached. The guards inside those handlers turn the resulting
        // Checked event into nothing.
        light.IsChecked = !Theme.IsDark;
        dark.IsChecked = Theme.IsDark;

        page.Children.Add(Section("Messages and logs"));
        var checkUpdates = Chk("Check for updates when the program starts", _cfg.CheckUpdates);
        var showMessages = Chk("Show information and warning messages", _cfg.ShowMessages);
        var logHistory = Chk("Keep a log of everything I remove", _cfg.LogHistory);
        var startWithWindows = Chk("Start CYNORIA together with Windows", _cfg.StartWithWindows);
        page.Children.Add(checkUpdates);
        page.Children.Add(showMessages);
        page.Children.Add(logHistory);
        page.Children.Add(startWithWindows);
        page.Children.Add(Hint(
            "Windows startup applies to this account only. If Windows refuses the change, "
            + "the program says so and keeps the old setting."));

        // The General page's collector. It reads each checkbox, where an indeterminate state
        // counts as false, and it takes the theme name from the live theme.
        _collect = () =>
        {
            if (language.SelectedItem is string lang)
            {
                _cfg.Language = lang;
            }
            _cfg.ThemeName = Theme.IsDark ? "dark" : "light";
            _cfg.CheckUpdates = checkUpdates.IsChecked == true;
            _cfg.ShowMessages = showMessages.IsChecked == true;
            _cfg.LogHistory = logHistory.IsChecked == true;
            _cfg.StartWithWindows = startWithWindows.IsChecked == true;
        };
        return page;
    }

    // ---- the Uninstaller page: General / Exclude sub pages ----------------------------

    private UIElement BuildUninstaller()
    {
        // Shared between this builder and the sub page builders. Each General sub page adds its
        // closures here, and the outer _collect runs whatever the list holds at that moment.
        var collectors = new List<Action>();
        var sub = new ContentControl { MinWidth = 440, MinHeight = 240 };
        var nav = SmallNav("General", "Exclude");
        // Rebuilds the selected sub page; keepEdits first files what the old sub page holds.
        void Draw(bool keepEdits)
        {
            if (keepEdits)
            {
                foreach (var c in collectors)
                {
                    c();
                }
            }
            // Cleared after running, so only the collectors of the sub page about to be drawn
            // remain.
            collectors.Clear();
            // The Exclude sub page registers no collector, because EditList writes into the
            // settings lists directly. Its Reset gets Draw(false) because there is nothing left to
            // collect.
            sub.Content = nav.SelectedIndex == 1
                ? UninstallerExcludePage(() => Draw(false))
                : UninstallerGeneralPage(collectors);
            Paint();
        }
        nav.SelectionChanged += (_, _) => Draw(true);
        // Runs the current sub page's collectors. The list is empty while the Exclude sub page is
        // showing.
        _collect = () => { foreach (var c in collectors) c(); };
        var page = new StackPanel();
        page.Children.Add(Head("Uninstaller"));
        page.Children.Add(SubLayout(nav, sub));
        // Selecting index 0 after the handler is attached raises SelectionChanged, which draws the
        // General sub page. Without that selection the sub host would stay empty.
        nav.SelectedIndex = 0;
        return page;
    }

    private UIElement UninstallerGeneralPage(List<Action> collectors)
    {
        var page = new StackPanel();
        var confirm = Chk("Ask me before removing anything", _cfg.ConfirmBeforeRemove);
        var restore = Chk("Create a System Restore Point before uninstalling", _cfg.CreateRestorePoint);
        var leftovers = Chk("Scan for leftovers after uninstalling", _cfg.CleanLeftovers);
        page.Children.Add(confirm);
        page.Children.Add(restore);
        page.Children.Add(leftovers);
        page.Children.Add(Hint(
            "A restore point needs administrator rights; if Windows refuses, the program says "
            + "so and carries on."));
        // Registered with the parent's list, so both switching sub pages and the outer collect
        // copy these three ticks.
        collectors.Add(() =>
        {
            _cfg.ConfirmBeforeRemove = confirm.IsChecked == true;
            _cfg.CreateRestorePoint = restore.IsChecked == true;
            _cfg.CleanLeftovers = leftovers.IsChecked == true;
        });
        return page;
    }

    private UIElement UninstallerExcludePage(Action redo)
    {
        var page = new StackPanel();
        page.Children.Add(EditList("Registry paths that are never touched", _cfg.ExcludeRegistry));
        page.Children.Add(EditList("Folders that are never touched", _cfg.ExcludeFolders));
        page.Children.Add(Hint("A path here also protects everything under it."));
        var reset = Dlg.Plain("Reset Defaults");
        Mark(reset, "bg=BgButton;bd=Line;fg=FgText");
        reset.HorizontalAlignment = HorizontalAlignment.Left;
        reset.Click += (_, _) =>
        {
            // After the reset the sub page is rebuilt, so the two list boxes are bound to whatever
            // lists _cfg now holds.
            _cfg.ResetUninstallerDefaults();
            redo();
        };
        page.Children.Add(reset);
        return page;
    }

    // ---- the Junk Files Cleaner page: General / Exclude / Include ---------------------

    private UIElement BuildJunkFiles()
    {
        // Works the same way as the Uninstaller page, but with three sub pages. Only the General
        // sub page registers collectors.
        var collectors = new List<Action>();
        var sub = new ContentControl { MinWidth = 440, MinHeight = 250 };
        var nav = SmallNav("General", "Exclude", "Include");
        // Rebuilds the selected sub page; keepEdits first files what the old sub page holds.
        void Draw(bool keepEdits)
        {
            if (keepEdits)
            {
                foreach (var c in collectors)
                {
                    c();
                }
            }
            collectors.Clear();
            sub.Content = nav.SelectedIndex switch
            {
                1 => JunkExcludePage(),
                2 => JunkIncludePage(),
                _ => JunkGeneralPage(collectors, () => Draw(false)),
            };
            Paint();
        }
        nav.SelectionChanged += (_, _) => Draw(true);
        _collect = () => { foreach (var c in collectors) c(); };
        var page = new StackPanel();
        page.Children.Add(Head("Junk Files Cleaner"));
        page.Children.Add(SubLayout(nav, sub));
        nav.SelectedIndex = 0;
        return page;
    }

    private UIElement JunkGeneralPage(
        List<Action> collectors, Action redo)
    {
        var page = new StackPanel();
        var recycle = Chk(
            "Delete files to the Recycle Bin instead of removing them for good",
            _cfg.JunkToRecycleBin);
        page.Children.Add(recycle);

        var ignoreRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 8, 0, 0),
        };
        // The checkbox and the hours box sit on one row, so the label reads as a sentence followed
        // by the number and the word hours.
        var recent = Chk("Ignore files used in the last", _cfg.IgnoreRecentFiles);
        recent.Margin = new Thickness(0, 0, 10, 0);
        var hours = Mark(new TextBox
        {
            Width = 60,
            Text = _cfg.IgnoreRecentHours.ToString(),
            Padding = new Thickness(6, 5, 6, 5),
            Background = Theme.Brush("BgInput"),
            BorderBrush = Theme.Brush("BgInputBorder"),
            Foreground = Theme.Brush("FgText"),
            VerticalContentAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Right,
        }, "bg=BgInput;bd=BgInputBorder;fg=FgText");
        var hoursUnit = Mark(new TextBlock
        {
            Text = "hours",
            Foreground = Theme.Brush("FgText"),
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        }, "fg=FgText");
        ignoreRow.Children.Add(recent);
        ignoreRow.Children.Add(hours);
        ignoreRow.Children.Add(hoursUnit);
        page.Children.Add(ignoreRow);
        // Shows a message only when a typed hours value was clamped or rejected.
        var hoursNote = Status();
        page.Children.Add(hoursNote);
        // A value that is not a number is put back as it was, with a word about it,
        // rather than being stored where the cleaner would fail on it later.
        void PickupHours()
        {
            // Examples: " 48 " stores 48; "10000" becomes 8760; "0" or "-5" becomes 1; "abc",
            // "12.5" or an empty box puts the stored value back and leaves _cfg unchanged.
            string typed = hours.Text.Trim();
            if (int.TryParse(typed, out int h))
            {
                if (h > 8760)
                {
                    hours.Text = "8760";
                    _cfg.IgnoreRecentHours = 8760;
                    hoursNote.Text = "The largest value allowed is 8760 hours (one year).";
                }
                else if (h < 1)
                {
                    hours.Text = "1";
                    _cfg.IgnoreRecentHours = 1;
                    hoursNote.Text = "The smallest value allowed is 1 hour.";
                }
                else
                {
                    // Writing the parsed number back normalises the box, so "007" shows as "7".
                    hours.Text = h.ToString();
                    _cfg.IgnoreRecentHours = h;
                    hoursNote.Text = "";
                }
            }
            else
            {
                hours.Text = _cfg.IgnoreRecentHours.ToString();
                hoursNote.Text = "That is not a number of hours. The old value was put back.";
            }
        }
        // A value is taken when the box loses focus or when Enter is pressed; the collector also
        // takes it in case neither happened.
        hours.LostFocus += (_, _) => PickupHours();
        hours.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                PickupHours();
            }
        };

        page.Children.Add(Section("Junk file rules"));
        // An alias of the settings list. Add and Remove change _cfg.JunkRules through it, and each
        // redraw reads the list again.
        var rules = _cfg.JunkRules;
        var ruleList = Mark(new ListBox
        {
            Height = 156,
            Background = Theme.Brush("BgInput"),
            BorderBrush = Theme.Brush("BgInputBorder"),
            Foreground = Theme.Brush("FgText"),
        }, "bg=BgInput;bd=BgInputBorder;fg=FgText");
        // The list rows follow the list order, so a selected row index is also the index into
        // rules.
        foreach (var rule in rules)
        {
            ruleList.Items.Add(RuleRow(rule));
        }
        page.Children.Add(ruleList);
        var rulesNote = Status();
        page.Children.Add(rulesNote);
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 6, 0, 0),
        };
        var add = Dlg.Plain("Add");
        var remove = Dlg.Plain("Remove");
        var resetRules = Dlg.Plain("Reset Defaults");
        Mark(add, "bg=BgButton;bd=Line;fg=FgText");
        Mark(remove, "bg=BgButton;bd=Line;fg=FgText");
        Mark(resetRules, "bg=BgButton;bd=Line;fg=FgText");
        buttons.Children.Add(add);
        buttons.Children.Add(remove);
        buttons.Children.Add(resetRules);
        page.Children.Add(buttons);

        add.Click += (_, _) =>
        {
            // Whatever has been typed on this page so far has to survive the redraw that
            // follows adding a rule.
            foreach (var c in collectors)
            {
                c();
            }
            // A null answer ends the add quietly. An answer that is blank after trimming leaves a
            // note instead.
            string? pattern = Dlg.Prompt(this, "Add a junk file rule", "",
                "Next", "Type a file pattern, for example *.log");
            if (pattern == null)
            {
                return;
            }
            pattern = pattern.Trim();
            if (pattern.Length == 0)
            {
                rulesNote.Text = "A pattern is required.";
                return;
            }
            string? text = Dlg.Prompt(this, "Describe the rule", "",
                "Add", "What kind of file is this?");
            if (text == null)
            {
                return;
            }
            text = text.Trim();
            if (text.Length == 0)
            {
                // A blank description is replaced with this default rather than being refused.
                text = "Temporary file";
            }
            rules.Add(new JunkRule { Pattern = pattern, Description = text, Enabled = true });
            // Redraws without collecting, because the collectors already ran at the start of this
            // handler.
            redo();
        };

        remove.Click += (_, _) =>
        {
            // The selection is checked before anything is collected, so pressing Remove with no
            // row selected changes nothing.
            int i = ruleList.SelectedIndex;
            if (i < 0)
            {
                rulesNote.Text = "Select a rule first, then press Remove.";
                return;
            }
            foreach (var c in collectors)
            {
                c();
            }
            rules.RemoveAt(i);
            redo();
        };
        resetRules.Click += (_, _) =>
        {
            // No collectors run first, so ticks and hours changed on this sub page since it was
            // drawn are redrawn from _cfg.
            _cfg.ResetJunkDefaults();
            redo();
        };

        // Calls PickupHours as well, so a number that was typed but never confirmed is still
        // checked and stored.
        collectors.Add(() =>
        {
            _cfg.JunkToRecycleBin = recycle.IsChecked == true;
            _cfg.IgnoreRecentFiles = recent.IsChecked == true;
            PickupHours();
        });
        return page;
    }

    /// <summary>
    /// Registers no collector; EditList changes _cfg.JunkExclude in place.
    /// </summary>
    private UIElement JunkExcludePage()
    {
        var page = new StackPanel();
        page.Children.Add(EditList("Folders that are never cleaned", _cfg.JunkExclude));
        page.Children.Add(Hint("Anything here is never cleaned, wherever it lives."));
        return page;
    }

    private UIElement JunkIncludePage()
    {
        var page = new StackPanel();
        page.Children.Add(EditList("Folders to clean as junk", _cfg.JunkInclude));
        page.Children.Add(Hint(
            "Extra folders to clean as junk. Environment variables such as %temp% are allowed."));
        return page;
    }

    // ---- the View page ----------------------------------------------------------------

    private UIElement BuildView()
    {
        var page = new StackPanel();
        page.Children.Add(Head("View"));

        page.Children.Add(Section("Toolbars"));
        var labels = Chk("Show text labels", _cfg.ToolbarText);
        var small = Chk("Show small icons", _cfg.ToolbarSmallIcons);
        var smallDetails = Chk("Show small icons in the Details view", _cfg.ToolbarSmallIconsDetails);
        page.Children.Add(labels);
        page.Children.Add(small);
        page.Children.Add(smallDetails);

        // Both links put the toolbar settings back to their defaults. They are plain links
        // here rather than buttons so the page does not read as more important than it is.
        void Defaults()
        {
            // Collects the page, sets the three defaults, and then uses RenderPage instead of
            // ShowPage, because a second collect would copy the old ticks over the defaults.
            _collect();
            _cfg.ToolbarText = true;
            _cfg.ToolbarSmallIcons = false;
            _cfg.ToolbarSmallIconsDetails = false;
            RenderPage();
            // Written after the rebuild so the message stays in the footer.
            _status.Text = "The toolbar settings on this page are back to their defaults.";
        }
        // Both links call the same Defaults routine, so both set all three toolbar values.
        page.Children.Add(Link("Restore the default toolbar look", Defaults));
        page.Children.Add(Link("Turn off small icons everywhere", Defaults));

        _collect = () =>
        {
            _cfg.ToolbarText = labels.IsChecked == true;
            _cfg.ToolbarSmallIcons = small.IsChecked == true;
            _cfg.ToolbarSmallIconsDetails = smallDetails.IsChecked == true;
        };
        return page;
    }

    // ---- shared bits --------------------------------------------------------------------

    // A path list with Add and Remove, edited in place. Used for both uninstall excludes
    // and junk folder lists.
    private UIElement EditList(string title, List<string> data)
    {
        var page = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
        page.Children.Add(Section(title));
        // The list box shows the given List<string> itself. A List<T> does not raise change
        // notifications, so every Add and Remove calls Items.Refresh.
        var list = Mark(new ListBox
        {
            Height = 118,
            ItemsSource = data,
            Background = Theme.Brush("BgInput"),
            BorderBrush = Theme.Brush("BgInputBorder"),
            Foreground = Theme.Brush("FgText"),
            Padding = new Thickness(2),
        }, "bg=BgInput;bd=BgInputBorder;fg=FgText");
        page.Children.Add(list);
        var box = Mark(new TextBox
        {
            Width = 300,
            Padding = new Thickness(8, 6, 8, 6),
            Background = Theme.Brush("BgInput"),
            BorderBrush = Theme.Brush("BgInputBorder"),
            Foreground = Theme.Brush("FgText"),
        }, "bg=BgInput;bd=BgInputBorder;fg=FgText");
        var add = Dlg.Plain("Add");
        var remove = Dlg.Plain("Remove");
        Mark(add, "bg=BgButton;bd=Line;fg=FgText");
        Mark(remove, "bg=BgButton;bd=Line;fg=FgText");
        var note = Status();
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 7, 0, 0) };
        row.Children.Add(box);
        row.Children.Add(add);
        row.Children.Add(remove);
        page.Children.Add(row);
        page.Children.Add(note);
        add.Click += (_, _) =>
        {
            // The typed path is trimmed; an empty result leaves a note and adds nothing.
            string p = box.Text.Trim();
            if (p.Length == 0)
            {
                note.Text = "Type a path first, then press Add.";
                return;
            }
            // The duplicate check ignores case, so "C:\Temp" is refused when "c:\temp" is already
            // on the list.
            foreach (string existing in data)
            {
                if (string.Equals(existing, p, StringComparison.OrdinalIgnoreCase))
                {
                    note.Text = "That path is already on the list.";
                    return;
                }
            }
            data.Add(p);
            list.Items.Refresh();
            box.Text = "";
            note.Text = "";
        };
        remove.Click += (_, _) =>
        {
            int i = list.SelectedIndex;
            if (i < 0)
            {
                note.Text = "Select a path first, then press Remove.";
                return;
            }
            // Because ItemsSource is data, the selected index is also the index into data.
            data.RemoveAt(i);
            list.Items.Refresh();
            note.Text = "";
        };
        return page;
    }

    /// <summary>
    /// Each name becomes a row styled like the main category rail.
    /// </summary>
    private static ListBox SmallNav(params string[] names)
    {
        var list = Mark(new ListBox
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            MinWidth = 150,
            Margin = new Thickness(0, 0, 16, 0),
            VerticalAlignment = VerticalAlignment.Top,
            Foreground = Theme.Brush("FgText"),
        }, "fg=FgText");
        foreach (string n in names)
        {
            list.Items.Add(Row(n));
        }
        return list;
    }

    /// <summary>
    /// Sub navigation on the left and the sub page on the right, with both columns sized to their
    /// content.
    /// </summary>
    private static Grid SubLayout(ListBox nav, ContentControl sub)
    {
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(nav, 0);
        Grid.SetColumn(sub, 1);
        g.Children.Add(nav);
        g.Children.Add(sub);
        return g;
    }

    private static StackPanel Col() => new();

    private static TextBlock Head(string text) => Mark(new TextBlock
    {
        Text = text,
        Foreground = Theme.Brush("FgHead"),
        FontSize = 18,
        FontWeight = FontWeights.Bold,
        Margin = new Thickness(0, 0, 0, 6),
    }, "fg=FgHead");

    /// <summary>
    /// Section titles are shown in upper case, whatever case the caller passes in.
    /// </summary>
    private static TextBlock Section(string text) => Mark(new TextBlock
    {
        Text = text.ToUpperInvariant(),
        Foreground = Theme.Brush("FgMuted"),
        FontSize = 11,
        FontWeight = FontWeights.Bold,
        Margin = new Thickness(0, 14, 0, 6),
    }, "fg=FgMuted");

    private static TextBlock Hint(string text) => Mark(new TextBlock
    {
        Text = text,
        Foreground = Theme.Brush("FgMuted"),
        FontSize = 11.5,
        TextWrapping = TextWrapping.Wrap,
        MaxWidth = 430,
        Margin = new Thickness(22, 4, 0, 0),
    }, "fg=FgMuted");

    /// <summary>
    /// Starts empty. MinHeight keeps a line reserved, so a message appearing later does not push
    /// the controls below it.
    /// </summary>
    private static TextBlock Status() => Mark(new TextBlock
    {
        Text = "",
        Foreground = Theme.Brush("FgMuted"),
        FontSize = 11.5,
        TextWrapping = TextWrapping.Wrap,
        MaxWidth = 430,
        MinHeight = 15,
        Margin = new Thickness(0, 4, 0, 0),
    }, "fg=FgMuted");

    private static CheckBox Chk(string label, bool on)
    {
        var box = Mark(new CheckBox
        {
            VerticalContentAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 4, 0, 4),
        }, "fg=FgText");
        // Wrapped in a tagged TextBlock, so long labels wrap and the label is recoloured
        // when the theme changes.
        box.Content = Mark(new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap, MaxWidth = 420, Foreground = Theme.Brush("FgText") }, "fg=FgText");
        // Set last; no handler is attached yet, so this raises nothing anyone listens to.
        box.IsChecked = on;
        return box;
    }

    // An in-line link, for the two reset actions on the View page.
    private static Button Link(string label, Action click)
    {
        // Starts as a plain button, then loses its border, padding, minimum width and background
        // so only the accent-coloured text remains.
        var b = Dlg.Plain(label);
        b.MinWidth = 0;
        b.Padding = new Thickness(0);
        b.Margin = new Thickness(0, 8, 0, 0);
        b.BorderThickness = new Thickness(0);
        b.Background = Brushes.Transparent;
        b.HorizontalAlignment = HorizontalAlignment.Left;
        b.Cursor = Cursors.Hand;
        Mark(b, "fg=Accent");
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>
    /// Wraps the text in a tagged TextBlock and hands it to the element overload, so both overloads
    /// build rows the same way.
    /// </summary>
    private static ListBoxItem Row(string text)
    {
        var body = Mark(new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 260,
            Foreground = Theme.Brush("FgText"),
        }, "fg=FgText");
        return Row(body);
    }

    // A list entry that takes any control as its content, tagged "row" so the repaint
    // pass recolours it from the live theme: the selection colour when selected, the hover
    // colour when the pointer is over it, and transparent otherwise.
    private static ListBoxItem Row(UIElement content)
    {
        var item = Mark(new ListBoxItem
        {
            Content = content,
            Padding = new Thickness(9, 6, 9, 6),
            Background = Brushes.Transparent,
        }, "row");
        // All four state changes recompute the background, so it always reflects both selection
        // and hover.
        item.MouseEnter += (_, _) => RepaintRow(item);
        item.MouseLeave += (_, _) => RepaintRow(item);
        item.Selected += (_, _) => RepaintRow(item);
        item.Unselected += (_, _) => RepaintRow(item);
        return item;
    }

    private static void RepaintRow(ListBoxItem item)
    {
        // Selection takes precedence over hover: a row that is both selected and under the pointer
        // keeps the selection colour.
        item.Background = item.IsSelected ? Theme.Brush("BgRowSel")
            : item.IsMouseOver ? Theme.Brush("BgRowHover")
            : Brushes.Transparent;
        item.Foreground = Theme.Brush("FgText");
    }

    // One junk rule: an enabled tick that switches the rule on and off, and the pattern
    // with its note.
    private ListBoxItem RuleRow(JunkRule rule)
    {
        var tick = new CheckBox
        {
            IsChecked = rule.Enabled,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
        };
        // Writes straight into the JunkRule object held in _cfg.JunkRules, with no collector
        // involved. Cancel undoes it through the deep copy in Restore.
        tick.Checked += (_, _) => rule.Enabled = true;
        tick.Unchecked += (_, _) => rule.Enabled = false;
        // Shows pattern and description joined by a dash; for example, pattern "*.log" with
        // description "Log file" reads "*.log - Log file".
        var body = Mark(new TextBlock
        {
            Text = rule.Pattern + " - " + rule.Description,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 380,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Theme.Brush("FgText"),
        }, "fg=FgText");
        var line = new StackPanel { Orientation = Orientation.Horizontal };
        line.Children.Add(tick);
        line.Children.Add(body);
        return Row(line);
    }

    // ---- applying the theme to the open window ------------------------------------------

    private void Paint()
    {
        // The window's own brushes are not tagged, so they are set here before the tagged tree
        // under Content is walked.
        Background = Theme.Brush("BgHeader");
        Foreground = Theme.Brush("FgText");
        if (Content is DependencyObject root)
        {
            Repaint(root);
        }
    }

    private static void Repaint(DependencyObject node)
    {
        // Only elements whose Tag holds a spec string are recoloured; untagged elements keep their
        // brushes.
        if (node is FrameworkElement fe && fe.Tag is string spec)
        {
            ApplyTag(fe, spec);
        }
        // Exceptions during the walk are swallowed, so a repaint never throws back into the
        // handler that asked for it. Logical children that are not DependencyObjects, such as
        // strings bound from a list, are skipped.
        try
        {
            foreach (object child in LogicalTreeHelper.GetChildren(node))
            {
                if (child is DependencyObject d)
                {
                    Repaint(d);
                }
            }
        }
        catch
        {
        }
    }

    // Tags are short strings, e.g. "bg=BgWindow;bd=Line;fg=FgText" or "row".
    private static void ApplyTag(FrameworkElement el, string spec)
    {
        // Rows are coloured by their state, not by keys, so they take a separate path.
        if (spec == "row")
        {
            if (el is ListBoxItem item)
            {
                RepaintRow(item);
            }
            return;
        }
        string? bg = null;
        string? bd = null;
        string? fg = null;
        foreach (string part in spec.Split(';'))
        {
            // Skips parts with no key: an empty part left by a stray ";", a part without "=", and
            // a part that starts with "=".
            int eq = part.IndexOf('=');
            if (eq <= 0)
            {
                continue;
            }
            // For example, "bd=Line" gives the key "bd" and the value "Line". Unknown keys fall
            // through the switch below and are ignored.
            string k = part[..eq];
            string v = part[(eq + 1)..];
            switch (k)
            {
                case "bg": bg = v; break;
                case "bd": bd = v; break;
                case "fg": fg = v; break;
            }
        }
        // TextBlock and Border do not derive from Control, so each is handled by its own case. A
        // TextBlock takes only fg and a Border only bg and bd.
        switch (el)
        {
            case TextBlock tb:
                if (fg != null) tb.Foreground = Theme.Brush(fg);
                break;
            case Border br:
                if (bg != null) br.Background = Theme.Brush(bg);
                if (bd != null) br.BorderBrush = Theme.Brush(bd);
                break;
            case Control c:
                if (bg != null) c.Background = Theme.Brush(bg);
                if (bd != null) c.BorderBrush = Theme.Brush(bd);
                if (fg != null) c.Foreground = Theme.Brush(fg);
                break;
        }
    }

    /// <summary>
    /// Stores the spec in Tag, replacing any earlier Tag, and applies it at once, so the element is
    /// created in the current theme and Paint can recolour it later.
    /// </summary>
    private static T Mark<T>(T el, string spec) where T : FrameworkElement
    {
        el.Tag = spec;
        ApplyTag(el, spec);
        return el;
    }

    /// <summary>
    /// Placeholder collector for moments when no page has registered one yet.
    /// </summary>
    private static void Noop() { }
}
