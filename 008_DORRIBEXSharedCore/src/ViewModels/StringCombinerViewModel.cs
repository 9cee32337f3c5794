/*
 * Shows a list of strings and, when its view goes away, closes itself with all of them joined into
 * one comma-separated result. Prepare fills the list and texts from a
 * StringCombinerViewModelPrepare. ViewDisappearing builds the joined string and passes it to
 * StringSelectedCommand, which closes the view through the navigation service with that string as
 * the result.
 */
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Helpers;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DORRIBEX.Shared.Core.ViewModels
{
	public class StringCombinerViewModel : BaseViewModel<StringCombinerViewModelPrepare, string>
	{
		readonly BKNavigationService _navigationService;

		public StringCombinerViewModel(IMvxTextProvider textProvider, IMvxNavigationService navigationService) : base(textProvider)
		{
			_navigationService = navigationService as BKNavigationService;
		}

		MvxAsyncCommand<string> _stringSelectedCommand;
		public IMvxAsyncCommand<string> StringSelectedCommand => _stringSelectedCommand ?? (_stringSelectedCommand = new MvxAsyncCommand<string>(StringSelectedAsync));

		string _selectedString;
		public string SelectedString
		{
			get => _selectedString;
			set => SetProperty(ref _selectedString, value);
		}

		string _description;
		public string Description
		{
			get => _description;
			set => SetProperty(ref _description, value);
		}

		public MvxObservableCollection<string> Strings { get; } = new MvxObservableCollection<string>();

		/// <summary>
		/// The list is cleared first so a repeated Prepare does not append to old items. A null
		/// parameter leaves an empty name, null texts and no strings.
		/// </summary>
		public override void Prepare(StringCombinerViewModelPrepare parameter)
		{
			Strings.Clear();

			Name = parameter?.Title ?? "";
			SelectedString = parameter?.SelectedString;
			Description = parameter?.Description;

			if (parameter?.Strings != null)
				Strings.AddRange(parameter.Strings);
		}

		async Task StringSelectedAsync(string selectedString) => await _navigationService.Close(this, selectedString).ConfigureAwait(false);

		/// <summary>
		/// Joins the items with ", ", so ["a", "b"] gives "a, b". The separator is added only once
		/// combined is non-empty, so leading empty items add nothing: ["", "b"] gives "b".
		/// </summary>
		public override void ViewDisappearing()
		{
			var combined = "";

			foreach(string item in Strings) 
			{
				combined += (string.IsNullOrEmpty(combined) ? "": ", ") + item;
            }

			StringSelectedCommand.Execute(combined);
		}
	}

	public class StringCombinerViewModelPrepare
	{
		public string Title { get; set; }
		public IEnumerable<string> Strings { get; set; }
		public string SelectedString { get; set; }
		public string Description { get; set; }
	}
}
