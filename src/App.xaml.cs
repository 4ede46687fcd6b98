/*
 * At startup, opens only the splash window, which later creates the main window.
 */
using System.Windows;

namespace Lornero;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var splash = new SplashScreen();
        splash.Show();
    }
}
