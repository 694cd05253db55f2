/*
 * Code-behind for the heart rate graph control; the constructor only builds the layout from its
 * markup.
 */
namespace VetDataCapture.DataDisplay
{
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for HeartRateGraphView.xaml
    /// </summary>
    public partial class HeartRateGraphView : UserControl
    {
        public HeartRateGraphView()
        {
            this.InitializeComponent();
        }
    }
}
