/*
 * Builds the Settings screen as a table of five tappable rows, each in its own section: app
 * details, units, auto-transfer, theme and help. InitializeList reads the current theme and
 * auto-transfer mode from the project service, localizes them and puts them in the rows' detail
 * text, then replaces the whole Actions list. Each row's command is created lazily on first access
 * and navigates to one destination view model. EditAppThemeDetail repeats that build and raises a
 * change notification for Actions, so a bound table can show a changed setting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Input;
using Cheesebaron.MvxPlugins.Settings;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using Newtonsoft.Json;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;

namespace DORRIBEX.Shared.Core.ViewModels
{
    /// <summary>
    /// Each row is a GenericActionViewModel placed by Section and Row; the base class presumably
    /// renders Actions as a grouped table.
    /// </summary>
    public sealed class SettingsViewModel : GenericTableMenuViewModel
    {
        private readonly IMvxNavigationService _navigationService;
        private readonly IAppDetails _appDetails;
        private readonly IMvxTextProvider _textProvider;
        private readonly IProjectService _projectService;
        private readonly ISettings _settings;
        private string _selectedString;
        private string _selectedAutoTransferModeString;
        /// <summary>
        /// Command fields stay null until the matching property is first read, and then hold one
        /// MvxCommand reused on every later read.
        /// </summary>
        private MvxCommand _goToAboutCommand;
        private MvxCommand _goToDebugCommand;
        private MvxCommand _goTohemeSelectorCommand;
        private MvxCommand _goToHelpCommand;
        private MvxCommand _goToUnitsCommand;
        private MvxCommand _goToAutoTransferCommand;

        public IMultiWebXiService WebXIService { get; }

        public ICommand GoToAboutCommand =>
            _goToAboutCommand ?? (_goToAboutCommand = new MvxCommand(DoGoToAboutCommand));

        public ICommand GoToDebugCommand =>
            _goToDebugCommand ?? (_goToDebugCommand = new MvxCommand(GoToDebug));

        public ICommand GoToThemeSelectorCommand =>
            _goTohemeSelectorCommand ?? (_goTohemeSelectorCommand = new MvxCommand(GoToThemeSelector));

        public ICommand GoToHelpCommand =>
            _goToHelpCommand ?? (_goToHelpCommand = new MvxCommand(GoToHelp));

        public ICommand GoToUseUnitsCommand =>
            _goToUnitsCommand ?? (_goToUnitsCommand = new MvxCommand(GoToUnits));

        public ICommand GoToAutoTransferCommand =>
            _goToAutoTransferCommand ?? (_goToAutoTransferCommand = new MvxCommand(GoToAutoTransfer));

        public SettingsViewModel(
            IMvxTextProvider textProvider,
            IAppDetails details,
            IMvxNavigationService navigationService,
            IMultiWebXiService webXIService,
            IProjectService projectService,
            ISettings settings)
            : base(textProvider)
        {
            WebXIService = webXIService;
            _navigationService = navigationService;
            _appDetails = details;
            _textProvider = textProvider;
            _projectService = projectService;
            _settings = settings;

            // The indexer on this looks up a localized string by key, so the screen title is the
            // translation of "Settings" and not the literal key.
            Name = this["Settings"];

            // The list is built once here, so the rows exist before any view binds to Actions.
            InitializeList();
        }

        /// <summary>
        /// Rebuilds every row, not just the theme row, because the list is recreated from scratch.
        /// The explicit RaisePropertyChanged("Actions") lets bindings pick up the new list
        /// reference.
        /// </summary>
        public void EditAppThemeDetail()
        {
            InitializeList();
            RaisePropertyChanged("Actions");
        }

        private void InitializeList()
        {
            // Replaced by the switch below on every path, so the empty string is never used.
            string imageUriString = string.Empty;

            // This logic determines the text to place in the AppTheme row's detail text
            _selectedString = _textProvider.GetText("", "", _projectService.GetAppTheme().ToString());
            // The lookup key is "AutoTransfer" followed by the mode's enum name, so each
            // auto-transfer mode needs its own localized entry under that combined key.
            _selectedAutoTransferModeString = _textProvider.GetText("", "", "AutoTransfer" + _projectService.GetAutoTransferMode().ToString());

            // A null _appDetails makes the switch value null, which falls to the default case.
            // Noise and the default case choose the same icon, so only Enviro gets a different
            // one.
            switch (_appDetails?.BkApplication)
            {
                case BkApplication.Enviro: imageUriString = "EnviroSettingsIcon"; break;
                case BkApplication.Noise: imageUriString = "NoisePartnerSettingsIcon"; break;
                default: imageUriString = "NoisePartnerSettingsIcon"; break;
            }

            // ProductVersion may carry a '+' suffix after the numeric version; plusIndex is -1
            // when there is none.
            string productVersion = FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location).ProductVersion;
            int plusIndex = productVersion.IndexOf('+');

            // Each row sits alone in its own section, numbered 0 to 4 in display order, always at
            // Row 0.
            Actions = new List<GenericActionViewModel>
            {
                new GenericActionViewModel
                {
                    Section = 0,
                    Row = 0,
                    Text = this[_appDetails?.AppNameTag ?? "None"],
                    Command = GoToAboutCommand,
                    DetailedText = string.Format(this["AppDetails"], plusIndex < 0 ? productVersion : productVersion.Substring(0, Math.Min(productVersion.Length, plusIndex + 7))),
                    IsLongDetailed = true,
                    Image = imageUriString
                },
                new GenericActionViewModel
                {
                    Section = 1,
                    Row = 0,
                    Text = this["Units"],
                    Command = GoToUseUnitsCommand
                },
                new GenericActionViewModel
                {
                    Section = 2,
                    Row = 0,
                    Text = this["AutoTransfer"],
                    DetailedText = _selectedAutoTransferModeString,
                    Command = GoToAutoTransferCommand
                },
                new GenericActionViewModel
                {
                    Section = 3,
                    Row = 0,
                    Text = this["AppTheme"],
                    DetailedText = _selectedString,
                    Command = GoToThemeSelectorCommand
                },
                new GenericActionViewModel
                {
                    Section = 4,
                    Row = 0,
                    Text = this["Help"],
                    Command = GoToHelpCommand
                }
            };
        }

        private void DoGoToAboutCommand()
        {
            _navigationService.Navigate<AboutViewModel>();
        }

        private void GoToDebug()
        {
            _navigationService.Navigate<DebugViewModel>();
        }

        private void GoToThemeSelector()
        {
            _navigationService.Navigate<ThemeSelectorViewModel>();
        }

        private void GoToHelp()
        {
            // Sends an analytics event before navigating. The null-conditional call skips it when
            // no analytics service is registered.
            AnalyticsHelper.AnalyticsService?.TrackEvent(new AnalyticsModel(Helpers.EventType.Action, "ShowingHelp", null));
            _navigationService.Navigate<HelpViewModel>();
        }

        private void GoToUnits()
            => _navigationService.Navigate<UnitsViewModel>();

        private void GoToAutoTransfer()
        {
            _navigationService.Navigate<AutoTransferViewModel>();
        }
    }
}
