/*
 * Code-behind that forwards the list view's selection to RawDataDisplayViewModel and implements
 * select-all and clear by locating that list view itself.
 */
namespace VetDataCapture.DataDisplay
{
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for RawDataDisplayView.xaml
    /// </summary>
    public partial class RawDataDisplayView : UserControl
    {
        public RawDataDisplayView()
        {
            this.InitializeComponent();
        }

        private void OnSelectionChanged( object sender, SelectionChangedEventArgs e )
        {
            var viewModel = this.DataContext as RawDataDisplayViewModel;
            // Nothing to forward to until a RawDataDisplayViewModel is the data context.
            if ( viewModel == null )
                return;

            var control = sender as ListView;
            // A deferred query over the list's live SelectedItems keeping only record view models;
            // the view model stores it, so each later enumeration sees the selection at that
            // moment. It is null when the sender is not a ListView.
            var selected = control?.SelectedItems.OfType<DataRecordViewModel>();
            viewModel.SelectedDataRecordsChanged( selected );
        }

        private void OnSelectAllClick( object sender, RoutedEventArgs e )
        {
            var listView = this.FindRawItemsListView();
            if ( listView == null )
                return;

            listView.SelectAll();
        }

        private void OnClearAllClick( object sender, RoutedEventArgs e )
        {
            var listView = this.FindRawItemsListView();
            if ( listView == null )
                return;

            listView.SelectedItems.Clear();
        }

        /// <summary>
        /// Searches only the direct children of the root Panel and returns the first ListView, or
        /// null if the root is not a Panel or holds none.
        /// </summary>
        private ListView FindRawItemsListView()
        {
            var content = this.Content as Panel;
            if ( content == null )
                return null;

            var children = content.Children;
            if ( children == null )
                return null;


            return children.OfType<ListView>().FirstOrDefault();
        }
    }
}
