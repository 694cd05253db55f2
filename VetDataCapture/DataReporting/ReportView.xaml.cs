/*
 * Shows a vital-signs report in a document viewer and lets the user print it or save it as PDF. A
 * FlowDocument resource is filled from the ReportViewModel in DataContext, with chart blocks at
 * the top and a data table at the end, and checkbox handlers add or remove those blocks. Every
 * change goes through RegenerateReport. It paginates the flow document with the view model's
 * header into an in-memory XPS package registered in PackageStore under a fixed pack URI, then
 * shows that package's first fixed document. Printing sends that same fixed document to the chosen
 * printer, and PDF export re-creates the package and converts it by looking it up under the same
 * URI.
 */
using Infrastructure;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Xps.Packaging;
using PdfSharp.Xps;
using VetDataCapture.DataDisplay;
using VetDataCapture.Properties;

namespace VetDataCapture.DataReporting
{
    public partial class ReportView
    {
        private const string _areChartsShownPropertyName = nameof(ReportViewModel.AreChartsShown);

        /// <summary>
        /// The single FlowDocument that every block edit and regeneration works on; because it is
        /// fetched once, charts and the data table added to it persist across regenerations.
        /// </summary>
        private readonly FlowDocument _theReport;

        public ReportView()
        {
            InitializeComponent();

            // The view needs a FlowDocument resource keyed "reportBody"; TryFindResource yields
            // null when the key is absent, and the as-cast yields null for any other type.
            _theReport = TryFindResource("reportBody") as FlowDocument;

            DataContextChanged += OnDataContextChanged;
            Loaded += OnLoaded;
            // The commands call the same methods as the click handlers, so bound commands and
            // button clicks behave alike.
            SaveAsPdfCommand = new RelayCommand(_ => SaveReportAsPdf());
            PrintReportCommand = new RelayCommand(_ => PrintReport());
        }

        public ICommand SaveAsPdfCommand { get; }
        public ICommand PrintReportCommand { get; }

        /// <summary>
        /// Subscribes to the new DataContext's change notifications, and OnClosing removes that
        /// handler; a DataContext that doesn't implement INotifyPropertyChanged is simply not
        /// watched.
        /// </summary>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Not bothering with changes, assuming once passed to the view via Binding it will not change.
            if (!(DataContext is INotifyPropertyChanged data))
            {
                return;
            }

            data.PropertyChanged += OnDataContextPropertyChanged;
        }

        /// <summary>
        /// Builds a fresh XPS rendering of the report and puts it in the viewer, with wait cursors
        /// on both the view and the viewer while it runs; the finally block restores the earlier
        /// cursors even if generation throws. Pass the print dialog when printing so the layout
        /// uses that dialog's page area.
        /// </summary>
        private void RegenerateReport(PrintDialog printDialog = null)
        {
            Cursor oldCursor = Cursor;
            Cursor oldViewerCursor = viewer.Cursor;
            try
            {
                Cursor = Cursors.Wait;
                viewer.Cursor = Cursors.Wait;

                XpsDocument report = CreateReportAsXpsDocument(printDialog);
                // Shows the first fixed document of the sequence just written; passing true forces
                // it to be read from the new package rather than from a cached copy.
                viewer.Document = (IDocumentPaginatorSource) report.GetFixedDocumentSequence().References[0].GetDocument(true);
            }
            finally
            {
                viewer.Cursor = oldViewerCursor;
                Cursor = oldCursor;
            }
        }

        private XpsDocument CreateReportAsXpsDocument(PrintDialog printDialog = null)
        {
            // An infinite column width keeps the FlowDocument to one column spanning the page,
            // instead of WPF splitting a wide page into several columns.
            _theReport.ColumnWidth = double.PositiveInfinity;
            // Bindings inside the report resolve against the same view model that the view shows.
            _theReport.DataContext = DataContext;
            // The print dialog the user chose in supplies the printable area when printing; else a
            // fresh PrintDialog supplies the default printer's, so the on-screen and PDF layout
            // follows that printer's page size.
            var dialog = printDialog ?? new PrintDialog();
            _theReport.PageWidth = dialog.PrintableAreaWidth;
            _theReport.PageHeight = dialog.PrintableAreaHeight;
            // The paginator receives the view model's Header, so DataContext has to be a
            // ReportViewModel here; for anything else the cast gives null and reading Header
            // throws.
            var paginator = new HeaderFooterPaginator<HeaderViewModel, FooterViewModel>(1, _theReport, (DataContext as ReportViewModel).Header);

            // Each call opens a new package on its own MemoryStream; the registration below
            // replaces the previous one rather than writing into it.
            var package = Package.Open(new MemoryStream(), FileMode.Create, FileAccess.ReadWrite);
            Uri memoryPackageUri = new Uri("pack://temp.xps");

            // WPF does schenanigans like delaying setting the DataContext on all fields of a window until the window is shown,
            // and the XpsDocumentWriter interacts with the dispatcher which can cause a race condition where writing the document
            // to memory occurs before the DataContext is properly bound to the text in the report.
            FlushDispatcher();

            // Hook into WPF's memory-based package handling using a temporary URI for an in-memory package.
            // Note that packages are stateful, so this memory package contains only one XPS document fixed at this instance's DataContext.
            PackageStore.RemovePackage(memoryPackageUri);
            // AddPackage does not accept a URI that is already registered, so the RemovePackage
            // call above must come first on every regeneration after the first.
            PackageStore.AddPackage(memoryPackageUri, package);
            // Flushes again after registering the package and before the XpsDocument is opened on
            // it.
            FlushDispatcher();

            var memoryXpsDocument = new XpsDocument(package, CompressionOption.NotCompressed, memoryPackageUri.ToString());
            var writer = XpsDocument.CreateXpsDocumentWriter(memoryXpsDocument);
            // Writing runs the whole report through the header/footer paginator into the package
            // before returning.
            writer.Write(paginator);

            return memoryXpsDocument;
        }

        private void OnDataContextPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// Order matters: charts are inserted at the top and the data table is appended at the end,
        /// then a single regeneration renders both.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            AddChartsToReport();
            AddDataToReport();
            RegenerateReport();
        }

        private void OnPrintClick(object sender, RoutedEventArgs e)
        {
            PrintReport();
        }

        /// <summary>
        /// Only a dialog result of true continues; cancelling or closing the dialog prints nothing.
        /// </summary>
        private void PrintReport()
        {
            var printDialog = new PrintDialog();

            var userPrintedReport = printDialog.ShowDialog();
            if (userPrintedReport != true)
            {
                return;
            }

            try
            {
                // The message is shown while the report is regenerated and printed, and the
                // finally block collapses it again even if printing throws.
                PrintingMessage.Visibility = Visibility;
                _theReport.PageWidth = printDialog.PrintableAreaWidth;
                _theReport.PageHeight = printDialog.PrintableAreaHeight;
                // Regenerating with the chosen dialog lays the pages out for that printer's
                // printable area; the viewer's freshly produced document is then printed, so the
                // printout matches the preview.
                RegenerateReport(printDialog);
                printDialog.PrintDocument(viewer.Document.DocumentPaginator, "Vital Signs Report");
            }
            finally
            {
                PrintingMessage.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Data-table checkbox: checked rebuilds the table, unchecked removes it, and the viewer is
        /// regenerated in both cases.
        /// </summary>
        private void OnChecked(object sender, RoutedEventArgs e)
        {
            if (((CheckBox) sender).IsChecked==true)
            {
                AddDataToReport();
            }
            else
            {
                RemoveDataFromReport();
            }

            RegenerateReport();
        }

        /// <summary>
        /// Removes any existing table first, so repeated calls leave exactly one; with no
        /// ReportViewModel, no RawData or no records to report, the report ends up with no table at
        /// all.
        /// </summary>
        private void AddDataToReport()
        {
            RemoveDataFromReport();

            var dataRecords = (DataContext as ReportViewModel)?.RawData?.DataRecordsToReport ?? Enumerable.Empty<DataRecordViewModel>();
            if (!dataRecords.Any())
            {
                return;
            }

            // The table is appended after all other blocks, so it follows the charts.
            _theReport.Blocks.Add(CreateDataTable(dataRecords));
        }

        private Table CreateDataTable(IEnumerable<DataRecordViewModel> dataRecords)
        {
            // The name "DataTable" is how RemoveDataFromReport finds the table later; the first
            // row group holds the header row and the second holds the data rows.
            var dataTable = new Table
            {
                Name = "DataTable",
                FontSize = 9,
                LineHeight = 18,
                CellSpacing = 0,
                RowGroups = {CreateHeaderRow()}
            };

            var dataRowGroup = CreateDataRowGroup(dataRecords);
            dataTable.RowGroups.Add(dataRowGroup);

            return dataTable;
        }

        private TableRowGroup CreateHeaderRow()
        {
            // The header goes through the same row builder as the data rows, so its cells span the
            // same columns.
            var headerRow = CreateTableRow("Date", "Time", "SYS", "DIA", "MAP", "HR", "SpO2%", "Temp", "Error", "Comment");
            headerRow.Background = Brushes.AliceBlue;

            return new TableRowGroup
            {
                Rows = {headerRow}
            };
        }

        /// <summary>
        /// Every row uses the same cell sequence: each value sits in a text cell with a fixed
        /// ColumnSpan, followed by empty one-column spacer cells. That gives 52 grid columns per
        /// row: date 3+2, time 3+2, each of the three pressures 2+1, heart rate, SpO2 and temp 2+1
        /// each, error 6+5, comment 7+5, plus one closing cell. Keeping this sequence identical
        /// keeps header and data columns aligned. Text cells carry only top and bottom borders, so
        /// the first and last cells add the box's left and right edges.
        /// </summary>
        private TableRow CreateTableRow(string date, string time, string systolic, string diastolic, string map, string heartRate, string spO2, string temp, string error, string comment)
        {
            var row = new TableRow();

            var dateCell = CreateTextCell(date, 3);
            // Set the border on the left edge of the table when processing the first cell
            dateCell.BorderThickness = new Thickness(1, 1, 0, 1);
            row.Cells.Add(dateCell);
            row.Cells.Add(CreateSpacerCell());
            row.Cells.Add(CreateSpacerCell());

            row.Cells.Add(CreateTextCell(time, 3));
            row.Cells.Add(CreateSpacerCell());
            row.Cells.Add(CreateSpacerCell());

            row.Cells.Add(CreateTextCell(systolic, 2));
            row.Cells.Add(CreateSpacerCell());
            row.Cells.Add(CreateTextCell(diastolic, 2));
            row.Cells.Add(CreateSpacerCell());
            row.Cells.Add(CreateTextCell(map, 2));
            row.Cells.Add(CreateSpacerCell());

            row.Cells.Add(CreateTextCell(heartRate, 2));
            row.Cells.Add(CreateSpacerCell());

            row.Cells.Add(CreateTextCell(spO2, 2));
            row.Cells.Add(CreateSpacerCell());

            row.Cells.Add(CreateTextCell(temp, 2));
            row.Cells.Add(CreateSpacerCell());

            row.Cells.Add(CreateTextCell(error, 6));
            row.Cells.Add(CreateSpacerCell());
            row.Cells.Add(CreateSpacerCell());
            row.Cells.Add(CreateSpacerCell());
            row.Cells.Add(CreateSpacerCell());
            row.Cells.Add(CreateSpacerCell());

            row.Cells.Add(CreateTextCell(comment, 7));
            row.Cells.Add(CreateSpacerCell());
            row.Cells.Add(CreateSpacerCell());
            row.Cells.Add(CreateSpacerCell());
            row.Cells.Add(CreateSpacerCell());
            row.Cells.Add(CreateSpacerCell());

            // Terminate the right edge of the table with a box
            TableCell commentCell = CreateSpacerCell();
            commentCell.BorderThickness = new Thickness(0, 1, 1, 1);
            row.Cells.Add(commentCell);

            return row;
        }

        /// <summary>
        /// Spacer cells use the default span of one. The 1-unit top and bottom borders draw a line
        /// above and below each row, with no vertical separators.
        /// </summary>
        private static TableCell CreateTextCell(string content, int columnSpan = 1)
        {
            return new TableCell(new Paragraph(new Run(content)))
            {
                BorderBrush = Brushes.Black,
                BorderThickness = new Thickness(0d, 1d, 0d, 1d),
                ColumnSpan = columnSpan,
            };
        }

        private static TableCell CreateSpacerCell()
        {
            return CreateTextCell("");
        }

        /// <summary>
        /// Rows are ordered newest first by Timestamp. Select is lazy, so each row is created as
        /// the foreach adds it.
        /// </summary>
        private TableRowGroup CreateDataRowGroup(IEnumerable<DataRecordViewModel> dataRecords)
        {
            var dataRows = dataRecords.OrderByDescending(r => r.Timestamp)
                .Select(r => CreateTableRow(r.Date, r.Time, r.Systolic, r.Diastolic, r.MeanArterialPressure, r.HeartRate, r.OxygenSaturation, r.Temperature, r.Error, r.Comment));
            var newRowGroup = new TableRowGroup();
            foreach (TableRow dataRow in dataRows)
            {
                newRowGroup.Rows.Add(dataRow);
            }

            return newRowGroup;
        }

        /// <summary>
        /// Formats the numeric readings with the current culture before delegating to the string
        /// overload, so numerals follow the user's locale; temperature, error and comment pass
        /// through unchanged.
        /// </summary>
        private TableRow CreateTableRow(string date, string time, int systolic, int diastolic, int map, int heartRate, int spO2, string temp, string error, string comment)
        {
            return CreateTableRow(date, time,
                systolic.ToString(System.Globalization.CultureInfo.CurrentCulture),
                diastolic.ToString(System.Globalization.CultureInfo.CurrentCulture),
                map.ToString(System.Globalization.CultureInfo.CurrentCulture),
                heartRate.ToString(System.Globalization.CultureInfo.CurrentCulture),
                spO2.ToString(System.Globalization.CultureInfo.CurrentCulture),
                temp, error, comment);
        }

        private void RemoveDataFromReport()
        {
            // Matches blocks by name, ignoring case. ToList copies the matches first, because
            // removing from Blocks while enumerating it would fail.
            _theReport.Blocks.Where(b => string.Equals(b.Name, "DataTable", StringComparison.OrdinalIgnoreCase)).ToList().ForEach(v => { _theReport.Blocks.Remove(v); });
        }

        /// <summary>
        /// Detaches the handler attached in OnDataContextChanged, so the view model keeps no
        /// reference back to this closing view.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (DataContext is INotifyPropertyChanged data)
            {
                data.PropertyChanged -= OnDataContextPropertyChanged;
            }

            base.OnClosing(e);
        }

        /// <summary>
        /// Synchronously invokes a no-op at ApplicationIdle priority, which blocks until every
        /// operation queued at a higher priority has run, such as pending data binding and layout.
        /// It uses the calling thread's dispatcher, so it must run on the UI thread.
        /// </summary>
        private static void FlushDispatcher()
        {
            Dispatcher.CurrentDispatcher.Invoke(DispatcherPriority.ApplicationIdle, new DispatcherOperationCallback(DummyCallback), null);
        }

        private static object DummyCallback(object arg)
        {
            return null;
        }

        /// <summary>
        /// Each chart is inserted before the current first block, so the last one inserted ends up
        /// on top. The final order is blood pressure, SpO2, temperature, heart rate, then the
        /// existing blocks. Existing charts are removed first, so adding twice does not duplicate
        /// them.
        /// </summary>
        private void AddChartsToReport()
        {
            RemoveChartsFromReport();
            _theReport.Blocks.InsertBefore(_theReport.Blocks.FirstBlock, CreateHeartRateChart());
            _theReport.Blocks.InsertBefore(_theReport.Blocks.FirstBlock, CreateTemperatureChart());
            _theReport.Blocks.InsertBefore(_theReport.Blocks.FirstBlock, CreateSpO2Chart());
            _theReport.Blocks.InsertBefore(_theReport.Blocks.FirstBlock, CreateBloodPressureChart());
        }

        private void RemoveChartsFromReport()
        {
            RemoveNamedBlockFromReport("BloodPressureGraph");
            RemoveNamedBlockFromReport("SpO2Graph");
            RemoveNamedBlockFromReport("TemperatureGraph");
            RemoveNamedBlockFromReport("HeartRateGraph");
        }

        /// <summary>
        /// Uses the same case-insensitive name match as RemoveDataFromReport; a name with no
        /// matching block removes nothing.
        /// </summary>
        private void RemoveNamedBlockFromReport(string name)
        {
            _theReport.Blocks.Where(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase)).ToList().ForEach(v => { _theReport.Blocks.Remove(v); });
        }

        /// <summary>
        /// Each chart builder casts DataContext to ReportViewModel and binds a graph view to the
        /// matching GraphData series. The container's Name is what RemoveChartsFromReport searches
        /// for, so the two sets of names must stay in step. The blood pressure graph is 192 high
        /// and the other three are 144.
        /// </summary>
        private BlockUIContainer CreateBloodPressureChart()
        {
            var parent = (ReportViewModel) DataContext;
            return new BlockUIContainer(new BloodPressureGraphView
            {
                DataContext = parent.GraphData.BloodPressure,
                Height = 192,
                Margin = new Thickness(0, 8, 0, 8)
            })
            {
                Name = "BloodPressureGraph"
            };
        }

        private BlockUIContainer CreateSpO2Chart()
        {
            var parent = (ReportViewModel) DataContext;
            return new BlockUIContainer(new OxygenSaturationGraphView
            {
                DataContext = parent.GraphData.OxygenSaturation,
                Height = 144,
                Margin = new Thickness(0, 8, 0, 8)
            })
            {
                Name = "SpO2Graph"
            };
        }

        private BlockUIContainer CreateTemperatureChart()
        {
            var parent = (ReportViewModel) DataContext;
            return new BlockUIContainer(new TemperatureGraphView
            {
                DataContext = parent.GraphData.Temperature,
                Height = 144,
                Margin = new Thickness(0, 8, 0, 8)
            })
            {
                Name = "TemperatureGraph"
            };
        }

        private BlockUIContainer CreateHeartRateChart()
        {
            var parent = (ReportViewModel) DataContext;
            return new BlockUIContainer(new HeartRateGraphView
            {
                DataContext = parent.GraphData.HeartRate,
                Height = 144,
                Margin = new Thickness(0, 8, 0, 8)
            })
            {
                Name = "HeartRateGraph"
            };
        }

        /// <summary>
        /// Charts checkbox: checked re-inserts all four charts at the top, unchecked removes them,
        /// and the viewer is regenerated in both cases.
        /// </summary>
        private void OnIncludeChartsClick(object sender, RoutedEventArgs e)
        {
            if (((CheckBox) sender).IsChecked==true)
            {
                AddChartsToReport();
            }
            else
            {
                RemoveChartsFromReport();
            }

            RegenerateReport();
        }

        private void OnPdfClick(object sender, RoutedEventArgs e)
        {
            SaveReportAsPdf();
        }

        /// <summary>
        /// Starts from the application's base directory and switches to the saved last PDF export
        /// directory when reading that setting succeeds; any exception from the read is traced and
        /// the base directory is kept.
        /// </summary>
        private void SaveReportAsPdf()
        {
            var lastExportDirectory = AppDomain.CurrentDomain.BaseDirectory;
            try
            {
                lastExportDirectory = Settings.Default.LastPdfExportDirectory;
            }
            catch (Exception ex)
            {
                Trace.WriteLine( $"Exception encountered while fetching previous CSV export directory. Defaulting to current directory. {ex}");
            }

            PromptUserForSaveLocationAndSaveReport(lastExportDirectory);
        }

        /// <summary>
        /// Only an accepted dialog saves anything. The chosen file's folder is written to the
        /// settings before export, so the next export starts there even if conversion then fails.
        /// </summary>
        private void PromptUserForSaveLocationAndSaveReport(string defaultDirectory)
        {
            var saveDialog = new Microsoft.Win32.SaveFileDialog
            {
                AddExtension = true,
                FileName = "report.pdf",
                DefaultExt = "pdf",
                InitialDirectory = defaultDirectory,
                Filter = "PDF (*.pdf)|*.pdf|All Files (*.*)|*.*",
                Title = "Save Report as PDF"
            };

            var userAcceptedSaveLocation = saveDialog.ShowDialog();
            if (userAcceptedSaveLocation == true)
            {
                Settings.Default.LastPdfExportDirectory = Path.GetDirectoryName(saveDialog.FileName);
                Settings.Default.Save();

                SavePdfDocument(saveDialog.FileName);
            }
        }

        /// <summary>
        /// Regenerates the report so a fresh package is registered under the pack URI used below,
        /// then converts it with PdfSharp.Xps. Conversion errors, including lack of write access to
        /// the target path, are traced and shown in a message box instead of propagating.
        /// </summary>
        private void SavePdfDocument(string pathToSaveLocation)
        {
            CreateReportAsXpsDocument(); // Handles priming PackageStore for the XPS to PDF conversion below.
            FlushDispatcher(); // Again, an implementation detail of XpsToPdfSharp interop.
            try
            {
                // The URI here must match the one in CreateReportAsXpsDocument; GetPackage returns
                // the package just registered, cast to ZipPackage for the PdfSharp.Xps reader.
                XpsConverter.ConvertXpsToPdf(PdfSharp.Xps.XpsModel.XpsDocument.Open(PackageStore.GetPackage(new Uri("pack://temp.xps")) as ZipPackage), pathToSaveLocation);
            }
            catch (Exception e)
            {
                Trace.WriteLine($"Error saving PDF {e}");
                MessageBox.Show("Error encountered attempting to export to PDF. Please ensure you have access to the location and try again.", 
                    "Unable to save PDF", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }
    }
}
