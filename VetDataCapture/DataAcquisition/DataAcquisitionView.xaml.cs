namespace VetDataCapture.DataAcquisition
{
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;

    /// <summary>
    /// Interaction logic for DataAcquisitionView.xaml
    /// </summary>
    public partial class DataAcquisitionView : UserControl
    {
        public DataAcquisitionView()
        {
            this.InitializeComponent();

            this.DataContextChanged += this.OnDataContextChanged;
        }

        /// <summary>
        /// Moves the handler from the old view-model to the new one so only the current DataContext
        /// can open the selection dialog.
        /// </summary>
        private void OnDataContextChanged( object sender, DependencyPropertyChangedEventArgs e )
        {
            // Pub-sub pattern. Note that this is technically a memory leak -- the view-model will outlive this view. However, since 
            // its only ever the main view in the window there is no leak..
            if ( e.OldValue is DataAcquisitionViewModel viewModelFromOld )
                viewModelFromOld.MultipleMonitorsDetected -= this.OnMultipleMonitorsDetected;

            if ( e.NewValue is DataAcquisitionViewModel viewModelFromNew )
                viewModelFromNew.MultipleMonitorsDetected += this.OnMultipleMonitorsDetected;
        }

        /// <summary>
        /// Shows the selection dialog modally; it shares this DataContext, so the dialog's choice
        /// is the default collection view's CurrentItem.
        /// </summary>
        private void OnMultipleMonitorsDetected( object sender, System.EventArgs e )
        {
            var monitorSelector = new MonitorSelectionView { DataContext = this.DataContext, WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = Application.Current.MainWindow };
            var result = monitorSelector.ShowDialog();

            // ShowDialog returns a nullable bool, so a dialog closed with no result counts as a
            // cancel.
            if ( result == true )
            {
                var viewModel = this.DataContext as DataAcquisitionViewModel;
                ICollectionView view = CollectionViewSource.GetDefaultView(viewModel.DetectedMonitors);
                viewModel.SelectedMonitor = view.CurrentItem as MonitorInfoViewModel;
            }
            else
            {
                // The user presses 'cancel' -- We need to clear the selection.
                var viewModel = this.DataContext as DataAcquisitionViewModel;
                // The current item is cleared as well as SelectedMonitor so the next time the
                // dialog opens nothing is preselected.
                CollectionViewSource.GetDefaultView( viewModel.DetectedMonitors ).MoveCurrentTo( null );
                viewModel.SelectedMonitor = null;
            }            
        }
    }
}
