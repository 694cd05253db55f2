using System.Windows;

namespace VetDataCapture.Configuration
{
	/// <summary>
	/// The dialog each configuration view shows: its view model's prompt, options, OK and Cancel.
	/// </summary>
	public partial class ConfigurationDialog : Window
	{
		public ConfigurationDialog()
		{
			InitializeComponent();
		}

		private void OnOkClick(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
		}
	}

	public class DateConfigurationView : ConfigurationDialog
	{
	}

	public class TimeConfigurationView : ConfigurationDialog
	{
	}

	public class TemperatureConfigurationView : ConfigurationDialog
	{
	}
}
