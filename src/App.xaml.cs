/*
 * Starts the application by creating and showing MainWindow after base startup handling.
 */
using System.Windows;

namespace DorveFen
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            var window = new MainWindow();
            window.Show();
        }
    }
}
