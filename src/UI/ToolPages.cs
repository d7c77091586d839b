using System.Windows;
using System.Windows.Controls;
using Cynoria.Core;

namespace Cynoria.UI;

/// <summary>
/// The pages of the finished tools that change nothing on the computer. A tool with no
/// page here gives null, and MainWindow says it is not finished yet.
/// </summary>
public static class ToolPages
{
    public static UIElement? Build(string id, ToolContext ctx) => id switch
    {
        "winupdate" => WindowsUpdates(ctx),
        _ => null,
    };

    /// <summary>Asks, lists, and hands over to Windows Update itself; installs nothing.</summary>
    static UIElement WindowsUpdates(ToolContext ctx)
    {
        var panel = new StackPanel();
        var results = new StackPanel();
        var microsoft = new CheckBox
        {
            Content = "Also ask Microsoft Update, which knows about more drivers",
            IsChecked = true,
            Foreground = Theme.Brush("FgText"),
            Margin = new Thickness(0, 8, 0, 10),
        };
        Button ask = null!;
        ask = Ui.Btn("Ask Windows", () =>
        {
            ask.IsEnabled = false;
            results.Children.Clear();
            results.Children.Add(Ui.Muted("Asking Windows Update. This can take a minute."));
            ctx.Status("Asking Windows Update...");
            bool alsoMicrosoft = microsoft.IsChecked == true;
            // The search goes out over the network, so it runs off the UI thread and the answer
            // is drawn back on it.
            var ui = TaskScheduler.FromCurrentSynchronizationContext();
            Task.Run(() => (Report: WindowsUpdate.Search(alsoMicrosoft), Devices: WindowsUpdate.ProblemDevices()))
                .ContinueWith(t =>
                {
                    ask.IsEnabled = true;
                    Show(results, t.Result.Report, t.Result.Devices);
                    ctx.Status(t.Result.Report.Summary);
                }, ui);
        }, primary: true);
        var open = Ui.Btn("Open Windows Update", () => ctx.Status(WindowsUpdate.OpenWindowsUpdate().detail));
        ask.Margin = new Thickness(0);

        panel.Children.Add(Ui.Muted("Nothing is installed from here. Windows Update does that, and this page opens it for you."));
        panel.Children.Add(microsoft);
        panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12), Children = { ask, open } });
        panel.Children.Add(results);
        return Ui.Scroll(panel);
    }

    static void Show(StackPanel into, UpdateReport report, List<string> devices)
    {
        into.Children.Clear();
        into.Children.Add(Ui.Info(report.Summary, report.Problem != null ? "Warn" : report.Items.Count == 0 ? "Good" : "FgText"));
        // Search already puts the drivers first.
        foreach (var u in report.Items)
        {
            var item = new StackPanel();
            item.Children.Add(new TextBlock { Text = u.Title, Foreground = Theme.Brush("FgHead"), FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            item.Children.Add(Ui.Muted(string.Join("   -   ", new[] { u.Kind, u.Severity, u.Kb, u.SizeText }.Where(s => s.Length > 0))));
            into.Children.Add(Ui.Box(item, 10));
        }
        if (devices.Count == 0) return;
        into.Children.Add(Ui.Info("Devices that are not working properly (" + devices.Count + ")", "Warn"));
        foreach (var d in devices) into.Children.Add(Ui.Muted(d));
    }
}
