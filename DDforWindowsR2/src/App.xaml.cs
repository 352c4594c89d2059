/*
 * Opens the main window once the application has finished starting.
 */
using System.Windows;

namespace DD_for_Windows_R2
{
    public partial class App
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            new MainWindow().Show();
        }
    }
}
