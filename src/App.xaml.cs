using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Animation;

namespace Transportadora_1;

public class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var splash = new SplashWindow();
        splash.Show();
    }

    [System.STAThread()]
    [System.Diagnostics.DebuggerNonUserCode()]
    [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
    public static void Main()
    {
        var sp = new System.Windows.SplashScreen("assets/splash.png");
        sp.Show(autoClose: true);

        var app = new App();
        app.Run();
    }
}
