/*
 * Shows a list of strings along with a SerialBandsMode and a CenterSpectrumViewModel, and returns
 * a single string when closed. Prepare copies the parameter's strings into both Strings and
 * OriginalStrings and stores the title, selection, description and mode. The save and cancel
 * commands both only close the view. The result is sent from ViewDisappearing through
 * StringSelectedCommand: null unless Save was set, or all Strings joined with ", " after a save.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;

namespace DORRIBEX.Shared.Core.ViewModels
{
    /// <summary>
    /// The prepare object is the input, and the joined string, or null, is the result returned to
    /// the caller.
    /// </summary>
    public class SerialBandsSelectorViewModel : BaseViewModel<SerialBandsSelectorViewModelPrepare, string>
    {
        private readonly BKNavigationService _navigationService;

        private MvxAsyncCommand<string> _stringSelectedCommand;
        public IMvxAsyncCommand<string> StringSelectedCommand => _stringSelectedCommand ??
            (_stringSelectedCommand = new MvxAsyncCommand<string>(StringSelectedAsync));

        #region Properties

        private MvxCommand _saveAndNavigateBackCommand;
        public ICommand SaveAndNavigateBackCommand => _saveAndNavigateBackCommand ??= new MvxCommand(SaveAndNavigateBack);
        private MvxCommand _cancelCommand;
        public ICommand CancelCommand => _cancelCommand ??= new MvxCommand(Cancel);

        private bool Save;

        private void SaveAndNavigateBack()
        {
            // Save is set before closing so that ViewDisappearing, which runs on close, sends the
            // joined list instead of null.
            Save = true;
            ((MvxNavigationService)_navigationService).Close(this);
        }


        /// <summary>
        /// Save stays false, so ViewDisappearing returns null as the result.
        /// </summary>
        private void Cancel()
        {
            ((MvxNavigationService)_navigationService).Close(this);
        }



        private string _selectedString;
        public string SelectedString
        {
            get => _selectedString;
            set => SetProperty(ref _selectedString, value);
        }

        private string _description;
        public string Description
        {
            get => _description;
            set => SetProperty(ref _description, value);
        }

        
        private CenterSpectrumViewModel _spectrumViewModel;
        /// <summary>
        /// Built through the IoC container on first access and reused from then on.
        /// </summary>
        public CenterSpectrumViewModel SpectrumViewModel => _spectrumViewModel ??= Mvx.IoCProvider.IoCConstruct<CenterSpectrumViewModel>();

        public SerialBandsModes SerialBandsMode { get; set; }
        /// <summary>
        /// Strings is the list that is shown and joined on save, while OriginalStrings keeps the
        /// values as they were passed in.
        /// </summary>
        public MvxObservableCollection<string> Strings { get; } = new MvxObservableCollection<string>();
        public MvxObservableCollection<string> OriginalStrings { get; } = new MvxObservableCollection<string>();

        #endregion

        #region Constructors

        public SerialBandsSelectorViewModel(IMvxTextProvider textProvider, IMvxNavigationService navigationService) : base(textProvider)
        {
            _navigationService = navigationService as BKNavigationService;
        }

        #endregion

        #region Methods

        public override void Prepare(SerialBandsSelectorViewModelPrepare parameter)
        {
            Strings.Clear();
            OriginalStrings.Clear();
            Name = parameter?.Title ?? "";
            SelectedString = parameter?.SelectedString;
            Description = parameter?.Description;
            // A null parameter gives the enum's default mode.
            SerialBandsMode = parameter?.SerialBandsMode ?? default;

            // Both collections get the same items, and a null list leaves both empty.
            if (parameter?.Strings is { })
            {
                OriginalStrings.AddRange(parameter.Strings);
                Strings.AddRange(parameter.Strings);
            }
        }

        /// <summary>
        /// Closes with the given string as the navigation result, which ViewDisappearing relies on
        /// for both outcomes.
        /// </summary>
        private async Task StringSelectedAsync(string selectedString)
        {
            await _navigationService.Close(this, selectedString).ConfigureAwait(false);
        }

        public override void ViewDisappearing()
        {
            // Any way of closing other than SaveAndNavigateBack returns null.
            if(!Save)
                StringSelectedCommand.Execute(null);
            else
            {
                // For the strings "a", "b" and "c" this gives "a, b, c", and an empty list gives
                // "". The separator is added only once the text built so far is non-empty.
                var all = "";
                foreach (var s in Strings)
                    all += $"{(string.IsNullOrEmpty(all)? "" : ", ")}{s}";

                StringSelectedCommand.Execute(all);
            }
        }

        #endregion
    }

    
    
    /// <summary>
    /// Carries the input for SerialBandsSelectorViewModel.Prepare. A null Strings leaves both lists
    /// empty.
    /// </summary>
    public class SerialBandsSelectorViewModelPrepare
    {
        public string Title { get; set; }
        public IEnumerable<string> Strings { get; set; }
        public string SelectedString { get; set; }
        public string Description { get; set; }
        public SerialBandsModes SerialBandsMode { get; set; }
    }
}
