using System;
using System.Windows;
using Infrastructure;
using VetDataCapture.Properties;

namespace VetDataCapture.Shell
{
    /// <summary>
    /// The main window; it comes back where it was when the application last closed.
    /// </summary>
    public partial class ShellView : Window
    {
        public ShellView()
        {
            InitializeComponent();
        }

        private void OnSourceInitialized(object sender, EventArgs e)
        {
            this.SetPlacement(Settings.Default.MainWindowPlacement);
        }
    }
}
