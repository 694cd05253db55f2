/*
 * Exports the currently selected records. The base class tracks the selection from the hub.
 * Execute asks for a path, writes the adapter's text there, remembers the folder in settings, and
 * reports the outcome on the hub as a status message.
 */
using System;
using System.Diagnostics;
using System.IO;
using TinyMessenger;
using VetDataCapture.DataReporting;
using VetDataCapture.Message;
using VetDataCapture.Properties;

namespace VetDataCapture.DataExport
{
	/// <summary>
	/// Saves the selected records as a .csv file the user chooses; enabled while records are
	/// selected.
	/// </summary>
	internal class ExportCommaSeparatedCommand : SelectedDataDependentCommand
	{
		private readonly ITinyMessengerHub _hub;
		private readonly CsvExportAdapter _adapter;

		public ExportCommaSeparatedCommand(ITinyMessengerHub hub, CsvExportAdapter adapter)
			: base(hub, null)
		{
			_hub = hub;
			_adapter = adapter;
		}

		public override void Execute(object parameter)
		{
			if (!CanExecute(parameter)) return;

			var saveDialog = new Microsoft.Win32.SaveFileDialog
			{
				AddExtension = true,
				FileName = "records.csv",
				DefaultExt = "csv",
				InitialDirectory = Settings.Default.LastCsvExportDirectory,
				Filter = "CSV (*.csv)|*.csv|All Files (*.*)|*.*"
			};
			if (saveDialog.ShowDialog() != true)
			{
				return;
			}

			try
			{
				File.WriteAllText(saveDialog.FileName, _adapter.ToCommaSeparated(SelectedRecords));
				// The folder is remembered only after the write succeeds, so a failed export
				// leaves the starting directory unchanged.
				Settings.Default.LastCsvExportDirectory = Path.GetDirectoryName(saveDialog.FileName);
				Settings.Default.Save();
				_hub.Publish(new StatusSuccessMessage(this, Resources.PdfExportComplete));
			}
			catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
			{
				Trace.WriteLine($"ERROR - unable to export as CSV : {e}");
				_hub.Publish(new StatusErrorMessage(this, e.Message));
			}
		}
	}
}
