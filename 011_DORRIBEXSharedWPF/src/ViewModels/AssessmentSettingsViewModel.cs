/*
 * Exposes an Assessment's standard and reference period as localized pick lists and keeps the
 * selected pairs in step with that Assessment's settings. Setting Assessment copies the stored
 * values into the selections through SyncFromAssessment. Changing a selection writes its value
 * back and marks the open project dirty, but only when the value really differs. A language change
 * rebuilds both lists with fresh labels and then re-syncs, because the old selected pairs carry
 * the previous language's text.
 */
using MvvmCross;
using MvvmCross.Localization;
using MvvmCross.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using DORRIBEX.Shared.WPF.Services;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Models.Settings;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    /// <summary>
    /// MvvmCross ViewModel for the assessment standard and reference period settings.
    /// </summary>
    public class AssessmentSettingsViewModel : SettingsViewModel
    {
        /// <summary>
        /// Text provider for MvvmCross localization.
        /// </summary>
        private readonly IMvxTextProvider _textProvider;

        /// <summary>
        /// Program's general settings.
        /// </summary>
        private readonly IProgramSettings _programSettings;

        /// <summary>
        /// Project service.
        /// </summary>
        private readonly IProjectService _projectService;

        /// <summary>
        /// Localizable string.
        /// </summary>
        private string _localizableString;

        /// <summary>
        /// StandardsList selected item.
        /// </summary>
        private KeyValuePair<string, AssessmentStandards> _selectedStandard;

        /// <summary>
        /// ReferencePeriodsList selected item.
        /// </summary>
        private KeyValuePair<string, ReferencePeriod> _selectedReferencePeriod;
        /// <summary>
        /// Assessment whose settings the selections read and write; may be null, in which case both
        /// selections are reset to default.
        /// </summary>
        private Assessment _assessment;

        #region Properties
        public string LocalizableString
        {
            get { return _localizableString; }
            set { this.SetProperty(ref _localizableString, value); }
        }

        /// <summary>
        /// Available assessment standards.
        /// </summary>
        public MvxObservableCollection<KeyValuePair<string, AssessmentStandards>> StandardsList { get; private set; }

        /// <summary>
        /// Available reference periods.
        /// </summary>
        public MvxObservableCollection<KeyValuePair<string, ReferencePeriod>> ReferencePeriodsList { get; private set; }

        /// <summary>
        /// Gets or sets SelectedStandard.
        /// </summary>
        public KeyValuePair<string, AssessmentStandards> SelectedStandard
        {
            get => _selectedStandard;
            set
            {
                if (this.SetProperty(ref _selectedStandard, value))
                {
                    // A null Key marks the default pair, which must never be written back. The
                    // inequality check stops a re-sync after a language change, where only the
                    // label differs, from flagging the project dirty.
                    if (!(value.Key is null) && !(_assessment?.AssessmentSettings is null) &&
                        _assessment.AssessmentSettings.Standard != value.Value)
                    {
                        _assessment.AssessmentSettings.Standard = value.Value;
                        MarkProjectDirty();
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets SelectedReferencePeriod.
        /// </summary>
        public KeyValuePair<string, ReferencePeriod> SelectedReferencePeriod
        {
            get => _selectedReferencePeriod;
            set
            {
                if (this.SetProperty(ref _selectedReferencePeriod, value))
                {
                    // Same guard as SelectedStandard: default pairs are not written back, and only
                    // a real value change marks the project dirty.
                    if (!(value.Key is null) && !(_assessment?.AssessmentSettings is null) &&
                        _assessment.AssessmentSettings.ReferencePeriod != value.Value)
                    {
                        _assessment.AssessmentSettings.ReferencePeriod = value.Value;
                        MarkProjectDirty();
                    }
                }
            }
        }

        public Assessment Assessment
        {
            get => _assessment;
            set
            {
                // The sync runs only when a different Assessment is assigned, not when the same
                // instance is set again.
                if (this.SetProperty(ref _assessment, value))
                    SyncFromAssessment();
            }
        }

        #endregion Properties

        public AssessmentSettingsViewModel(
            IMvxTextProvider textProvider, 
            IProgramSettings programSettings, 
            IProjectService projectService)
        {
            _textProvider = textProvider;
            _programSettings = programSettings;
            _projectService = projectService;
            _programSettings.LanguageChanged += ProgramSettings_LanguageChanged;

            // Create the lists
            CreateLists();
        }

        #region EventHandlers
        private void ProgramSettings_LanguageChanged(object sender, EventArgs e)
        {
            // Raised even though the value is unchanged, so bindings to it re-evaluate under the
            // new language.
            RaisePropertyChanged(nameof(LocalizableString));
            CreateLists();
            // This must run after CreateLists. The sync looks up the selections in the new lists,
            // so bound controls get items that belong to the current collections.
            SyncFromAssessment();
        }
        #endregion EventHandlers

        /// <summary>
        /// The collections are replaced rather than cleared, and the list property change
        /// notifications below make bindings pick up the new instances. StandardsList holds one
        /// entry, ReferencePeriodsList holds two.
        /// </summary>
        private void CreateLists()
        {
            // Standards
            StandardsList = new MvxObservableCollection<KeyValuePair<string, AssessmentStandards>>
            { new(GetText("BS4142"), AssessmentStandards.BS4142) };

            // Reference periods
            ReferencePeriodsList = new MvxObservableCollection<KeyValuePair<string, ReferencePeriod>>
            {
                new(GetText("Day"), ReferencePeriod.Day),
                new(GetText("Night"), ReferencePeriod.Night)
            };

            // Raise propertychanged
            RaisePropertyChanged(nameof(StandardsList));
            RaisePropertyChanged(nameof(ReferencePeriodsList));
        }

        private void SyncFromAssessment()
        {
            if (_assessment?.AssessmentSettings is null)
            {
                // Default pairs have a null Key, so the setters skip the write-back and do not
                // mark anything dirty.
                SelectedStandard = default;
                SelectedReferencePeriod = default;
                return;
            }

            var settings = _assessment.AssessmentSettings;

            // When no entry matches the stored value, FirstOrDefault gives a default pair with a
            // null Key. The selection clears and the settings are left untouched.
            SelectedStandard = StandardsList.FirstOrDefault(x => x.Value == settings.Standard);
            SelectedReferencePeriod = ReferencePeriodsList.FirstOrDefault(x => x.Value == settings.ReferencePeriod);
        }

        private void MarkProjectDirty()
        {
            // With no project open, the change stays on the Assessment and nothing is flagged.
            if (_projectService?.CurrentProject != null)
                _projectService.CurrentProject.IsDirty = true;
        }

        private string GetText(string text)
        {
            // The namespace and type keys are empty, so the lookup goes by the text key alone,
            // such as "Day" or "BS4142".
            return _textProvider.GetText(string.Empty, string.Empty, text);
        }
    }
}
