/*
 * Runs the licence agreement dialog. Accepting sets EulaAccepted in IProgramSettings and sets
 * DialogResult to true. Declining clears the flag and ends the process with exit code 0.
 * ViewDisappeared also exits whenever the flag is still false, so closing the dialog by any other
 * route ends the application too. ShowEulaCommand opens a PDF stored under Resources.
 */
using MvvmCross.Commands;
using MvvmCross.Localization;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Services;
using System;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    public class EULAViewModel : BaseViewModel
    {
        #region Private Properties

        private string _localizableString;
        private bool? _dialogResult;
        private string _title;
        /// <summary>
        /// The commands are created on first access and reused after that.
        /// </summary>
        private MvxCommand _declineEulaCommand;
        private MvxCommand _acceptEulaCommand;
        private MvxCommand _showEulaCommand;
        private readonly IProgramSettings _programSettings;

        #endregion

        #region Public Properties

        public string LocalizableString
        {
            get => _localizableString;
            set => SetProperty(ref _localizableString, value);
        }

        public bool? DialogResult
        {
            get => _dialogResult;
            set => SetProperty(ref _dialogResult, value);
        }

        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        public IMvxCommand DeclineEulaCommand
        {
            get => _declineEulaCommand ?? (_declineEulaCommand = new MvxCommand(DeclineEula));
        }

        public IMvxCommand AcceptEulaCommand
        {
            get => _acceptEulaCommand ?? (_acceptEulaCommand = new MvxCommand(AcceptEula));
        }

        public IMvxCommand ShowEulaCommand
        {
            get => _showEulaCommand ?? (_showEulaCommand = new MvxCommand(OpenEula));
        }

        #endregion

        public EULAViewModel(IProgramSettings programSettings, IMvxTextProvider textProvider)
            : base(textProvider)
        {
            // Looks up the "EULA" text, passing empty strings for the other two lookup arguments.
            _title = TextProvider.GetText("", "", "EULA");
            _programSettings = programSettings;
        }

        /// <summary>
        /// Static and free of instance state, so it can be used without a view model instance.
        /// </summary>
        public static void OpenEula()
        {
            BrowserHelper.OpenLocalUrl(@"Resources/EULA/EULA_BR1748-21.pdf");
        }

        private void DeclineEula()
        {
            _programSettings.EulaAccepted = false;
            // Environment.Exit ends the process here, with exit code 0.
            Environment.Exit(0);
        }

        private void AcceptEula()
        {
            _programSettings.EulaAccepted = true;
            // Setting DialogResult raises a property change that bindings can react to.
            DialogResult = true;
        }

        public override void ViewDisappeared()
        {
            //NOTE: When the user declines EULA, then app will continue if it does not exit upon the dialog being shut down via MainWindow's button/cross
            if (!_programSettings.EulaAccepted) Environment.Exit(0);
            // Reached only when the licence was accepted, because Environment.Exit does not
            // return.
            base.ViewDisappeared();
        }
    }
}
