/*
 * Code-behind for the temperature graph control that only loads its XAML layout.
 */
namespace VetDataCapture.DataDisplay
{
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for TemperatureGraphView.xaml
    /// </summary>
    public partial class TemperatureGraphView : UserControl
    {
        public TemperatureGraphView()
        {
            this.InitializeComponent();
        }
    }
}
