/*
 * Base for the single-choice configuration dialogs: the constructor reads the current
 * configuration to preselect an option, and the command, when run, reads it again and saves a copy
 * with only this option replaced. Subclasses supply the option texts and map between an option
 * index and a configuration.
 */
using System.Collections.Generic;
using System.Windows.Input;
using Infrastructure;

namespace VetDataCapture.Configuration
{
	/// <summary>
	/// A choice of one configuration option out of several; the command saves the choice.
	/// </summary>
	internal abstract class ConfigurationOptionViewModel
	{
		private readonly IQueryConfiguration _query;
		private readonly IUpdateConfiguration _update;

		protected ConfigurationOptionViewModel(IQueryConfiguration query, IUpdateConfiguration update, string title, string prompt)
		{
			_query = query;
			_update = update;
			Title = title;
			Prompt = prompt;
			SelectedOption = SelectedIn(query.GetCurrentConfiguration());
			// Rereading at run time keeps changes that other dialogs saved in the meantime.
			Command = new RelayCommand(_ => _update.UpdateConfiguration(WithOption(_query.GetCurrentConfiguration(), SelectedOption)));
		}

		public string Title { get; }
		public string Prompt { get; }
		public abstract IEnumerable<string> Options { get; }
		public int SelectedOption { get; set; }

		protected ICommand Command { get; }

		protected abstract int SelectedIn(ApplicationConfiguration configuration);
		protected abstract ApplicationConfiguration WithOption(ApplicationConfiguration configuration, int option);
	}
}
