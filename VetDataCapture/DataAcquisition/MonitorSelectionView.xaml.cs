namespace VetDataCapture.DataAcquisition
{
    using System.Windows;

    /// <summary>
    /// Lists the monitors found; the one chosen is the collection view's current item.
    /// </summary>
    public partial class MonitorSelectionView : Window
    {
        public MonitorSelectionView()
        {
            this.InitializeComponent();
        }

        private void OnOkClick( object sender, RoutedEventArgs e )
        {
            this.DialogResult = true;
        }

        private void OnCancelClick( object sender, RoutedEventArgs e )
        {
            this.DialogResult = false;
        }
    }
}
