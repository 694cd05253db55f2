/*
 * Adapts delegates to ICommand. CanExecuteChanged fires only through RaiseCanExecuteChanged, so
 * the owner must call it whenever the predicate's answer may change.
 */
using System;
using System.Windows.Input;

namespace Infrastructure
{
	/// <summary>
	/// A command that runs a delegate, enabled while the optional predicate allows it.
	/// </summary>
	public class RelayCommand : ICommand
	{
		private readonly Action<object> _execute;
		private readonly Predicate<object> _canExecute;

		public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
		{
			// A null action fails here, at construction, rather than at the first Execute.
			_execute = execute ?? throw new ArgumentNullException(nameof(execute));
			_canExecute = canExecute;
		}

		public event EventHandler CanExecuteChanged;

		public bool CanExecute(object parameter)
		{
			// With no predicate, the command is always enabled.
			return _canExecute == null || _canExecute(parameter);
		}

		public void Execute(object parameter)
		{
			_execute(parameter);
		}

		public void RaiseCanExecuteChanged()
		{
			CanExecuteChanged?.Invoke(this, EventArgs.Empty);
		}
	}
}
