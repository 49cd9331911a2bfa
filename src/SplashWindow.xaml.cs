/*
 * Shows a splash window for three seconds, then opens the main window and closes itself.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace Transportadora_1
{
    public partial class SplashWindow : Window
    {
        public SplashWindow()
        {
            InitializeComponent();

            DispatcherTimer timer = new DispatcherTimer();

            timer.Interval = TimeSpan.FromSeconds(3);
            timer.Tick += Timer_Tick;
            timer.Start();
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            DispatcherTimer timer = sender as DispatcherTimer;
            // Stopping the timer first keeps it from ticking again and opening a second main
            // window.
            timer.Stop();

            MainWindow telaPrincipal = new MainWindow();
            telaPrincipal.Show();

            Close();
        }
    }
}
