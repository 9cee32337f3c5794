/*
 * Keeps the background-sound sum method and the on/off switch for background-sound calculation in
 * step across program settings, the current project and the shared BackgroundSound state. User
 * edits go through the two property setters, which save the settings and then call
 * UpdateBackgroundSoundCalculation. Changes that come from the project service write the backing
 * fields directly and raise notifications, so the project's values are shown without being saved
 * back as program defaults. Each update ends by publishing a MarkersReloadedMessage for the
 * current project.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using MvvmCross;
using MvvmCross.Localization;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.WPF.Services;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    public class BackgroundSoundSettingsViewModel : SettingsViewModel
    {
        private readonly IMvxTextProvider _textProvider;
        private readonly IProgramSettings _programSettings;
        private readonly IProjectService _projectService;
        private readonly IMvxMessenger _messenger;
        
        private string _localizableString;
        public string LocalizableString
        {
            get { return _localizableString; }
            set { SetProperty(ref _localizableString, value); }
        }

        /// <summary>
        /// Pairs of localized display text and SumMethods value; CreateLists replaces the whole
        /// collection instance on every language change instead of editing it.
        /// </summary>
        public MvxObservableCollection<KeyValuePair<string, SumMethods>> BackgroundSumMethodsList { get; private set; }
        
        private KeyValuePair<string, SumMethods> _selectedBackgroundSumMethod;
        public KeyValuePair<string, SumMethods> SelectedBackgroundSumMethod
        {
            get { return _selectedBackgroundSumMethod; }
            set
            {
                SetProperty(ref _selectedBackgroundSumMethod, value);
                // Every assignment, even of the same pair, is written to program settings, saved
                // and pushed on, because the SetProperty result isn't checked here.
                _programSettings.BackgroundSumMethod = _selectedBackgroundSumMethod.Value;
                _programSettings.Save();
                UpdateBackgroundSoundCalculation();
            }
        }

        public BackgroundSoundSettingsViewModel(IMvxTextProvider textProvider, IProgramSettings programSettings, IProjectService projectService, IMvxMessenger messenger)
        {
            _textProvider = textProvider;
            _programSettings = programSettings;
            _projectService = projectService;
            _messenger = messenger;

            // The flag is read before the sum method is selected below, because that selection
            // runs UpdateBackgroundSoundCalculation, which folds the flag into
            // BackgroundSoundCalculationActive.
            _calculateBackgroundSound = _programSettings.CalculateBackgroundSound;
            RaisePropertyChanged(nameof(CalculateBackgroundSound));

            _programSettings.LanguageChanged += ProgramSettings_LanguageChanged;
            _projectService.PropertyChanged += _projectService_PropertyChanged;
            // CreateLists must run first, since the lookup below searches
            // BackgroundSumMethodsList. If the saved method isn't in the list, FirstOrDefault
            // yields a default pair whose key is null.
            CreateLists();
            // Going through the setter saves the settings and publishes the initial calculation
            // state.
            SelectedBackgroundSumMethod = BackgroundSumMethodsList.FirstOrDefault(kv => kv.Value == _programSettings.BackgroundSumMethod);
        }

        private void ProgramSettings_LanguageChanged(object sender, EventArgs e)
        {
            RaisePropertyChanged(() => LocalizableString);
            // The list is rebuilt with text in the new language; SelectedBackgroundSumMethod keeps
            // the pair it already held.
            CreateLists();
        }
        
        private bool _calculationSelected = false;
        public bool CalculationSelected
        {
            get { return _calculationSelected; }
            set { SetProperty(ref _calculationSelected, value); }
        }

        private void UpdateBackgroundSoundCalculation()
        {
            BackgroundSound.SumMethod = _selectedBackgroundSumMethod.Value;
            // Active when either the user switch is on or the project's selected calculation is a
            // background-sound one, e.g. switch off but such a calculation selected gives true.
            BackgroundSound.BackgroundSoundCalculationActive = CalculateBackgroundSound || CalculationSelected;
            // With no messenger nothing is published, but the BackgroundSound values above are
            // still set.
            _messenger?.Publish(new MarkersReloadedMessage(_projectService.CurrentProject));
        }

        private bool _calculateBackgroundSound;
        public bool CalculateBackgroundSound
        {
            get { return _calculateBackgroundSound; }
            set
            {
                var changed = SetProperty(ref _calculateBackgroundSound, value);
                // Only a real change is saved and propagated; assigning the current value does
                // nothing.
                if (changed)
                {
                    _programSettings.CalculateBackgroundSound = value;
                    _programSettings.Save();

                    // Without a current project only the program setting changes.
                    if (_projectService?.CurrentProject != null) _projectService.CurrentProject.CalculateBackgroundSound = value;

                    UpdateBackgroundSoundCalculation();
                }
            }
        }
        
        private void _projectService_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(IProjectService.CurrentProject) || e.PropertyName == nameof(CalculateBackgroundSound))
            {
                // True only when a current project exists and its selected calculation has type
                // BackgroundSound.
                CalculationSelected = _projectService?.CurrentProject?.SelectedCalculation != null &&
                                      _projectService.CurrentProject.SelectedCalculation.CalculationType == CalculationType.BackgroundSound;
                if (_projectService?.CurrentProject != null)
                {
                    // The backing field is written directly so the project's value is shown
                    // without the setter saving it into program settings or writing it back to the
                    // project.
                    _calculateBackgroundSound = _projectService.CurrentProject.CalculateBackgroundSound;
                    RaisePropertyChanged(nameof(CalculateBackgroundSound));
                    UpdateBackgroundSoundCalculation();
                }
            }
            else if (e.PropertyName == "SelectedCalculation")
            {
                CalculationSelected = _projectService?.CurrentProject?.SelectedCalculation != null &&
                                      _projectService.CurrentProject.SelectedCalculation.CalculationType == CalculationType.BackgroundSound;
                if (CalculationSelected)
                {
                    // The selected calculation's own sum method is shown through the backing
                    // field, so the saved program default stays untouched.
                    _selectedBackgroundSumMethod = BackgroundSumMethodsList.FirstOrDefault(kv => kv.Value == _projectService?.CurrentProject?.SelectedCalculation.BackgroundSumMethod);
                    RaisePropertyChanged(nameof(SelectedBackgroundSumMethod));
                    UpdateBackgroundSoundCalculation();
                }
                else 
                    SelectedBackgroundSumMethod = BackgroundSumMethodsList.FirstOrDefault(kv => kv.Value == _programSettings.BackgroundSumMethod);
            }
        }
        
        private void CreateLists()
        {
            var sumMethods = new MvxObservableCollection<KeyValuePair<string, SumMethods>>();
            sumMethods.Add(new KeyValuePair<string, SumMethods>(GetText("Total"), SumMethods.Total));
            sumMethods.Add(new KeyValuePair<string, SumMethods>(GetText("Min"), SumMethods.Min));
            sumMethods.Add(new KeyValuePair<string, SumMethods>(GetText("Max"), SumMethods.Max));
            sumMethods.Add(new KeyValuePair<string, SumMethods>(GetText("Mean"), SumMethods.Mean));
            sumMethods.Add(new KeyValuePair<string, SumMethods>(GetText("Mode"), SumMethods.Mode));
            
            BackgroundSumMethodsList = sumMethods;
            RaisePropertyChanged(nameof(BackgroundSumMethodsList));
        }

        private string GetText(string text)
        {
            // Looks the key up with empty namespace and type names.
            return _textProvider.GetText(string.Empty, string.Empty, text);
        }
    }
}
