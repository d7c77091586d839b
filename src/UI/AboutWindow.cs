using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using Cynoria.Core;

namespace Cynoria.UI;

/// <summary>Name, version and publisher, with the two places the person may be sent.</summary>
public sealed class AboutWindow : Window
{
    public AboutWindow(Window owner)
    {
        Title = "About CYNORIA";
        // CenterOwner places the window over this owner, so the owner must be set.
        Owner = owner;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Background = Theme.Brush("BgHeader");

        var v = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
        var close = Dlg.Primary("Close");
        // Enter closes the window as well as the button.
        close.IsDefault = true;
        close.Click += (_, _) => Close();
        var panel = new StackPanel { Margin = new Thickness(24, 20, 24, 16), MinWidth = 380 };
        panel.Children.Add(new TextBlock { Text = "CYNORIA", FontSize = 22, FontWeight = FontWeights.Bold, Foreground = Theme.Brush("FgHead") });
        panel.Children.Add(Ui.Muted("version " + v));
        panel.Children.Add(Ui.Muted("by " + Links.Publisher));
        panel.Children.Add(Dlg.ButtonRow(Ui.Btn("Web site", () => Links.Open(Links.Website)), Ui.Btn("Free apps", () => Links.Open(Links.FreeApps)), close));
        Content = panel;
    }
}
