/*
 * Exposes report options from the program settings for binding and writes edits back into them.
 * The constructor resolves the settings from the IoC container and copies the stored
 * hide-cursor-values flag into a local field. It also subscribes to language changes, which
 * re-raise LocalizableString. Setting ReportSettingsHideCursorValues updates the field, writes the
 * value through to the settings, and reports a manual modification through the base class.
 */
using MvvmCross;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;
using System.ComponentModel;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    public class ReportSettingsViewModel : SettingsViewModel
    {
        #region fields

        private readonly IProgramSettings _programSettings;
        private string _localizableString;
        private bool _reportSettingsHideCursorValues;
        private TreeViewNode _selectedNode;

        #endregion

        #region properties

        public string LocalizableString
        {
            get => _localizableString;
            set => SetProperty(ref _localizableString, value);
        }

        public bool ReportSettingsHideCursorValues
        {
            get => _reportSettingsHideCursorValues;
            set
            {
                SetProperty(ref _reportSettingsHideCursorValues, value);
                // The result of SetProperty is ignored, so the value is written to the settings
                // and reported even when it has not changed.
                _programSettings.ReportSettingsHideCursorValues = value;
                OnPropertyManuallyModified(new PropertyChangedEventArgs(nameof(ReportSettingsHideCursorValues)));
            }
        }

        /// <summary>The stored report settings (logo, signature, test institute, included pages) that the report reads.</summary>
        public IProgramSettings ProgramSettings => _programSettings;

        /// <summary>The building acoustics tree node (partition) whose report is set up.</summary>
        public TreeViewNode SelectedNode
        {
            get => _selectedNode;
            set => SetProperty(ref _selectedNode, value);
        }

        #endregion
        #region constructors

        public ReportSettingsViewModel()
        {
            _programSettings = Mvx.IoCProvider.Resolve<IProgramSettings>();
            _programSettings.LanguageChanged += (sender, args) => LanguageChanged();
            // The field is assigned directly, so no change notification or manual-modification
            // report fires during construction.
            _reportSettingsHideCursorValues = _programSettings.ReportSettingsHideCursorValues;
            LanguageChanged();
        }

        #endregion constructors

        #region methods

        private void LanguageChanged()
        {
            RaisePropertyChanged(nameof(LocalizableString));
        }

        #endregion methods
    }
}
