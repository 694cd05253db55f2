/*
 * Keeps the latest selection published on the hub and is enabled while that selection is
 * non-empty. Each message replaces the selection and raises CanExecuteChanged, so bound controls
 * query again. Subclasses read SelectedRecords.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using TinyMessenger;
using VetDataCapture.DataDisplay;
using VetDataCapture.Message;

namespace VetDataCapture.DataReporting
{
	/// <summary>
	/// Runs an action; enabled while at least one record is selected.
	/// </summary>
	internal class SelectedDataDependentCommand : ICommand
	{
		private readonly Action<object> _execute;
		private IEnumerable<DataRecordViewModel> _selectedRecords = Enumerable.Empty<DataRecordViewModel>();

		public event EventHandler CanExecuteChanged;

		public SelectedDataDependentCommand(ITinyMessengerHub hub, Action<object> execute)
		{
			_execute = execute;
			hub.Subscribe<SelectedDataRecordsChangedMessage>(message =>
			{
				// A message with null content is treated as an empty selection.
				_selectedRecords = message.Content ?? Enumerable.Empty<DataRecordViewModel>();
				CanExecuteChanged?.Invoke(this, EventArgs.Empty);
			});
		}

		protected IEnumerable<DataRecordViewModel> SelectedRecords => _selectedRecords;

		public bool CanExecute(object parameter)
		{
			return _selectedRecords.Any();
		}

		public virtual void Execute(object parameter)
		{
			// This guards calls made directly, not through a bound control that checks CanExecute
			// first.
			if (!CanExecute(parameter)) return;

			_execute(parameter);
		}
	}
}
