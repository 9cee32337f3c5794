/*
 * Binds a calculation-settings screen to the current project's AppSetup. Each setter checks its
 * input, writes the value to the project and marks the change with OnPropertyManuallyModified;
 * most setters also call SaveMetaData and PELTAVELStorageService.LoadCalculatedAverages.
 * ProjectChanged works the other way: it copies AppSetup into the backing fields directly and
 * raises PropertyChanged for each, so loading a project does not run the setters' side effects.
 * ProjectChanged runs at construction (through LanguageChanged), after a language switch, when the
 * project service reports a new CurrentProject, and when the selected measurements change. A
 * rejected input leaves the field unchanged and raises PropertyChanged, so the bound control reads
 * the old value back.
 */
using PRIROLOR.Platform.Presentation.WPFStyles;
using MvvmCross;
using MvvmCross.Localization;
using MvvmCross.ViewModels;
using DORRIBEX.LanguageResources;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.Models.PostProcessing.Enumerations;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.WPF.Enums;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace DORRIBEX.Shared.WPF.ViewModels;

public class CalculationSettingsViewModel : SettingsViewModel
{
    /// <summary>
    /// Supplies CurrentProject, whose AppSetup every setting reads and writes. Its PropertyChanged
    /// and SelectedMeasurementsChanged events, subscribed in the constructor, drive ProjectChanged
    /// and the visibility refreshes.
    /// </summary>
    private readonly IProjectService _projectService;
    /// <summary>
    /// Always called with empty namespace and type ids, directly or through GetText, so only the
    /// key picks the localized text.
    /// </summary>
    private readonly IMvxTextProvider _textProvider;
    private readonly IHelpService _helpService;

    #region Non Specified Setting

    /// <summary>
    /// Nothing in this class assigns this field. LanguageChanged raises a change notice for it so
    /// bindings reread it after a language switch.
    /// </summary>
    private string _localizableString;

    public string LocalizableString
    {
        get => _localizableString;
        set => SetProperty(ref _localizableString, value, nameof(LocalizableString));
    }

    #endregion Non Specified Setting

    #region Calculate bases of

    /// <summary>
    /// ProjectChanged writes this field directly so that loading a project does not save it or
    /// reload averages.
    /// </summary>
    private KeyValuePair<string, CalculateUsing> _selectedCalculateUsing;

    public KeyValuePair<string, CalculateUsing> SelectedCalculateUsing
    {
        get => _selectedCalculateUsing;
        // SetProperty's result is ignored, so picking the already selected entry still writes the
        // setup, calls SaveMetaData and reloads averages. The key is nameof(CalculateUsing), the
        // string "CalculateUsing".
        set
        {
            SetProperty(ref _selectedCalculateUsing, value, nameof(SelectedCalculateUsing));
            _projectService.CurrentProject.AppSetup.SetSetup(nameof(CalculateUsing), value.Value);
            _projectService.CurrentProject.SaveMetaData();
            PELTAVELStorageService.LoadCalculatedAverages(_projectService.CurrentProject);
            OnPropertyManuallyModified(new PropertyChangedEventArgs(nameof(SelectedCalculateUsing)));
        }
    }

    #endregion Calculate bases of

    #region T0

    /// <summary>
    /// Holds text rather than a float so the box can show what ProjectChanged loaded: AppSetup.T0
    /// formatted "n2" (1.5 becomes "1.50"), or an empty string when AppSetup.T0 is NaN.
    /// </summary>
    private string _t0;

    public string T0
    {
        get => _t0;
        set
        {
            // float.TryParse is given no format provider, so it uses the current culture's decimal
            // separator. "abc" fails and lands in the else branch, which restores the previous
            // text.
            if (float.TryParse(value, out float t0))
            {
                // Both bounds are inclusive. "0.05" is rejected and "2.5" is accepted. "0.1" also
                // passes, because the float 0.1f is slightly larger than the double literal .1.
                if (t0 < .1 || t0 > 10)
                {
                    RaisePropertyChanged("T0");
                    return;
                }
                SetProperty(ref _t0, value, nameof(T0));
                // The parsed float is what gets stored, not the text the user typed.
                _projectService.CurrentProject.AppSetup.SetSetup("T0", t0);
                _projectService.CurrentProject.SaveMetaData();
                PELTAVELStorageService.LoadCalculatedAverages(_projectService.CurrentProject);
                OnPropertyManuallyModified(new PropertyChangedEventArgs(nameof(T0)));
            }
            else
            {
                RaisePropertyChanged("T0");
            }
        }
    }

    #endregion T0

    #region Standard

    /// <summary>
    /// Two gates run in order. NS8175 is refused outright while any partition has the Facade test
    /// type; otherwise ResultCalculations decides from the project and both standards. Each refusal
    /// shows a localized warning box over the main window and returns false. Only the second gate
    /// uses oldStandard.
    /// </summary>
    private bool CheckStandardCompatibility(SuppStd oldStandard, SuppStd newStandard)
    {
        if (newStandard == SuppStd.NS8175 && _projectService.CurrentProject.Partitions.Any(x => x.TestType == SuppTask.Facade))
        {
            var msgIncompatible = GetText("NotPossibleAnyPartitionsNotFacade");
            EnvMessageBox.Show(Application.Current.MainWindow, msgIncompatible, _textProvider.GetText("", "", "Error"), MessageBoxButton.OK, BKMessageBoxIcons.Warning);
            return false;
        }

        // A true result returns at once. A false result falls through to the CannotChangeStandard
        // warning below.
        if (ResultCalculations.CheckStandardCompatibility(_projectService.CurrentProject, oldStandard, newStandard))
        {
            return true;
        }

        {
            var msgIncompatible = GetText("CannotChangeStandard");
            EnvMessageBox.Show(Application.Current.MainWindow, msgIncompatible, _textProvider.GetText("", "", "Error"), MessageBoxButton.OK, BKMessageBoxIcons.Warning);
            return false;
        }
    }

    /// <summary>
    /// Taken from ResultCalculations in the constructor. LanguageChanged does not rebuild it,
    /// unlike the other option lists.
    /// </summary>
    public MvxObservableCollection<KeyValuePair<string, SuppStd>> StandardList { get; }

    private KeyValuePair<string, SuppStd> _selectedStandard;

    public KeyValuePair<string, SuppStd> SelectedStandard
    {
        get => _selectedStandard;
        // The old value passed to the check is the field, which still holds the previous
        // selection. On success, the field is updated only at the end, after the project has been
        // changed and SaveMetaData called. The setter does not reload averages.
        set
        {
            if (CheckStandardCompatibility(_selectedStandard.Value, value.Value))
            {
                _projectService.CurrentProject.AppSetup.SetSetup("Standard", value.Value);
                // The project-wide ExtendFrequencyRange flag is cleared on every accepted change
                // of standard. Partitions that allow display frequencies also have their own flag
                // cleared below.
                _projectService.CurrentProject.AppSetup.SetSetup("ExtendFrequencyRange", false);

                if (_projectService.CurrentProject.Partitions.Count > 0)
                {
                    if (_projectService.CurrentProject.Partitions.Any(c => c.FrequencyRange.AllowDisplayFrequencies))
                    {
                        // Only partitions whose FrequencyRange allows display frequencies get
                        // EnforceRequiredSettings for the new standard and their own
                        // ExtendFrequencyRange cleared. Other partitions are left as they were.
                        foreach (Partition partition in _projectService.CurrentProject.Partitions.Where(p => p.FrequencyRange.AllowDisplayFrequencies))
                        {
                            _projectService.EnforceRequiredSettings(value.Value, partition);
                            partition.FrequencyRange.ExtendFrequencyRange = false;
                        }
                    }
                }
                _projectService.EnforceISOImpactSettings(value.Value);
                _projectService.CurrentProject.SaveMetaData();
                SetProperty(ref _selectedStandard, value, nameof(SelectedStandard));
            }
            else
            {
                // On refusal the field keeps the old standard. The change notice is queued through
                // Task.Run onto the main thread, so it is raised after this setter returns and the
                // selector reads the old entry back.
                Task.Run(
                        () => InvokeOnMainThreadAsync(() => RaisePropertyChanged("SelectedStandard")));
            }
            // Runs after both branches, so a refused change is still reported as a manual
            // modification.
            OnPropertyManuallyModified(new PropertyChangedEventArgs(nameof(SelectedStandard)));
        }
    }

    #endregion Standard

    #region Task

    /// <summary>
    /// Rebuilt with localized labels in LanguageChanged, which is why it has a private setter and
    /// raises its own change notice.
    /// </summary>
    public MvxObservableCollection<KeyValuePair<string, SuppTask>> TaskList { get; private set; }

    /// <summary>
    /// False only for Impact. With no current project, the null-conditional yields null, which is
    /// not Impact, so L1 shows.
    /// </summary>
    public bool IsL1Visible =>
        _projectService.CurrentProject?.CurrentTestType != SuppTask.Impact;

    /// <summary>
    /// Picks the label key from IsL1Visible: the combined L1/L2 text when L1 shows, the L2-only
    /// text otherwise.
    /// </summary>
    public string CalculationsL1L2CheckStdDeviationTxt => IsL1Visible
        ? GetText("CalculationsL1L2CheckStdDeviation")
        : GetText("CalculationsL2CheckStdDeviation");

    /// <summary>
    /// Fills the localized template's placeholder with 8 for ASTM_E2235, ASTM_E2179 and ASTM_E3197,
    /// and with 6 for every other standard. For example, ASTM_E2179 gives the template with 8. This
    /// getter dereferences CurrentProject without a null check.
    /// </summary>
    public string CalculationsL1Check6dBRuleText => string.Format(GetText("CalculationsL1Check6dBRule"),
        _projectService.CurrentProject.AppSetup.Standard == SuppStd.ASTM_E2235 ||
        _projectService.CurrentProject.AppSetup.Standard == SuppStd.ASTM_E2179 ||
        _projectService.CurrentProject.AppSetup.Standard == SuppStd.ASTM_E3197
            ? 8
            : 6);

    /// <summary>
    /// True only for Impact tests under ASTM_E492 or ISO16283_2.
    /// </summary>
    public bool IsRubberHammerVisible => _projectService.CurrentProject?.CurrentTestType == SuppTask.Impact &&
        (_projectService.CurrentProject?.AppSetup.Standard == SuppStd.ASTM_E492 ||
            _projectService.CurrentProject?.AppSetup.Standard == SuppStd.ISO16283_2);

    /// <summary>
    /// The floor type can be edited only while the rubber hammer option shows and
    /// AppSetup.RubberHammer is on. A null project or setup along the chain gives false.
    /// </summary>
    public bool IsFloorTypeEnabled => IsRubberHammerVisible ? _projectService?.CurrentProject?.AppSetup?.RubberHammer ?? false : false;

    /// <summary>
    /// True only for Facade tests under ASTM_E492, ISO16283_2 or ASTM_E2179.
    /// </summary>
    public bool IsCrVisible => _projectService.CurrentProject?.CurrentTestType == SuppTask.Facade &&
        (_projectService.CurrentProject?.AppSetup.Standard == SuppStd.ASTM_E492 ||
            _projectService.CurrentProject?.AppSetup.Standard == SuppStd.ISO16283_2 ||
            _projectService.CurrentProject?.AppSetup.Standard == SuppStd.ASTM_E2179);

    /// <summary>
    /// True only for Facade tests under ASTM_E492.
    /// </summary>
    public bool IsTrafficTypeVisible =>
        _projectService.CurrentProject?.CurrentTestType == SuppTask.Facade &&
        _projectService?.CurrentProject?.AppSetup?.Standard == SuppStd.ASTM_E492;

    /// <summary>
    /// True only for Facade tests under ASTM_E596.
    /// </summary>
    public bool IsOILRVisible =>
        _projectService.CurrentProject?.CurrentTestType == SuppTask.Facade &&
        _projectService?.CurrentProject?.AppSetup?.Standard == SuppStd.ASTM_E596;

    /// <summary>
    /// True only for Airborne tests under NS8175.
    /// </summary>
    public bool IsNumberOfElementsVisible =>
        _projectService.CurrentProject?.CurrentTestType == SuppTask.Airborne &&
        _projectService?.CurrentProject?.AppSetup?.Standard == SuppStd.NS8175;

    private KeyValuePair<string, SuppTask> _selectedTask;

    /// <summary>
    /// Unlike the other settings, this setter sets CurrentTestType on the project directly. It does
    /// not go through SetSetup and does not call SaveMetaData.
    /// </summary>
    public KeyValuePair<string, SuppTask> SelectedTask
    {
        get => _selectedTask;
        set
        {
            SetProperty(ref _selectedTask, value, nameof(SelectedTask));
            _projectService.CurrentProject.CurrentTestType = value.Value;
            PELTAVELStorageService.LoadCalculatedAverages(_projectService.CurrentProject);
            OnPropertyManuallyModified(new PropertyChangedEventArgs(nameof(SelectedTask)));
        }
    }

    #endregion Task

    #region Correct for Background Noise

    private bool _correctForBackgroundNoise;

    public bool CorrectForBackgroundNoise
    {
        get => _correctForBackgroundNoise;
        set
        {
            // Stored under the key "CorrectForBackgroundNoise", then SaveMetaData is called and
            // averages are reloaded.
            SetProperty(ref _correctForBackgroundNoise, value, nameof(CorrectForBackgroundNoise));
            _projectService.CurrentProject.AppSetup.SetSetup("CorrectForBackgroundNoise", value);
            _projectService.CurrentProject.SaveMetaData();
            PELTAVELStorageService.LoadCalculatedAverages(_projectService.CurrentProject);
            OnPropertyManuallyModified(new PropertyChangedEventArgs(nameof(CorrectForBackgroundNoise)));
        }
    }

    #endregion Correct for Background Noise

    #region Check for 8dB Rule

    /// <summary>
    /// Maps to the AppSetup key "L1Check6dBRule". The label beside it comes from
    /// CalculationsL1Check6dBRuleText, which shows 6 or 8 depending on the standard.
    /// </summary>
    private bool _checkFor6dBRule;

    public bool CheckFor6dBRule
    {
        get => _checkFor6dBRule;
        set
        {
            SetProperty(ref _checkFor6dBRule, value, nameof(CheckFor6dBRule));
            _projectService.CurrentProject.AppSetup.SetSetup("L1Check6dBRule", value);
            _projectService.CurrentProject.SaveMetaData();
            PELTAVELStorageService.LoadCalculatedAverages(_projectService.CurrentProject);
            OnPropertyManuallyModified(new PropertyChangedEventArgs(nameof(CheckFor6dBRule)));
        }
    }

    #endregion Check for 8dB Rule

    #region Check for Standard Devision

    private bool _checkForStdDeviation;

    public bool CheckForStdDeviation
    {
        get => _checkForStdDeviation;
        set
        {
            SetProperty(ref _checkForStdDeviation, value, nameof(CheckForStdDeviation));
            // The key is "L1L2CheckStdDeviation", although the property name mentions neither L1
            // nor L2.
            _projectService.CurrentProject.AppSetup.SetSetup("L1L2CheckStdDeviation", value);
            _projectService.CurrentProject.SaveMetaData();
            PELTAVELStorageService.LoadCalculatedAverages(_projectService.CurrentProject);
            OnPropertyManuallyModified(new PropertyChangedEventArgs(nameof(CheckForStdDeviation)));
        }
    }

    #endregion Check for Standard Devision

    #region Ensemble Average

    private bool _ensembleAverage;

    public bool EnsembleAverage
    {
        get => _ensembleAverage;
        set
        {
            SetProperty(ref _ensembleAverage, value, nameof(EnsembleAverage));
            // The AppSetup key is "EnsembleAveraging", not the property name.
            _projectService.CurrentProject.AppSetup.SetSetup("EnsembleAveraging", value);
            _projectService.CurrentProject.SaveMetaData();
            PELTAVELStorageService.LoadCalculatedAverages(_projectService.CurrentProject);
            OnPropertyManuallyModified(new PropertyChangedEventArgs(nameof(EnsembleAverage)));
        }
    }

    #endregion Ensemble Average

    #region Correct Low Frequency

    private bool _correctLowFrequency;

    public bool CorrectLowFrequency
    {
        get => _correctLowFrequency;
        set
        {
            // This setter does not call LoadCalculatedAverages. After SaveMetaData, it signals the
            // project service with a flag computed below.
            SetProperty(ref _correctLowFrequency, value, nameof(CorrectLowFrequency));
            _projectService.CurrentProject.AppSetup.SetSetup("CorrectLowFrequency", value);
            _projectService.CurrentProject.SaveMetaData();

            // Uses the view model's own copy of the standard, which ProjectChanged keeps in step
            // with AppSetup.Standard. For example, ASTM_E2235 gives true, and ISO16283_2 gives
            // false.
            bool applyLowFreqCorrection = _selectedStandard.Value == SuppStd.ASTM_E2235 ||
                                          _selectedStandard.Value == SuppStd.ASTM_E3197 ||
                                          _selectedStandard.Value == SuppStd.ASTM_E2179;
            _projectService.SignalCurrentProjectUpdated(applyLowFreqCorrection);

            OnPropertyManuallyModified(new PropertyChangedEventArgs(nameof(CorrectLowFrequency)));
        }
    }
    #endregion Correct Low Frequency

    #region Ref curve increment
    /// <summary>
    /// ProjectChanged fills this from RefCurveIncrementList by matching AppSetup.RefCurveIncrement.
    /// With no match it gets default(KeyValuePair), whose key is null.
    /// </summary>
    private KeyValuePair<string, Precision> _refCurveIncrement;
    public KeyValuePair<string, Precision> SelectedRefCurveIncrement
    {
        get => _refCurveIncrement;
        set
        {
            SetProperty(ref _refCurveIncrement, value, nameof(SelectedRefCurveIncrement));
            // Reads the property back after SetProperty, so the stored value is the one just
            // assigned.
            _projectService.CurrentProject.AppSetup.SetSetup("RefCurveIncrement", SelectedRefCurveIncrement.Value);
            _projectService.CurrentProject.SaveMetaData();
            PELTAVELStorageService.LoadCalculatedAverages(_projectService.CurrentProject);
            OnPropertyManuallyModified(new PropertyChangedEventArgs(nameof(SelectedRefCurveIncrement)));
        }
    }

    #endregion

    #region Measurement Control

    /// <summary>
    /// Shared by the three reuse selectors below, so each of them offers Automatic, On and Off.
    /// </summary>
    public MvxObservableCollection<KeyValuePair<string, ReUseMode>> ReuseList { get; private set; }

    private KeyValuePair<string, ReUseMode> _measurementControlL1Reuse;

    public KeyValuePair<string, ReUseMode> MeasurementControlL1Reuse
    {
        get => _measurementControlL1Reuse;
        set
        {
            // While planned measurements are on, only On is refused; Automatic and Off pass. A
            // refusal shows a warning, queues a change notice on the main thread so the selector
            // reverts, and returns before OnPropertyManuallyModified, unlike a refused standard.
            if (value.Value == ReUseMode.On && _projectService.CurrentProject.AppSetup.PlannedMeasurements)
            {
                var msgIncompatible = GetText("SettingLockedPlannedNotPermitted");
                EnvMessageBox.Show(Application.Current.MainWindow, msgIncompatible, _textProvider.GetText("", "", "Error"), MessageBoxButton.OK, BKMessageBoxIcons.Warning);
                Task.Run(
                        () => InvokeOnMainThreadAsync(() => RaisePropertyChanged(nameof(MeasurementControlL1Reuse))));
                return;
            }
            SetProperty(ref _measurementControlL1Reuse, value, nameof(MeasurementControlL1Reuse));
            // Stored under the key "ReUseL1".
            _projectService.CurrentProject.AppSetup.SetSetup("ReUseL1", MeasurementControlL1Reuse.Value);
            _projectService.CurrentProject.SaveMetaData();
            PELTAVELStorageService.LoadCalculatedAverages(_projectService.CurrentProject);
            OnPropertyManuallyModified(new PropertyChangedEventArgs(nameof(MeasurementControlL1Reuse)));
        }
    }

    private KeyValuePair<string, ReUseMode> _measurementControlB2Reuse;

    public KeyValuePair<string, ReUseMode> MeasurementControlB2Reuse
    {
        get => _measurementControlB2Reuse;
        set
        {
            // Same guard as the L1 selector: On is refused while planned measurements are on, and
            // the selector is reverted after this setter returns.
            if (value.Value == ReUseMode.On && _projectService.CurrentProject.AppSetup.PlannedMeasurements)
            {
                var msgIncompatible = GetText("SettingLockedPlannedNotPermitted");
                EnvMessageBox.Show(Application.Current.MainWindow, msgIncompatible, _textProvider.GetText("", "", "Error"), MessageBoxButton.OK, BKMessageBoxIcons.Warning);
                Task.Run(
                        () => InvokeOnMainThreadAsync(() => RaisePropertyChanged("MeasurementControlB2Reuse")));
                return;
            }
            SetProperty(ref _measurementControlB2Reuse, value, nameof(MeasurementControlB2Reuse));
            // Stored under the key "ReUseB2".
            _projectService.CurrentProject.AppSetup.SetSetup("ReUseB2", MeasurementControlB2Reuse.Value);
            _projectService.CurrentProject.SaveMetaData();
            PELTAVELStorageService.LoadCalculatedAverages(_projectService.CurrentProject);
            OnPropertyManuallyModified(new PropertyChangedEventArgs(nameof(MeasurementControlB2Reuse)));
        }
    }

    private KeyValuePair<string, ReUseMode> _measurementControlT2Reuse;

    public KeyValuePair<string, ReUseMode> MeasurementControlT2Reuse
    {
        get => _measurementControlT2Reuse;
        set
        {
            // Same guard as the L1 selector, applied to the T2 setting.
            if (value.Value == ReUseMode.On && _projectService.CurrentProject.AppSetup.PlannedMeasurements)
            {
                var msgIncompatible = GetText("SettingLockedPlannedNotPermitted");
                EnvMessageBox.Show(Application.Current.MainWindow, msgIncompatible, _textProvider.GetText("", "", "Error"), MessageBoxButton.OK, BKMessageBoxIcons.Warning);
                Task.Run(
                        () => InvokeOnMainThreadAsync(() => RaisePropertyChanged("MeasurementControlT2Reuse")));
                return;
            }
            SetProperty(ref _measurementControlT2Reuse, value, nameof(MeasurementControlT2Reuse));
            // Stored under the key "ReUseT2".
            _projectService.CurrentProject.AppSetup.SetSetup("ReUseT2", MeasurementControlT2Reuse.Value);
            _projectService.CurrentProject.SaveMetaData();
            PELTAVELStorageService.LoadCalculatedAverages(_projectService.CurrentProject);
            OnPropertyManuallyModified(new PropertyChangedEventArgs(nameof(MeasurementControlT2Reuse)));
        }
    }

    #endregion Measurement Control

    #region Rubber Hammer

    private bool _rubberHammer;

    public bool RubberHammer
    {
        get => _rubberHammer;
        set
        {
            // Stored under the key "RubberHammer", then SaveMetaData is called and averages are
            // reloaded.
            SetProperty(ref _rubberHammer, value, nameof(RubberHammer));
            _projectService.CurrentProject.AppSetup.SetSetup("RubberHammer", value);
            _projectService.CurrentProject.SaveMetaData();
            PELTAVELStorageService.LoadCalculatedAverages(_projectService.CurrentProject);
            // IsFloorTypeEnabled reads AppSetup.RubberHammer, so its notice is raised after the
            // setup write, which lets the getter see the new value.
            RaisePropertyChanged(nameof(IsFloorTypeEnabled));
            OnPropertyManuallyModified(new PropertyChangedEventArgs(nameof(RubberHammer)));
        }
    }

    #endregion Rubber Hammer

    #region Floor type

    /// <summary>
    /// Rebuilt with localized Wood and Stone labels on every language change.
    /// </summary>
    public MvxObservableCollection<KeyValuePair<string, FloorType>> FloorTypeList { get; private set; }

    private KeyValuePair<string, FloorType> _calculationsFloorType;

    public KeyValuePair<string, FloorType> CalculationsFloorType
    {
        get => _calculationsFloorType;
        set
        {
            SetProperty(ref _calculationsFloorType, value, nameof(CalculationsFloorType));
            // Stored under the key "FloorType", then SaveMetaData is called and averages are
            // reloaded.
            _projectService.CurrentProject.AppSetup.SetSetup("FloorType", CalculationsFloorType.Value);
            _projectService.CurrentProject.SaveMetaData();
            PELTAVELStorageService.LoadCalculatedAverages(_projectService.CurrentProject);
            OnPropertyManuallyModified(new PropertyChangedEventArgs(nameof(CalculationsFloorType)));
        }
    }

    #endregion Floor type

    #region Cr

    private string _cr;

    /// <summary>
    /// Accepts -10 to 10 inclusive, parsed with the current culture. ProjectChanged shows the
    /// stored float with "f0", so a stored 2.6 appears as "3", even though the float itself is kept
    /// unrounded.
    /// </summary>
    public string Cr
    {
        get => _cr;
        set
        {
            if (float.TryParse(value, out var cr))
            {
                if (cr < -10 || cr > 10)
                {
                    RaisePropertyChanged(nameof(Cr));
                    return;
                }

                SetProperty(ref _cr, value, nameof(Cr));
                // The key is nameof(Cr), the string "Cr", and the value stored is the parsed
                // float.
                _projectService.CurrentProject.AppSetup.SetSetup(nameof(Cr), cr);
                _projectService.CurrentProject.SaveMetaData();
                PELTAVELStorageService.LoadCalculatedAverages(_projectService.CurrentProject);
                OnPropertyManuallyModified(new PropertyChangedEventArgs(nameof(Cr)));
            }
            else
            {
                RaisePropertyChanged(nameof(Cr));
            }
        }
    }
    #endregion Cr

    #region Cl

    private string _cl;

    /// <summary>
    /// Accepts -3 to 20 inclusive. An out-of-range value raises the notice in the if branch, and
    /// the else branch does the save, so no early return is needed. For example, "-4" reverts and
    /// "15" is stored as 15.
    /// </summary>
    public string CL
    {
        get => _cl;
        set
        {
            if (float.TryParse(value, out var cl))
            {
                if (cl < -3 || cl > 20)
                {
                    RaisePropertyChanged(nameof(CL));
                }
                else
                {
                    SetProperty(ref _cl, value, nameof(CL));
                    // The key is nameof(CL), the string "CL", and the value stored is the parsed
                    // float.
                    _projectService.CurrentProject.AppSetup.SetSetup(nameof(CL), cl);
                    _projectService.CurrentProject.SaveMetaData();
                    PELTAVELStorageService.LoadCalculatedAverages(_projectService.CurrentProject);
                    OnPropertyManuallyModified(new PropertyChangedEventArgs(nameof(CL)));
                }
            }
            else
            {
                RaisePropertyChanged(nameof(CL));
            }
        }
    }
    #endregion Cl

    #region Traffic Type

    /// <summary>
    /// Rebuilt with localized labels for road, rail, air and other traffic on each language change.
    /// </summary>
    public MvxObservableCollection<KeyValuePair<string, TrafficType>> TrafficTypeList { get; private set; }

    private KeyValuePair<string, TrafficType> _calculationsTrafficType;

    public KeyValuePair<string, TrafficType> CalculationsTrafficType
    {
        get => _calculationsTrafficType;
        set
        {
            SetProperty(ref _calculationsTrafficType, value, nameof(CalculationsTrafficType));
            // Stored under the key "TrafficType", then SaveMetaData is called and averages are
            // reloaded.
            _projectService.CurrentProject.AppSetup.SetSetup("TrafficType", CalculationsTrafficType.Value);
            _projectService.CurrentProject.SaveMetaData();
            PELTAVELStorageService.LoadCalculatedAverages(_projectService.CurrentProject);
            OnPropertyManuallyModified(new PropertyChangedEventArgs(nameof(CalculationsTrafficType)));
        }
    }

    #endregion Traffic Type

    #region OILR

    private string _OILR;

    /// <summary>
    /// Accepts -10 to 10 inclusive. The parsed value is stored under "COILR_Correction", a key that
    /// differs from the property name, and ProjectChanged reads it back from
    /// AppSetup.COILR_Correction.
    /// </summary>
    public string OILR
    {
        get => _OILR;
        set
        {
            if (float.TryParse(value, out var OILR))
            {
                if (OILR < -10 || OILR > 10)
                {
                    RaisePropertyChanged(nameof(OILR));
                    return;
                }

                SetProperty(ref _OILR, value, nameof(OILR));
                // The parsed local variable shares the property's name, so the value written here
                // is the float, not the text.
                _projectService.CurrentProject.AppSetup.SetSetup("COILR_Correction", OILR);
                _projectService.CurrentProject.SaveMetaData();
                PELTAVELStorageService.LoadCalculatedAverages(_projectService.CurrentProject);
                OnPropertyManuallyModified(new PropertyChangedEventArgs(nameof(OILR)));
            }
            else
            {
                RaisePropertyChanged(nameof(OILR));
            }
        }
    }

    #endregion OILR

    #region OITL

    private string _OITL;

    /// <summary>
    /// Accepts -10 to 10 inclusive. The parsed value is stored under "OITL_Correction", which
    /// ProjectChanged reads back from AppSetup.OITL_Correction with "f0" formatting.
    /// </summary>
    public string OITL
    {
        get => _OITL;
        set
        {
            if (float.TryParse(value, out var OITL))
            {
                if (OITL < -10 || OITL > 10)
                {
                    RaisePropertyChanged(nameof(OITL));
                    return;
                }

                SetProperty(ref _OITL, value, nameof(OITL));
                _projectService.CurrentProject.AppSetup.SetSetup("OITL_Correction", OITL);
                _projectService.CurrentProject.SaveMetaData();
                PELTAVELStorageService.LoadCalculatedAverages(_projectService.CurrentProject);
                OnPropertyManuallyModified(new PropertyChangedEventArgs(nameof(OITL)));
            }
            else
            {
                RaisePropertyChanged(nameof(OITL));
            }
        }
    }

    #endregion OITL

    #region Number of Elements

    private string _numberOfElements;

    /// <summary>
    /// Parsed with int.TryParse, so "2.5" fails and reverts. Accepts 1 to 100 inclusive, and the
    /// stored value is the int under the key "NumberOfElements".
    /// </summary>
    public string NumberOfElements
    {
        get => _numberOfElements;
        set
        {
            if (int.TryParse(value, out var nbrOfElements))
            {
                if (nbrOfElements < 1 || nbrOfElements > 100)
                {
                    RaisePropertyChanged(nameof(NumberOfElements));
                }
                else
                {
                    SetProperty(ref _numberOfElements, value, nameof(NumberOfElements));
                    _projectService.CurrentProject.AppSetup.SetSetup(nameof(NumberOfElements), nbrOfElements);
                    _projectService.CurrentProject.SaveMetaData();
                    PELTAVELStorageService.LoadCalculatedAverages(_projectService.CurrentProject);
                    OnPropertyManuallyModified(new PropertyChangedEventArgs(nameof(NumberOfElements)));
                }
            }
            else
            {
                RaisePropertyChanged(nameof(NumberOfElements));
            }
        }
    }

    #endregion Number of Elements

    #region Room Background Result

    /// <summary>
    /// Labels are localized from the enum member names One, Two and Three in LanguageChanged.
    /// </summary>
    public MvxObservableCollection<KeyValuePair<string, RoomBackgroundResult>> RoomBackgroundResultList { get; private set; }

    private KeyValuePair<string, RoomBackgroundResult> _roomBackgroundResult;

    /// <summary>
    /// Stored under the key "RoomsBckResult". This setter calls SaveMetaData but does not reload
    /// averages.
    /// </summary>
    public KeyValuePair<string, RoomBackgroundResult> RoomBackgroundResult
    {
        get => _roomBackgroundResult;
        set
        {
            SetProperty(ref _roomBackgroundResult, value, nameof(RoomBackgroundResult));
            _projectService.CurrentProject.AppSetup.SetSetup("RoomsBckResult", RoomBackgroundResult.Value);
            _projectService.CurrentProject.SaveMetaData();
            OnPropertyManuallyModified(new PropertyChangedEventArgs(nameof(RoomBackgroundResult)));
        }
    }

    #endregion Room Background Result

    #region HelpCommand
    /// <summary>
    /// Created on first read and cached, so every later read returns the same command instance.
    /// </summary>
    private ICommand _clickHelpCommand;
    public ICommand ClickHelpCommand =>
        _clickHelpCommand ?? (_clickHelpCommand = new CommandHandler(() =>
        {
            // Opens the help topic for calculation settings through the injected help service.
            _helpService.ShowHelp(HelpIdEnums.BAP_calculationsettings);
        },
        true));
    #endregion

    #region List Values

    /// <summary>
    /// Labels are fixed, not localized, so LanguageChanged leaves this list alone.
    /// </summary>
    public MvxObservableCollection<KeyValuePair<string, CalculateUsing>> CalculateUsingList { get; } = new MvxObservableCollection<KeyValuePair<string, CalculateUsing>>
    {
        new KeyValuePair<string, CalculateUsing>("T20",CalculateUsing.T20),
        new KeyValuePair<string, CalculateUsing>("T30",CalculateUsing.T30)
    };

    /// <summary>
    /// The "{.1}" interpolation is formatted with the culture current when the view model is built,
    /// so it reads "0,1 dB" under a comma-decimal culture and keeps that text after later language
    /// switches.
    /// </summary>
    public MvxObservableCollection<KeyValuePair<string, Precision>> RefCurveIncrementList { get; } = new MvxObservableCollection<KeyValuePair<string, Precision>>
    {
        new KeyValuePair<string, Precision>("1 dB",Precision.onedB),
        new KeyValuePair<string, Precision>($"{.1} dB",Precision.tenthdB)
    };
    #endregion
    /// <summary>
    /// _textProvider must be assigned before LanguageChanged runs, because GetText uses it while
    /// the lists are built. The project service events are subscribed before that first run.
    /// </summary>
    public CalculationSettingsViewModel(IProjectService projectService, IMvxTextProvider textProvider, IHelpService helpService)
    {
        _projectService = projectService;
        _projectService.SelectedMeasurementsChanged += _projectService_SelectedMeasurementsChanged;
        _projectService.PropertyChanged += _projectService_PropertyChanged;
        _textProvider = textProvider;
        StandardList = ResultCalculations.StandardList;

        var programSettings = Mvx.IoCProvider.Resolve<IProgramSettings>();
        // The handler ignores its sender and arguments and rebuilds everything through
        // LanguageChanged.
        programSettings.LanguageChanged += (sender, args) => LanguageChanged();
        LanguageChanged();
        _helpService = helpService;
    }
    /// <summary>
    /// Rebuilds each localized list and raises its notice, then calls ProjectChanged. KeyValuePair
    /// equality compares both key and value, so the old selections would match nothing in the
    /// relabelled lists until they are re-picked from the new ones.
    /// </summary>
    private void LanguageChanged()
    {
        TaskList = new MvxObservableCollection<KeyValuePair<string, SuppTask>>
        {
            new KeyValuePair<string, SuppTask>(GetText("Airborne"),SuppTask.Airborne),
            new KeyValuePair<string, SuppTask>(GetText("Facade"),SuppTask.Facade),
            new KeyValuePair<string, SuppTask>(GetText("Impact"),SuppTask.Impact)
        };
        RaisePropertyChanged(nameof(TaskList));

        ReuseList = new MvxObservableCollection<KeyValuePair<string, ReUseMode>>
        {
            new KeyValuePair<string, ReUseMode>(GetText("Automatic"),ReUseMode.Automatic),
            new KeyValuePair<string, ReUseMode>(GetText("On"),ReUseMode.On),
            new KeyValuePair<string, ReUseMode>(GetText("Off"),ReUseMode.Off)
        };
        RaisePropertyChanged("ReuseList");

        FloorTypeList = new MvxObservableCollection<KeyValuePair<string, FloorType>>
        {
            new KeyValuePair<string, FloorType>(GetText("Wood"),FloorType.wood),
            new KeyValuePair<string, FloorType>(GetText("Stone"),FloorType.stone)
        };
        RaisePropertyChanged("FloorTypeList");

        TrafficTypeList = new MvxObservableCollection<KeyValuePair<string, TrafficType>>
        {
            new KeyValuePair<string, TrafficType>(GetText("Road"),TrafficType.road),
            new KeyValuePair<string, TrafficType>(GetText("Rail"),TrafficType.rail),
            new KeyValuePair<string, TrafficType>(GetText("Air"),TrafficType.air),
            new KeyValuePair<string, TrafficType>(GetText("Other"),TrafficType.other)
        };
        RaisePropertyChanged("TrafficTypeList");

        // The enum type is fully qualified because, inside this class, RoomBackgroundResult names
        // the property of that name, not the enum.
        RoomBackgroundResultList = new MvxObservableCollection<KeyValuePair<string, RoomBackgroundResult>>
        {
            new KeyValuePair<string, RoomBackgroundResult>(GetText(global::DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation.RoomBackgroundResult.One.ToString()), global::DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation.RoomBackgroundResult.One),
            new KeyValuePair<string, RoomBackgroundResult>(GetText(global::DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation.RoomBackgroundResult.Two.ToString()), global::DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation.RoomBackgroundResult.Two),
            new KeyValuePair<string, RoomBackgroundResult>(GetText(global::DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation.RoomBackgroundResult.Three.ToString()), global::DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation.RoomBackgroundResult.Three)
        };
        RaisePropertyChanged(nameof(RoomBackgroundResultList));

        RaisePropertyChanged(nameof(LocalizableString));

        ProjectChanged();
    }

    /// <summary>
    /// Wraps the text provider with empty namespace and type ids, so callers pass only the resource
    /// key.
    /// </summary>
    private string GetText(string txt)
    {
        return _textProvider.GetText("", "", txt);
    }

    /// <summary>
    /// ProjectChanged runs only when CurrentProject itself changes. The visibility and label
    /// notices below are raised for any property change the service reports, because they depend on
    /// the test type and the standard.
    /// </summary>
    private void _projectService_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(IProjectService.CurrentProject))
            ProjectChanged();

        RaisePropertyChanged(nameof(IsL1Visible));
        RaisePropertyChanged("CalculationsL1L2CheckStdDeviationTxt");
        RaisePropertyChanged(nameof(IsRubberHammerVisible));
        RaisePropertyChanged(nameof(IsFloorTypeEnabled));
        RaisePropertyChanged(nameof(IsCrVisible));
        RaisePropertyChanged(nameof(IsTrafficTypeVisible));
        RaisePropertyChanged(nameof(IsOILRVisible));
        RaisePropertyChanged(nameof(IsNumberOfElementsVisible));
        RaisePropertyChanged(nameof(CalculationsL1Check6dBRuleText));
    }

    /// <summary>
    /// A change of selected measurements reloads every field from the current project's setup.
    /// </summary>
    private void _projectService_SelectedMeasurementsChanged(object sender, EventArgs e)
    {
        ProjectChanged();
    }

    /// <summary>
    /// A null project returns early and leaves the previous values in place. Fields are assigned
    /// directly, so no setup write, save, reload or warning box happens. A list lookup with no
    /// match yields default(KeyValuePair), which leaves the selector empty.
    /// </summary>
    private void ProjectChanged()
    {
        if (_projectService.CurrentProject == null)
            return;

        _selectedCalculateUsing = CalculateUsingList.FirstOrDefault(p => p.Value == _projectService.CurrentProject.AppSetup.CalculateUsing);
        RaisePropertyChanged(nameof(SelectedCalculateUsing));

        _selectedTask = TaskList.FirstOrDefault(p => p.Value == _projectService.CurrentProject.CurrentTestType);
        RaisePropertyChanged(nameof(SelectedTask));

        _selectedStandard = StandardList.FirstOrDefault(p => p.Value == _projectService.CurrentProject.AppSetup.Standard);
        RaisePropertyChanged(nameof(SelectedStandard));

        // A NaN setup value shows as an empty box rather than "NaN".
        _t0 = !float.IsNaN(_projectService.CurrentProject.AppSetup.T0) ? _projectService.CurrentProject.AppSetup.T0.ToString("n2") : "";
        RaisePropertyChanged(nameof(T0));

        _correctForBackgroundNoise = _projectService.CurrentProject.AppSetup.CorrectForBackgroundNoise;
        RaisePropertyChanged(nameof(CorrectForBackgroundNoise));

        _checkFor6dBRule = _projectService.CurrentProject.AppSetup.L1Check6dBRule;
        RaisePropertyChanged(nameof(CheckFor6dBRule));

        _checkForStdDeviation = _projectService.CurrentProject.AppSetup.L1L2CheckStdDeviation;
        RaisePropertyChanged(nameof(CheckForStdDeviation));

        // The notice for this field is raised further down, together with the 6/8 dB rule label,
        // and still before the method returns.
        _ensembleAverage = _projectService.CurrentProject.AppSetup.EnsembleAveraging;

        _correctLowFrequency = _projectService.CurrentProject.AppSetup.CorrectLowFrequency;
        RaisePropertyChanged(nameof(CorrectLowFrequency));

        _refCurveIncrement = RefCurveIncrementList.FirstOrDefault(p => p.Value == _projectService.CurrentProject.AppSetup.RefCurveIncrement);
        RaisePropertyChanged(nameof(SelectedRefCurveIncrement));

        RaisePropertyChanged(nameof(EnsembleAverage));
        RaisePropertyChanged(nameof(CalculationsL1Check6dBRuleText));

        _measurementControlL1Reuse = ReuseList.FirstOrDefault(p => p.Value == _projectService.CurrentProject.AppSetup.ReUseL1);
        RaisePropertyChanged(nameof(MeasurementControlL1Reuse));

        _measurementControlB2Reuse = ReuseList.FirstOrDefault(p => p.Value == _projectService.CurrentProject.AppSetup.ReUseB2);
        RaisePropertyChanged(nameof(MeasurementControlB2Reuse));

        _measurementControlT2Reuse = ReuseList.FirstOrDefault(p => p.Value == _projectService.CurrentProject.AppSetup.ReUseT2);
        RaisePropertyChanged(nameof(MeasurementControlT2Reuse));

        _rubberHammer = _projectService.CurrentProject.AppSetup.RubberHammer;
        RaisePropertyChanged(nameof(RubberHammer));

        _calculationsFloorType = FloorTypeList.FirstOrDefault(p => p.Value == _projectService.CurrentProject.AppSetup.FloorType);
        RaisePropertyChanged(nameof(CalculationsFloorType));

        // "f0" rounds the stored float to a whole number for display only; the stored value is not
        // changed.
        _cr = !float.IsNaN(_projectService.CurrentProject.AppSetup.Cr) ? _projectService.CurrentProject.AppSetup.Cr.ToString("f0") : "";
        RaisePropertyChanged(nameof(Cr));

        _cl = !float.IsNaN(_projectService.CurrentProject.AppSetup.CL) ? _projectService.CurrentProject.AppSetup.CL.ToString("f0") : "";
        RaisePropertyChanged(nameof(CL));

        _calculationsTrafficType = TrafficTypeList.FirstOrDefault(p => p.Value == _projectService.CurrentProject.AppSetup.TrafficType);
        RaisePropertyChanged(nameof(CalculationsTrafficType));

        _OILR = !float.IsNaN(_projectService.CurrentProject.AppSetup.COILR_Correction) ? _projectService.CurrentProject.AppSetup.COILR_Correction.ToString("f0") : "";
        RaisePropertyChanged(nameof(OILR));

        _OITL = !float.IsNaN(_projectService.CurrentProject.AppSetup.OITL_Correction) ? _projectService.CurrentProject.AppSetup.OITL_Correction.ToString("f0") : "";
        RaisePropertyChanged(nameof(OITL));

        // NumberOfElements is converted with ToString and has no NaN check, unlike the float
        // settings above.
        _numberOfElements = _projectService.CurrentProject.AppSetup.NumberOfElements.ToString();
        RaisePropertyChanged(nameof(NumberOfElements));

        // Matches against RoomBackgroundResultList, which LanguageChanged has just rebuilt before
        // this method runs.
        _roomBackgroundResult = RoomBackgroundResultList.FirstOrDefault(p => p.Value == _projectService.CurrentProject.AppSetup.RoomsBckResult);
        RaisePropertyChanged(nameof(RoomBackgroundResult));
    }
}
