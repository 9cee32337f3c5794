/*
 * Binds the SPC room setup settings of the current project to a WPF view. Each getter reads the
 * AppSetup of the project captured at construction. Each setter writes through the project
 * service's UpdateAppSetup under a string key and then raises PropertyChanged so the binding
 * re-reads the getter. Rejected input skips the write but still raises PropertyChanged, which
 * pushes the stored value back into the control; some rejections also show a message box through
 * WriteMessage. Changing the indoor method, source type or output mode also raises notifications
 * for the properties that depend on them.
 */
using System;
using System.Collections.Generic;
using PRIROLOR.Platform.Presentation.WPFStyles;
using MvvmCross.Localization;
using DORRIBEX.Shared.Core.Ba.Services;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing.Enumerations;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Models;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    public class ProjectSetupRoomSPCViewModel: BaseViewModel
    {
        #region Fields

        /// <summary>
        /// All writes go through this service rather than straight to _project.
        /// </summary>
        private readonly IBaProjectService _projectService;
        /// <summary>
        /// Captured once in the constructor from CurrentProject, and every getter reads from this
        /// object.
        /// </summary>
        private readonly IProject _project;

        private string _localizableString;

        /// <summary>
        /// Used as the owner window for the error message boxes shown by WriteMessage; it stays
        /// null until the view sets it.
        /// </summary>
        private System.Windows.Window _parentWindow;

        /// <summary>
        /// Set while a message box is open, so that further WriteMessage calls during the modal box
        /// are dropped instead of stacking a second box.
        /// </summary>
        private bool _messageBoxOpen;
        #endregion

        #region Events

        /// <summary>
        /// Raised by FieldSelected with the name of the field that took focus.
        /// </summary>
        public event EventHandler<FieldGotFocusEvenArgs> FieldGotFocus;

        #endregion

        #region Properties
        public string LocalizableString
        {
            get => _localizableString;
            set => SetProperty(ref _localizableString, value);
        }

        public System.Windows.Window ParentWindow
        {
            get => _parentWindow;
            set => _parentWindow = value;
        }

        /// <summary>
        /// The null-conditional chain makes this false when there is no project or AppSetup, while
        /// the other getters dereference both directly.
        /// </summary>
        public bool IsSRMicEnabled => _project?.AppSetup?.SpcIndoorMethod == IndoorMethod.DiscretePoints;

        /// <summary>
        /// Built anew on each read, with DiscretePoints at index 0 and Scanning at index 1 to match
        /// the mapping in SelectedIndoorMethodIndex.
        /// </summary>
        public IList<string> IndoorMethodEntries => new List<string>
        {
            this["DiscretePoints"],
            this["Scanning"]
        };

        public int SelectedIndoorMethodIndex
        {
            // Any method other than DiscretePoints is shown as index 1.
            get => _project.AppSetup.SpcIndoorMethod == IndoorMethod.DiscretePoints ? 0 : 1;
            set
            {
                // Index 0 maps to DiscretePoints and any other index to Scanning.
                var selected = value == 0 ? IndoorMethod.DiscretePoints : IndoorMethod.Scanning;
                if (selected != _project.AppSetup.SpcIndoorMethod)
                {
                    // The shared SPCSetupViewModel helper runs right after the method is stored.
                    // The notifications that follow make the view re-read the mic counts,
                    // measurement-time selections, SR preset time parts and IsSRMicEnabled.
                    _projectService.UpdateAppSetup("SpcIndoorMethod", selected);
                    DORRIBEX.Shared.Core.ViewModels.SPCSetupViewModel.UpdateAppSetupSPCIndoorMethod(selected, _projectService);
                    RaisePropertyChanged(nameof(SelectedIndoorMethodIndex));
                    RaisePropertyChanged(nameof(NoOfSRMicPerSource));
                    RaisePropertyChanged(nameof(NoOfRPMicPerSource));
                    RaisePropertyChanged(nameof(SelectedMeasurementTimeSRIndex));
                    RaisePropertyChanged(nameof(SelectedMeasurementTimeRPIndex));
                    RaisePropertyChanged(nameof(SelectedHourSR));
                    RaisePropertyChanged(nameof(SelectedMinuteSR));
                    RaisePropertyChanged(nameof(SelectedSecondSR));
                    RaisePropertyChanged(nameof(IsSRMicEnabled));
                }
            }
        }
        /// <summary>
        /// SelectedIncrementValueIndex casts the index directly to MeasurementIncrement, so this
        /// order, Standard then Premium, must match the enum's numeric values.
        /// </summary>
        public IList<string> IncrementValues => new List<string>
        {
            this[MeasurementIncrement.Standard.ToString()],
            this[MeasurementIncrement.Premium.ToString()],
        };

        public int SelectedIncrementValueIndex
        {
            get => (int)_project.AppSetup.SPCIncrement;
            set
            {
                // There is no range or change check here, so every set writes to the service, even
                // when the index is unchanged.
                _projectService.UpdateAppSetup("SPCIncrement", (MeasurementIncrement)value);
                RaisePropertyChanged(nameof(SelectedIncrementValueIndex));
            }
        }

        public int NoOfSources
        {
            get => _project.AppSetup.SPCNoOfSources;
            set
            {
                // Accepts 2 to 10 inclusive. For example, 1 shows the range message and reverts
                // the field. SelectedOutputModeIndex writes 1 directly and bypasses this check.
                if (!ValidateNumber(value, 2, 10))
                {
                    RaisePropertyChanged(nameof(NoOfSources));
                    return;
                }
                _projectService.UpdateAppSetup("SPCNoOfSources", value);
                RaisePropertyChanged(nameof(NoOfSources));
            }
        }

        public int NoOfSRMicPerSource
        {
            get => _project.AppSetup.SPCNoOfSRMic;
            set
            {
                // With DiscretePoints the count must be 5 to 10 inclusive.
                if (_project.AppSetup.SpcIndoorMethod == IndoorMethod.DiscretePoints && !ValidateNumber(value, 5, 10))
                {
                    RaisePropertyChanged(nameof(NoOfSRMicPerSource));
                    return;
                }
                // With Scanning the only accepted count is 1, and any other value shows the
                // locked-setting message and reverts.
                if (_project.AppSetup.SpcIndoorMethod == IndoorMethod.Scanning && value != 1)
                {
                    WriteMessage(this["SettingLockedSPCScanning"]);
                    RaisePropertyChanged(nameof(NoOfSRMicPerSource));
                    return;
                }
                _projectService.UpdateAppSetup("SPCNoOfSRMic", value);
                // This is the only setter here that also uploads the project to the SLM after
                // saving. It uploads the service's CurrentProject rather than the captured
                // _project.
                _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                RaisePropertyChanged(nameof(NoOfSRMicPerSource));

            }
        }

        public int NoOfRPMicPerSource
        {
            get => _project.AppSetup.SPCNoOfRPMic;
            set
            {
                // Accepts 1 to 10 inclusive.
                if (!ValidateNumber(value, 1, 10))
                {
                    RaisePropertyChanged(nameof(NoOfRPMicPerSource));
                    return;
                }
                _projectService.UpdateAppSetup("SPCNoOfRPMic", value);
                RaisePropertyChanged(nameof(NoOfRPMicPerSource));
            }
        }

        /// <summary>
        /// Index 0 is Manual and index 1 is Preset, matching both measurement-time index
        /// properties.
        /// </summary>
        public IList<string> MeasurementTimeEntries => new List<string>
        {
            this[ MeasurementTime.Manual.ToString()],
            this[ MeasurementTime.Preset.ToString()]
        };

        public int SelectedMeasurementTimeSRIndex
        {
            get => _project.AppSetup.SPCSRMeasurementTime == MeasurementTime.Manual ? 0 : 1;
            set
            {
                // Index 0 maps to Manual and any other index to Preset.
                _projectService.UpdateAppSetup("SPCSRMeasurementTime", value == 0 ? MeasurementTime.Manual : MeasurementTime.Preset);
                RaisePropertyChanged(nameof(SelectedMeasurementTimeSRIndex));
            }
        }

        public int SelectedMeasurementTimeRPIndex
        {
            get => _project.AppSetup.SPCRPMeasurementTime == MeasurementTime.Manual ? 0 : 1;
            set
            {
                _projectService.UpdateAppSetup("SPCRPMeasurementTime", value == 0 ? MeasurementTime.Manual : MeasurementTime.Preset);
                RaisePropertyChanged(nameof(SelectedMeasurementTimeRPIndex));
            }
        }

        public int SelectedHourSR
        {
            get => _project.AppSetup.SPCSRPresetTime.Hours;
            set
            {
                // The new hour is combined with the minute and second currently read from the
                // getters. The result is saved only if it lies between 1 and 3600 seconds;
                // otherwise it is dropped without a message. For example, with 30 min 0 s, setting
                // hour 1 gives 5400 s and is rejected, while 1:00:00 gives exactly 3600 s and is
                // saved.
                TimeSpan timeSpan = new TimeSpan(value, SelectedMinuteSR, SelectedSecondSR);
                if (ValidatePresetTime(value, SelectedMinuteSR, SelectedSecondSR))
                {
                    _projectService.UpdateAppSetup("SPCSRPresetTime", timeSpan);
                }
                RaisePropertyChanged(nameof(SelectedHourSR));
            }
        }

        public int SelectedMinuteSR
        {
            get => _project.AppSetup.SPCSRPresetTime.Minutes;
            set
            {
                // With 0 h and 0 s, setting minute 0 gives 0 s, which is below the 1-second
                // minimum, so nothing is saved and the field reverts.
                var timeSpan = new TimeSpan(SelectedHourSR, value, SelectedSecondSR);
                if (ValidatePresetTime(SelectedHourSR, value, SelectedSecondSR))
                {
                    _projectService.UpdateAppSetup("SPCSRPresetTime", timeSpan);
                }
                RaisePropertyChanged(nameof(SelectedMinuteSR));
            }
        }

        public int SelectedSecondSR
        {
            get => _project.AppSetup.SPCSRPresetTime.Seconds;
            set
            {
                // With 1 h 0 min, any second above 0 exceeds 3600 s and is rejected.
                var timeSpan = new TimeSpan(SelectedHourSR, SelectedMinuteSR, value);
                if (ValidatePresetTime(SelectedHourSR, SelectedMinuteSR, value))
                {
                    _projectService.UpdateAppSetup("SPCSRPresetTime", timeSpan);
                } 
                RaisePropertyChanged(nameof(SelectedSecondSR));
            }
        }

        public int SelectedHourRP
        {
            get => _project.AppSetup.SPCRPPresetTime.Hours;
            set
            {
                // The RP preset time follows the same rules as the SR time: it is built from the
                // current parts and saved only when it totals 1 to 3600 seconds.
                TimeSpan timeSpan = new TimeSpan(value, SelectedMinuteRP, SelectedSecondRP);
                if (ValidatePresetTime(value, SelectedMinuteRP, SelectedSecondRP))
                {
                    _projectService.UpdateAppSetup("SPCRPPresetTime", timeSpan);
                }
                RaisePropertyChanged(nameof(SelectedHourRP));
            }
        }

        public int SelectedMinuteRP
        {
            get => _project.AppSetup.SPCRPPresetTime.Minutes;
            set
            {
                var timeSpan = new TimeSpan(SelectedHourRP, value, SelectedSecondRP);
                if (ValidatePresetTime(SelectedHourRP, value, SelectedSecondRP))
                {
                    _projectService.UpdateAppSetup("SPCRPPresetTime", timeSpan);
                }
                RaisePropertyChanged(nameof(SelectedMinuteRP));
            }
        }

        public int SelectedSecondRP
        {
            get => _project.AppSetup.SPCRPPresetTime.Seconds;
            set
            {
                var timeSpan = new TimeSpan(SelectedHourRP, SelectedMinuteRP, value);
                if (ValidatePresetTime(SelectedHourRP, SelectedMinuteRP, value))
                {
                    _projectService.UpdateAppSetup("SPCRPPresetTime", timeSpan);
                }
                RaisePropertyChanged(nameof(SelectedSecondRP));
            }
        }

        public float TriggerLevel
        {
            get => _project.AppSetup.TriggerLevelSPC;
            set
            {
                // The bounds are 0 to 120 inclusive and are checked on the float, so 120.5 is
                // rejected. The message reuses the ValidateNumber template with these bounds.
                if (value < 0 || value > 120)
                {
                    WriteMessage(String.Format(this["ValidateNumber"], 0, 120));
                    RaisePropertyChanged(nameof(TriggerLevel));
                    return;
                }
                _projectService.UpdateAppSetup("TriggerLevelSPC", value);
                RaisePropertyChanged(nameof(TriggerLevel));
            }
        }

        /// <summary>
        /// The trigger level is editable only under manual source control.
        /// </summary>
        public bool IsTriggerLevelEnabled => _project.AppSetup.SourceControlSPC == SourceControlEnumeration.Manual;

        public IList<string> SourceTypeEntries => new List<string>
        {
            this["Manual"],
            this["Ixvolio"]
        };

        public int SelectedSourceTypeIndex
        {
            get => (int)_project.AppSetup.SourceControlSPC;
            set
            {
                // The index is cast directly to the enum, so the order Manual, Ixvolio in
                // SourceTypeEntries must match SourceControlEnumeration.
                var selected = (SourceControlEnumeration)value;
                // An unchanged selection writes nothing. A change also refreshes IsIxvolioMode and
                // IsTriggerLevelEnabled, because both derive from SourceControlSPC.
                if (selected != _project.AppSetup.SourceControlSPC)
                {
                    _projectService.UpdateAppSetup("SourceControlSPC", selected);
                    RaisePropertyChanged(nameof(SelectedSourceTypeIndex));
                    RaisePropertyChanged(nameof(IsIxvolioMode));
                    RaisePropertyChanged(nameof(IsTriggerLevelEnabled));
                }
            }
        }

        /// <summary>
        /// Any source control other than the zero value counts as Ixvolio mode.
        /// </summary>
        public bool IsIxvolioMode => (int)_project.AppSetup.SourceControlSPC != 0;

        /// <summary>
        /// SelectedNoiseTypeIndex casts the index directly to SourceControlNoiseType, so Pink then
        /// White must match that enum's order.
        /// </summary>
        public IList<string> NoiseTypeEntries => new List<string>
        {
            this["Pink"],
            this["White"]
        };

        public int SelectedNoiseTypeIndex
        {
            get => (int)_project.AppSetup.SourceControlSPCNoiseType;
            set
            {
                var selected = (SourceControlNoiseType)value;
                if (selected != _project.AppSetup.SourceControlSPCNoiseType)
                {
                    _projectService.UpdateAppSetup("SourceControlSPCNoiseType", selected);
                    RaisePropertyChanged(nameof(SelectedNoiseTypeIndex));
                }
            }
        }

        public int EscapeTime
        {
            get => _project.AppSetup.EscapeTimeSPC;
            set
            {
                // Accepts 0 to 60 inclusive, so zero is valid here, unlike BuildUpTime.
                if (!ValidateNumber(value, 0, 60))
                {
                    RaisePropertyChanged(nameof(EscapeTime));
                    return;
                }
                _projectService.UpdateAppSetup("EscapeTimeSPC", value);
                RaisePropertyChanged(nameof(EscapeTime));
            }
        }

        public int BuildUpTime
        {
            get => _project.AppSetup.BuildUpTimeSPC;
            set
            {
                // Accepts 1 to 10 inclusive.
                if (!ValidateNumber(value, 1, 10))
                {
                    RaisePropertyChanged(nameof(BuildUpTime));
                    return;
                }

                _projectService.UpdateAppSetup("BuildUpTimeSPC", value);
                RaisePropertyChanged(nameof(BuildUpTime));
            }
        }

        public int OutputLevel
        {
            get => _project.AppSetup.SourceControlSPCOutputGain;
            set
            {
                // Always sets the value as negative. We don't want to allow display of positive values.
                var correctedValue = value > 0 ? -value : value;
                // The check runs after negation, so the stored range is -90 to 0. For example, 40
                // is saved as -40, while 95 becomes -95 and is rejected with the output gain
                // message.
                if (correctedValue < -90)
                {
                    WriteMessage(this["OutputGainRange"]);
                    RaisePropertyChanged(nameof(OutputLevel));
                    return;
                }
                _projectService.UpdateAppSetup("SourceControlSPCOutputGain", correctedValue);
                RaisePropertyChanged(nameof(OutputLevel));
            }
        }

        public IList<string> OutputModeEntries => new List<string>
        {
            this["Bridge"],
            this["DualChannel"]
        };

        public int SelectedOutputModeIndex
        {
            get => (int)_project.AppSetup.SourceControlSPCOutputMode;
            set
            {
                // The values for the enumeration is the same as the indexes in the list, hence this is a one to one match.
                var selected = (SourceControlOutputMode)(value);
                if (selected != _project.AppSetup.SourceControlSPCOutputMode)
                {
                    // The source count is written straight to the service, so the 2–10 check in
                    // the NoOfSources setter does not apply. Switching back to Bridge leaves the
                    // count at 1 until it is edited.
                    if (selected == SourceControlOutputMode.DualChannel)
                    {
                        // If dual channel, always number of sources to 1
                        _projectService.UpdateAppSetup("SPCNoOfSources", 1);
                        RaisePropertyChanged(nameof(NoOfSources));
                    }

                    _projectService.UpdateAppSetup("SourceControlSPCOutputMode", selected);
                    RaisePropertyChanged(nameof(SelectedOutputModeIndex));
                }
            }
        }

        public bool PowerCompensation
        {
            get => _project.AppSetup.SourceControlSPCPowerCompensation;
            set
            {
                // This setter has no check and always writes.
                _projectService.UpdateAppSetup("SourceControlSPCPowerCompensation", value);
                RaisePropertyChanged(nameof(PowerCompensation));
            }
        }

        /// <summary>
        /// Exposes the shared list from SPCSetupViewModel without copying it.
        /// </summary>
        public static List<string> ResultParameters => DORRIBEX.Shared.Core.ViewModels.SPCSetupViewModel.ResultParameters;
        #endregion

        #region Initialization
        /// <summary>
        /// Captures the service's current project, then raises notifications for all properties so
        /// that bindings made before construction finished read the initial values.
        /// </summary>
        public ProjectSetupRoomSPCViewModel(IMvxTextProvider textProvider, IBaProjectService projectService) : base(textProvider)
        {
            _projectService = projectService;
            _project = _projectService.CurrentProject;

            RaiseAllPropertiesChanged();

        }
        #endregion

        #region Methods
        public void FieldSelected(string name)
        {
            // Does nothing when no handler is attached.
            FieldGotFocus?.Invoke(this, new FieldGotFocusEvenArgs(name));
        }

        /// <summary>
        /// Bounds are inclusive. For example, ValidateNumber(11, 1, 10) shows the template filled
        /// with 1 and 10 and returns false, and the caller then raises PropertyChanged to revert.
        /// </summary>
        private bool ValidateNumber(int value, int lower, int upper)
        {
            if (value < lower || value > upper)
            {
                WriteMessage(String.Format(this["ValidateNumber"], lower, upper));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true only for totals from one second to one hour inclusive. Unlike
        /// ValidateNumber, it shows no message.
        /// </summary>
        private bool ValidatePresetTime(int hour, int min, int sec)
        {
            var testValue = new TimeSpan(hour, min, sec);
            if (testValue.TotalSeconds < 1 || testValue.TotalSeconds > 3600)
            {
                return false;
            }  
            return true;
        }

        private void WriteMessage(string msg)
        {
            // The flag is set before Show and cleared after it returns, so any WriteMessage call
            // made while the modal box is open is ignored.
            if (_messageBoxOpen)
                return;
            _messageBoxOpen = true;
            EnvMessageBox.Show(ParentWindow, msg, this["Error"],
                System.Windows.MessageBoxButton.OK, BKMessageBoxIcons.Exclamation);
            _messageBoxOpen = false;
        }

        #endregion
    }
}
