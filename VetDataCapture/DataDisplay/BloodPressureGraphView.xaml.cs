/*
 * Code-behind that only loads the blood-pressure chart's XAML; the view holds no logic of its own.
 */
namespace VetDataCapture.DataDisplay
{
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for BloodPressureGraphView.xaml
    /// </summary>
    public partial class BloodPressureGraphView : UserControl
    {
        public BloodPressureGraphView()
        {
            this.InitializeComponent();
        }
    }
}
