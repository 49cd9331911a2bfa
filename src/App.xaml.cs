/*
 * Main starts the app without a XAML entry point: it shows a static splash image that closes on
 * its own once loading ends, then runs App, whose startup opens SplashWindow.
 */
using System.Windows;

namespace Transportadora_1;

public class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var splash = new SplashWindow();
        splash.Show();
    }

    [System.STAThread]
    public static void Main()
    {
        var ecraInicial = new System.Windows.SplashScreen("assets/splash.png");
        ecraInicial.Show(autoClose: true);

        var app = new App();
        app.Run();
    }
}
