using System;
using System.IO;
using System.Windows;

namespace DD_for_Windows_R2
{
    /// <summary>
    /// Shows the content pack's help file, or the built-in help when there is none.
    /// </summary>
    public partial class HelpWindow
    {
        private string HelpFilePath { get; }

        public HelpWindow(string helpFilePath)
        {
            InitializeComponent();
            Title = Properties.Resources.AppName;
            HelpFilePath = helpFilePath;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (File.Exists(HelpFilePath))
            {
                HelpBrowser.Navigate(new Uri(Path.GetFullPath(HelpFilePath)));
            }
            else
            {
                HelpBrowser.NavigateToString(Properties.Resources.DefaultHelp);
            }
        }
    }
}
