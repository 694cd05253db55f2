using System.Reflection;
using System.Windows;

namespace VetDataCapture.About
{
    /// <summary>
    /// Shows the product name, the version and the copyright notice.
    /// </summary>
    public partial class AboutView : Window
    {
        public AboutView()
        {
            InitializeComponent();
            VersionText.Text = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }
    }
}
