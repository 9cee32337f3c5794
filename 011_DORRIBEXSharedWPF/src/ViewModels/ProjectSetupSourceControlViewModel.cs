/*
 * Exposes the current project's source-control settings to WPF bindings, for the airborne, facade
 * and T2 groups, plus one impact build-up time. Every getter reads the AppSetup of the project
 * captured in the constructor. Every setter writes through IBaProjectService.UpdateAppSetup, keyed
 * by the setting's property name, and then raises change notifications so bound controls re-read.
 * Two-choice settings are shown as index 0 or 1 into a localized two-item list. Numeric setters
 * first range-check with ValidateNumber, which shows an error message box owned by ParentWindow
 * and leaves the stored value untouched when the check fails.
 */
using PRIROLOR.Platform.Presentation.WPFStyles;
using MvvmCross.Commands;
using MvvmCross.Localization;
using DORRIBEX.Shared.Core;
using DORRIBEX.Shared.Core.Ba.Services;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Models;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    public class ProjectSetupSourceControlViewModel : BaseViewModel
    {
        #region external environment
        /// <summary>
        /// Supplies the project at construction and receives every write; no setter assigns
        /// AppSetup members directly.
        /// </summary>
        private readonly IBaProjectService _projectService;
        #endregion

        #region fields
        /// <summary>
        /// Taken from the service once in the constructor, so later changes to the service's
        /// CurrentProject are not followed here.
        /// </summary>
        private readonly IProject _project;
        private string _localizableString;
        /// <summary>
        /// Used only as the owner window for validation messages; it must be assigned by the view
        /// before a rejected value can show its message with an owner.
        /// </summary>
        private Window _parentWindow;
        #endregion

        #region events
        /// <summary>
        /// Raised by FieldSelected with the name passed in, so listeners can react to which input
        /// has focus.
        /// </summary>
        public event EventHandler<FieldGotFocusEvenArgs> FieldGotFocus;
        #endregion

        #region properties
        public string LocalizableString
        {
            get { return _localizableString; }
            set { SetProperty(ref _localizableString, value); }
        }

        /// <summary>
        /// Plain auto-style property with no change notification; assigning it does not update any
        /// binding.
        /// </summary>
        public Window ParentWindow
        {
            get { return _parentWindow; }
            set { _parentWindow = value; }
        }

        /// <summary>
        /// A fresh image source is looked up by node type on every get; the Impact and Facade icons
        /// below work the same way.
        /// </summary>
        public System.Windows.Media.ImageSource AirborneIcon
        {
            get { return Icons.GetImageSourceFromNodeTypeName(IconsTypes.Airborne); }
        }

        public System.Windows.Media.ImageSource ImpactIcon
        {
            get { return Icons.GetImageSourceFromNodeTypeName(IconsTypes.Impact); }
        }

        public System.Windows.Media.ImageSource FacadeIcon
        {
            get { return Icons.GetImageSourceFromNodeTypeName(IconsTypes.Facade); }
        }

        /// <summary>
        /// Builds a new list on each get, and its order defines the index mapping used by the
        /// source-type selectors: 0 is LTP, 1 is Ixvolio. Labels are localized through the indexer,
        /// with the enum name as the key.
        /// </summary>
        public IList<string> SourceTypeValues
        {
            get { return new List<string> { this[SourceControlEnumeration.LTP.ToString()], this[SourceControlEnumeration.Ixvolio.ToString()] }; }
        }

        /// <summary>
        /// Any stored value other than LTP reads as 1. The setter maps 0 to LTP and every other
        /// index, including -1 from a cleared selection, to Ixvolio. It also raises
        /// IsL1L2IxvolioAirborne, because that flag derives from the same setting.
        /// </summary>
        public int SelectedL1L2SourceTypeAirborneIndex
        {
            get
            {
                return SourceControlEnumeration.LTP == _project.AppSetup.SourceControlL1L2Airborne ? 0 : 1;
            }
            set
            {
                _projectService.UpdateAppSetup(nameof(_project.AppSetup.SourceControlL1L2Airborne), (value == 0) ? SourceControlEnumeration.LTP : SourceControlEnumeration.Ixvolio);
                RaisePropertyChanged("SelectedL1L2SourceTypeAirborneIndex");
                RaisePropertyChanged("IsL1L2IxvolioAirborne");
            }
        }

        /// <summary>
        /// Same mapping as the airborne selector, applied to the facade setting; it raises
        /// IsL1L2IxvolioFacade for the same reason.
        /// </summary>
        public int SelectedL1L2SourceTypeFacadeIndex
        {
            get
            {
                return SourceControlEnumeration.LTP == _project.AppSetup.SourceControlL1L2Facade ? 0 : 1;
            }
            set
            {
                _projectService.UpdateAppSetup(nameof(_project.AppSetup.SourceControlL1L2Facade), (value == 0) ? SourceControlEnumeration.LTP : SourceControlEnumeration.Ixvolio);
                RaisePropertyChanged("SelectedL1L2SourceTypeFacadeIndex");
                RaisePropertyChanged("IsL1L2IxvolioFacade");
            }
        }

        /// <summary>
        /// Derived, read-only flag; its change notification comes from
        /// SelectedL1L2SourceTypeAirborneIndex's setter and from the constructor's
        /// RaiseAllPropertiesChanged.
        /// </summary>
        public bool IsL1L2IxvolioAirborne
        {
            get
            {
                return _project.AppSetup.SourceControlL1L2Airborne == SourceControlEnumeration.Ixvolio;
            }
        }

        public bool IsL1L2IxvolioFacade
        {
            get
            {
                return _project.AppSetup.SourceControlL1L2Facade == SourceControlEnumeration.Ixvolio;
            }
        }

        /// <summary>
        /// True only when the T2 source is Ixvolio and the excitation is interrupted noise. For
        /// example, an Ixvolio source with any other excitation gives false.
        /// SelectedT2SourceTypeIndex raises its change.
        /// </summary>
        public bool IsT2Ixvolio
        {
            get
            {
                return _project.AppSetup.SourceControlT2 == SourceControlEnumeration.Ixvolio && IsInterruptedNoise;
            }
        }

        /// <summary>
        /// Compares the project's excitation against InterruptedNoise; this class has no setter for
        /// excitation.
        /// </summary>
        public bool IsInterruptedNoise
        {
            get
            {
                return _project.AppSetup.Excitation == Core.Models.PostProcessing.Enumerations.Excitation.InterruptedNoise;
            }
        }

        /// <summary>
        /// Order defines the noise-type index mapping: 0 is BandLimitedNoise, 1 is IxvolioNoise.
        /// </summary>
        public IList<string> NoiseTypeValues
        {
            get { return new List<string> { this[SourceControlNoiseType.BandLimitedNoise.ToString()], this[SourceControlNoiseType.IxvolioNoise.ToString()] }; }
        }

        /// <summary>
        /// Any stored value other than BandLimitedNoise reads as 1; any index other than 0 writes
        /// IxvolioNoise. No dependent property is raised.
        /// </summary>
        public int SelectedL1L2NoiseTypeAirborneIndex
        {
            get
            {
                return SourceControlNoiseType.BandLimitedNoise == _project.AppSetup.SourceControlL1L2NoiseTypeAirborne ? 0 : 1;
            }
            set
            {
                _projectService.UpdateAppSetup(nameof(_project.AppSetup.SourceControlL1L2NoiseTypeAirborne), (value == 0) ? SourceControlNoiseType.BandLimitedNoise : SourceControlNoiseType.IxvolioNoise);
                RaisePropertyChanged("SelectedL1L2NoiseTypeAirborneIndex");
            }
        }

        public int SelectedL1L2NoiseTypeFacadeIndex
        {
            get
            {
                return SourceControlNoiseType.BandLimitedNoise == _project.AppSetup.SourceControlL1L2NoiseTypeFacade ? 0 : 1;
            }
            set
            {
                _projectService.UpdateAppSetup(nameof(_project.AppSetup.SourceControlL1L2NoiseTypeFacade), (value == 0) ? SourceControlNoiseType.BandLimitedNoise : SourceControlNoiseType.IxvolioNoise);
                RaisePropertyChanged("SelectedL1L2NoiseTypeFacadeIndex");
            }
        }

        /// <summary>
        /// Accepts 0 to 60 inclusive. On rejection the change is still raised so the control
        /// re-reads the stored value. For example, typing 75 shows the message and the box reverts
        /// to the previous time.
        /// </summary>
        public int L1L2EscapeTimeAirborne
        {
            get
            {
                return _project.AppSetup.EscapeTimeL1L2Airborne;
            }
            set
            {
                // The int converts implicitly to ValidateNumber's double parameter, so the bounds
                // compare exactly.
                if (!ValidateNumber(value, 0, 60))
                {
                    RaisePropertyChanged("L1L2EscapeTimeAirborne");
                    return;
                }
                _projectService.UpdateAppSetup(nameof(_project.AppSetup.EscapeTimeL1L2Airborne), value);
                RaisePropertyChanged("L1L2EscapeTimeAirborne");
            }
        }

        /// <summary>
        /// Same 0 to 60 rule and revert-on-reject behaviour as the airborne escape time.
        /// </summary>
        public int L1L2EscapeTimeFacade
        {
            get
            {
                return _project.AppSetup.EscapeTimeL1L2Facade;
            }
            set
            {
                if (!ValidateNumber(value, 0, 60))
                {
                    RaisePropertyChanged("L1L2EscapeTimeFacade");
                    return;
                }
                _projectService.UpdateAppSetup(nameof(_project.AppSetup.EscapeTimeL1L2Facade), value);
                RaisePropertyChanged("L1L2EscapeTimeFacade");
            }
        }

        /// <summary>
        /// Build-up times accept 0 to 10 inclusive. For example, 10 is stored and 11 is rejected,
        /// with the control reverted.
        /// </summary>
        public int BuildUpTimeAirborne
        {
            get
            {
                return _project.AppSetup.BuildUpTimeL1L2Airborne;
            }
            set
            {
                if (!ValidateNumber(value, 0, 10))
                {
                    RaisePropertyChanged("BuildUpTimeAirborne");
                    return;
                }
                _projectService.UpdateAppSetup(nameof(_project.AppSetup.BuildUpTimeL1L2Airborne), value);
                RaisePropertyChanged("BuildUpTimeAirborne");
            }
        }

        /// <summary>
        /// The only impact setting in this view model; it uses the same 0 to 10 build-up range.
        /// </summary>
        public int BuildUpTimeL2Impact
        {
            get
            {
                return _project.AppSetup.BuildUpTimeL2Impact;
            }
            set
            {
                if (!ValidateNumber(value, 0, 10))
                {
                    RaisePropertyChanged("BuildUpTimeL2Impact");
                    return;
                }
                _projectService.UpdateAppSetup(nameof(_project.AppSetup.BuildUpTimeL2Impact), value);
                RaisePropertyChanged("BuildUpTimeL2Impact");
            }
        }

        /// <summary>
        /// Same 0 to 10 rule as the other build-up times, applied to the facade setting.
        /// </summary>
        public int BuildUpTimeFacade
        {
            get
            {
                return _project.AppSetup.BuildUpTimeL1L2Facade;
            }
            set
            {
                if (!ValidateNumber(value, 0, 10))
                {
                    RaisePropertyChanged("BuildUpTimeFacade");
                    return;
                }
                _projectService.UpdateAppSetup(nameof(_project.AppSetup.BuildUpTimeL1L2Facade), value);
                RaisePropertyChanged("BuildUpTimeFacade");
            }
        }

        /// <summary>
        /// Output gains accept -90 to 0 inclusive. For example, -90 is stored, while 5 or -91 is
        /// rejected and the control reverts.
        /// </summary>
        public int L1L2OutputGainAirborne
        {
            get
            {
                return _project.AppSetup.SourceControlL1L2OutputGainAirborne;
            }
            set
            {
                if (!ValidateNumber(value, -90, 0))
                {
                    RaisePropertyChanged("L1L2OutputGainAirborne");
                    return;
                }
                _projectService.UpdateAppSetup(nameof(_project.AppSetup.SourceControlL1L2OutputGainAirborne), value);
                RaisePropertyChanged("L1L2OutputGainAirborne");
            }
        }

        /// <summary>
        /// Same -90 to 0 rule as the airborne gain.
        /// </summary>
        public int L1L2OutputGainFacade
        {
            get
            {
                return _project.AppSetup.SourceControlL1L2OutputGainFacade;
            }
            set
            {
                if (!ValidateNumber(value, -90, 0))
                {
                    RaisePropertyChanged("L1L2OutputGainFacade");
                    return;
                }
                _projectService.UpdateAppSetup(nameof(_project.AppSetup.SourceControlL1L2OutputGainFacade), value);
                RaisePropertyChanged("L1L2OutputGainFacade");
            }
        }

        /// <summary>
        /// Labels come from SourceControlOutputModeTypeHelper with the text provider instead of the
        /// indexer. The order still defines the mapping: 0 is Channel, 1 is Room.
        /// </summary>
        public IList<string> OutputModeValues
        {
            get { return new List<string> { SourceControlOutputModeTypeHelper.ToString(SourceControlOutputMode.Channel, TextProvider), SourceControlOutputModeTypeHelper.ToString(SourceControlOutputMode.Room, TextProvider) }; }
        }

        /// <summary>
        /// Any stored value other than Channel reads as 1; any index other than 0 writes Room.
        /// </summary>
        public int SelectedOutputModeAirborneIndex
        {
            get
            {
                return SourceControlOutputMode.Channel == _project.AppSetup.SourceControlL1L2OutputModeAirborne ? 0 : 1;
            }
            set
            {
                _projectService.UpdateAppSetup(nameof(_project.AppSetup.SourceControlL1L2OutputModeAirborne), (value == 0) ? SourceControlOutputMode.Channel : SourceControlOutputMode.Room);
                RaisePropertyChanged("SelectedOutputModeAirborneIndex");
            }
        }

        public int SelectedOutputModeFacadeIndex
        {
            get
            {
                return SourceControlOutputMode.Channel == _project.AppSetup.SourceControlL1L2OutputModeFacade ? 0 : 1;
            }
            set
            {
                _projectService.UpdateAppSetup(nameof(_project.AppSetup.SourceControlL1L2OutputModeFacade), (value == 0) ? SourceControlOutputMode.Channel : SourceControlOutputMode.Room);
                RaisePropertyChanged("SelectedOutputModeFacadeIndex");
            }
        }

        /// <summary>
        /// Booleans need no range check and are written straight through the service.
        /// </summary>
        public bool PowerCompensationL1L2Facade
        {
            get
            {
                return _project.AppSetup.SourceControlPowerCompensationL1L2Facade;
            }
            set
            {
                _projectService.UpdateAppSetup(nameof(_project.AppSetup.SourceControlPowerCompensationL1L2Facade), value);
                RaisePropertyChanged("PowerCompensationL1L2Facade");
            }
        }

        public bool PowerCompensationL1L2Airborne
        {
            get
            {
                return _project.AppSetup.SourceControlPowerCompensationL1L2Airborne;
            }
            set
            {
                _projectService.UpdateAppSetup(nameof(_project.AppSetup.SourceControlPowerCompensationL1L2Airborne), value);
                RaisePropertyChanged("PowerCompensationL1L2Airborne");
            }
        }

        /// <summary>
        /// T2 counterpart of the L1/L2 source selectors; raising IsT2Ixvolio keeps the combined T2
        /// flag in step.
        /// </summary>
        public int SelectedT2SourceTypeIndex
        {
            get
            {
                return SourceControlEnumeration.LTP == _project.AppSetup.SourceControlT2 ? 0 : 1;
            }
            set
            {
                _projectService.UpdateAppSetup(nameof(_project.AppSetup.SourceControlT2), (value == 0) ? SourceControlEnumeration.LTP : SourceControlEnumeration.Ixvolio);
                RaisePropertyChanged("SelectedT2SourceTypeIndex");
                RaisePropertyChanged("IsT2Ixvolio");
            }
        }

        /// <summary>
        /// Same mapping as the L1/L2 noise selectors, applied to the T2 setting.
        /// </summary>
        public int SelectedT2NoiseTypeIndex
        {
            get
            {
                return SourceControlNoiseType.BandLimitedNoise == _project.AppSetup.SourceControlT2NoiseType ? 0 : 1;
            }
            set
            {
                _projectService.UpdateAppSetup(nameof(_project.AppSetup.SourceControlT2NoiseType), (value == 0) ? SourceControlNoiseType.BandLimitedNoise : SourceControlNoiseType.IxvolioNoise);
                RaisePropertyChanged("SelectedT2NoiseTypeIndex");
            }
        }

        /// <summary>
        /// Uses the same 0 to 60 range as the L1/L2 escape times.
        /// </summary>
        public int T2EscapeTime
        {
            get
            {
                return _project.AppSetup.EscapeTimeT2;
            }
            set
            {
                if (!ValidateNumber(value, 0, 60))
                {
                    RaisePropertyChanged("T2EscapeTime");
                    return;
                }
                _projectService.UpdateAppSetup(nameof(_project.AppSetup.EscapeTimeT2), value);
                RaisePropertyChanged("T2EscapeTime");
            }
        }

        /// <summary>
        /// Uses the same 0 to 10 range as the other build-up times.
        /// </summary>
        public int T2BuildUpTime
        {
            get
            {
                return _project.AppSetup.BuildUpTimeT2;
            }
            set
            {
                if (!ValidateNumber(value, 0, 10))
                {
                    RaisePropertyChanged("T2BuildUpTime");
                    return;
                }
                _projectService.UpdateAppSetup(nameof(_project.AppSetup.BuildUpTimeT2), value);
                RaisePropertyChanged("T2BuildUpTime");
            }
        }

        /// <summary>
        /// Uses the same -90 to 0 range as the other output gains.
        /// </summary>
        public int T2OutputGain
        {
            get
            {
                return _project.AppSetup.SourceControlT2OutputGain;
            }
            set
            {
                if (!ValidateNumber(value, -90, 0))
                {
                    RaisePropertyChanged("T2OutputGain");
                    return;
                }
                _projectService.UpdateAppSetup(nameof(_project.AppSetup.SourceControlT2OutputGain), value);
                RaisePropertyChanged("T2OutputGain");
            }
        }

        /// <summary>
        /// Written straight through the service with no validation, like the L1/L2 power
        /// compensation flags.
        /// </summary>
        public bool PowerCompensationT2
        {
            get
            {
                return _project.AppSetup.SourceControlPowerCompensationT2;
            }
            set
            {
                _projectService.UpdateAppSetup(nameof(_project.AppSetup.SourceControlPowerCompensationT2), value);
                RaisePropertyChanged("PowerCompensationT2");
            }
        }
        #endregion

        #region constructor
        /// <summary>
        /// The base receives the text provider behind the indexer and TextProvider. _project is
        /// assigned before RaiseAllPropertiesChanged because every getter dereferences it.
        /// </summary>
        public ProjectSetupSourceControlViewModel(IMvxTextProvider textProvider, IBaProjectService projectService) : base(textProvider)
        {
            _projectService = projectService;
            _project = projectService.CurrentProject;
            RaiseAllPropertiesChanged();
        }
        #endregion

        #region private methods
        /// <summary>
        /// Bounds are inclusive. The message uses the localized ValidateNumber template with lower
        /// and upper as format arguments. For example, 61 against 0 to 60 shows the message and
        /// returns false, and the calling setter then skips UpdateAppSetup.
        /// </summary>
        private bool ValidateNumber(double value, double lower, double upper)
        {
            if (value < lower || value > upper)
            {
                WriteMessage(string.Format(this["ValidateNumber"], lower, upper));
                return false;
            }

            return true;
        }

        private void WriteMessage(string msg)
        {
            // Shows an OK-only message with an exclamation icon and the localized Error title,
            // owned by ParentWindow.
            EnvMessageBox.Show(ParentWindow, msg, this["Error"], MessageBoxButton.OK, BKMessageBoxIcons.Exclamation);
        }
        #endregion

        /// <summary>
        /// Intended to be called from the view when an input gains focus; the null-conditional call
        /// means nothing happens when there are no subscribers.
        /// </summary>
        public void FieldSelected(string name)
        {
            FieldGotFocus?.Invoke(this, new FieldGotFocusEvenArgs(name));
        }
    }
}
