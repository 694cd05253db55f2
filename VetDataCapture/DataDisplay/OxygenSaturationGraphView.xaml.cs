using System.Windows;
using System.Windows.Controls;

namespace VetDataCapture.DataDisplay {
	/// <summary>
	/// Interaction logic for OxygenSaturationGraphView.xaml
	/// </summary>
	public partial class OxygenSaturationGraphView : UserControl {
		/// <summary>
		/// The visual content comes from the XAML loaded by InitializeComponent.
		/// </summary>
		public OxygenSaturationGraphView() {
            InitializeComponent();
		}

	}
}
