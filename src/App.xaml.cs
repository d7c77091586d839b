using System.Windows;
using Cynoria.Core;

namespace Cynoria;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        // The saved theme is in the resources before the main window asks for its colours.
        Theme.Apply(AppSettings.Load().ThemeName);
        base.OnStartup(e);
    }
}
