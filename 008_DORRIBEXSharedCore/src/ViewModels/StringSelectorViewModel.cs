/*
 * Lets a view pick one string from a list and closes with that choice as its result. Prepare loads
 * the title, current selection, description and list from a StringSelectorViewModelPrepare.
 * StringSelectedCommand passes the chosen string to the navigation service's Close, which hands it
 * back as the result.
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
	public class StringSelectorViewModel : BaseViewModel<StringSelectorViewModelPrepare, string>
	{
		readonly BKNavigationService _navigationService;
		public StringSelectorViewModel(IMvxTextProvider textProvider, IMvxNavigationService navigationService) : base(textProvider)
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
		/// Clearing before loading keeps the list from growing when Prepare runs again. With a null
		/// parameter the name becomes empty and the list stays empty.
		/// </summary>
		public override void Prepare(StringSelectorViewModelPrepare parameter)
		{
			Strings.Clear();

			Name = parameter?.Title ?? "";
			SelectedString = parameter?.SelectedString;
			Description = parameter?.Description;


			if (parameter?.Strings != null)
				Strings.AddRange(parameter.Strings);
		}


		async Task StringSelectedAsync(string selectedString) => await _navigationService.Close(this, selectedString).ConfigureAwait(false);
	}
}
