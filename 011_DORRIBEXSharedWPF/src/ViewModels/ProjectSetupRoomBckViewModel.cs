/*
 * Binds room background noise setup fields to the current project's AppSetup, writing every change
 * through UpdateAppSetup. The preset L1/L2 time is edited as separate hour, minute and second
 * properties that keep the combined time within 1 to 3600 seconds by adjusting one another;
 * _forceL1L2ValueChange marks those internal cross-assignments so they are stored directly without
 * reapplying the adjustment rules. Out-of-range numeric input is reported in a single warning box,
 * and the property is re-raised so the view shows the stored value again.
 */
using System;
using DORRIBEX.Shared.Core.Ba.Services;
using DORRIBEX.Shared.Core.ViewModels;
using System.Collections.Generic;
using System.Linq;
using MvvmCross.Localization;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Models;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using System.Windows;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Models;


namespace DORRIBEX.Shared.WPF.ViewModels
{
    public class ProjectSetupRoomBckViewModel : BaseViewModel
    {
        private readonly IBaProjectService _projectService;
        private readonly IProject _project;
        private string _localizableString;
        private Window _parentWindow;

        /// <summary>
        /// Localized display text per selectable result, built once in the constructor;
        /// RoomsBckResult maps text back to the key through it.
        /// </summary>
        private Dictionary<RoomBackgroundResult, string> _results;
        /// <summary>
        /// True while one time setter assigns another; the inner setter then stores its value
        /// without validation or adjustment.
        /// </summary>
        private bool _forceL1L2ValueChange;
        /// <summary>
        /// Set while a warning box is shown, so a second WriteMessage call does nothing instead of
        /// opening another box.
        /// </summary>
        private bool _messageBoxOpen;

        public event EventHandler<FieldGotFocusEvenArgs> FieldGotFocus;
        
        public ProjectSetupRoomBckViewModel(IMvxTextProvider textProvider,  IBaProjectService projectService) : base(textProvider)
        {
            _projectService = projectService;
            _project = _projectService.CurrentProject;
            _results =
                new Dictionary<RoomBackgroundResult, string>
                {
                    {RoomBackgroundResult.ISO140_4_DnT, this[RoomBackgroundResult.ISO140_4_DnT.ToString()]},
                    {RoomBackgroundResult.ISO140_4_Dn, this[RoomBackgroundResult.ISO140_4_Dn.ToString()]},
                    {RoomBackgroundResult.ISO16283, this[RoomBackgroundResult.ISO16283.ToString()]},
                };
            RaiseAllPropertiesChanged();
        }

        public string LocalizableString
        {
            get => _localizableString;
            set => SetProperty(ref _localizableString, value);
        }

        public Window ParentWindow
        {
            get => _parentWindow;
            set => _parentWindow = value;
        }

        public bool PlannedMeasurements
        {
            get => _project.AppSetup.RoomBckplannedMeasurements;
            set
            {
                _projectService.UpdateAppSetup(nameof(IProject.AppSetup.RoomBckplannedMeasurements), value);
                RaisePropertyChanged(nameof(PlannedMeasurements));
            }
        }

        public int B2NoOfMicPosPerSource
        {
            get => _project.AppSetup.RoomBckb2NoOfMic;
            set
            {
                // Accepts 1 to 10 inclusive; other values are not stored and the re-raise restores
                // the stored count in the view.
                if (!ValidateNumber(value, 1, 10))
                {
                    RaisePropertyChanged(nameof(B2NoOfMicPosPerSource));
                    return;
                }

                _projectService.UpdateAppSetup(nameof(IProject.AppSetup.RoomBckb2NoOfMic), value);
                RaisePropertyChanged(nameof(B2NoOfMicPosPerSource));
            }
        }

        public List<string> ResultParameters
        {
            get => RoomBackgroundNoiseSetupViewModel.ResultParameters;
        }

        public List<string> Results
        {
            get => _results.Values.ToList();
        }

        public IList<string> MeasurementTimeEntries
        {
            // Index 0 is Manual and index 1 the preset time, matching
            // SelectedMeasurementTimeL1L2Index.
            get => new List<string>() { this[MeasurementTime.Manual.ToString()], this[MeasurementTime.L1L2PresetTime.ToString()] };
        }

        public int SelectedMeasurementTimeL1L2Index
        {
            // Any value other than Manual maps to index 1.
            get => _project.AppSetup.RoomBckB2MeasurementTime == MeasurementTime.Manual ? 0 : 1;
            set
            {
                _projectService.UpdateAppSetup(nameof(IProject.AppSetup.RoomBckB2MeasurementTime),
                    value == 0 ? MeasurementTime.Manual : MeasurementTime.L1L2PresetTime);
                RaisePropertyChanged(nameof(SelectedMeasurementTimeL1L2Index));
            }
        }

        public int SelectedHourL1L2
        {
            get => _project.AppSetup.L1L2PresetTime.Hours;
            set
            {
                // Hour 1 means the one-hour maximum: seconds then minutes are zeroed through
                // forced sets before 1:00:00 is stored; e.g. 0:45:30 becomes 0:45:00, then
                // 0:00:00, then 1:00:00.
                if (value == 1 && !_forceL1L2ValueChange)
                {
                    _forceL1L2ValueChange = true;

                    SelectedSecondL1L2 = 0;
                    SelectedMinuteL1L2 = 0;
                    _forceL1L2ValueChange = false;
                    if (ValidatePresetTime(value, SelectedMinuteL1L2, SelectedSecondL1L2))
                        _projectService.UpdateAppSetup(nameof(IProject.AppSetup.L1L2PresetTime), new TimeSpan(value, SelectedMinuteL1L2, SelectedSecondL1L2));
                }
                else if (value == 0 && !_forceL1L2ValueChange)
                {
                    _forceL1L2ValueChange = true;
                    SelectedSecondL1L2 = 1;
                    _forceL1L2ValueChange = false;
                    if (ValidatePresetTime(value, SelectedMinuteL1L2, SelectedSecondL1L2))
                        _projectService.UpdateAppSetup(nameof(IProject.AppSetup.L1L2PresetTime), new TimeSpan(value, SelectedMinuteL1L2, SelectedSecondL1L2));
                }
                else if (_forceL1L2ValueChange)
                    _projectService.UpdateAppSetup(nameof(IProject.AppSetup.L1L2PresetTime), new TimeSpan(value, SelectedMinuteL1L2, SelectedSecondL1L2));
                
                // Other hours, e.g. 2, match no branch and are not stored; this notification
                // restores the stored hour in the view.
                RaisePropertyChanged(nameof(SelectedHourL1L2));
            }
        }

        public int SelectedMinuteL1L2
        {
            get => _project.AppSetup.L1L2PresetTime.Minutes;
            set
            {
                var time = new TimeSpan(SelectedHourL1L2, value, SelectedSecondL1L2);
                // Over one hour the hour is lowered through a forced set and then the minutes are
                // stored; e.g. 1:00:00 with minutes 30 stores 0:00:00, then 0:30:00.
                if (!_forceL1L2ValueChange && time.TotalSeconds > 3600)
                {
                    _forceL1L2ValueChange = true;
                    SelectedHourL1L2 -= 1;
                    _forceL1L2ValueChange = false;
                    _projectService.UpdateAppSetup(nameof(IProject.AppSetup.L1L2PresetTime), new TimeSpan(SelectedHourL1L2, value, SelectedSecondL1L2));
                }
                else if (_forceL1L2ValueChange || ValidatePresetTime(SelectedHourL1L2, value, SelectedSecondL1L2))
                    _projectService.UpdateAppSetup(nameof(IProject.AppSetup.L1L2PresetTime), new TimeSpan(SelectedHourL1L2, value, SelectedSecondL1L2));
                
                RaisePropertyChanged(nameof(SelectedMinuteL1L2));
            }
        }

        public int SelectedSecondL1L2
        {
            get => _project.AppSetup.L1L2PresetTime.Seconds;
            set
            {
                var time = new TimeSpan(SelectedHourL1L2, SelectedMinuteL1L2, value);
                // Over one hour the hour is lowered and the minutes set to 59, then the seconds
                // are stored; e.g. 1:00:00 with seconds 20 passes through 0:00:00 and 0:59:00 to
                // 0:59:20.
                if (!_forceL1L2ValueChange && time.TotalSeconds > 3600)
                {
                    _forceL1L2ValueChange = true;
                    SelectedHourL1L2 -= 1;
                    SelectedMinuteL1L2 = 59;
                    _forceL1L2ValueChange = false;
                    _projectService.UpdateAppSetup(nameof(IProject.AppSetup.L1L2PresetTime), new TimeSpan(SelectedHourL1L2, SelectedMinuteL1L2, value));
                }
                else if (_forceL1L2ValueChange || ValidatePresetTime(SelectedHourL1L2, SelectedMinuteL1L2, value))
                    _projectService.UpdateAppSetup(nameof(IProject.AppSetup.L1L2PresetTime), new TimeSpan(SelectedHourL1L2, SelectedMinuteL1L2, value));
                
                RaisePropertyChanged(nameof(SelectedSecondL1L2));
            }
        }

        public string RoomsBckResultParameter
        {
            get => _project.AppSetup.RoomsBckResultParameter.ToString();
            set
            {
                // Text that does not parse as a result parameter is ignored without any
                // notification.
                if (Enum.TryParse(value, out RoomBackgroundResultParameter result))
                {
                    _projectService.UpdateAppSetup(nameof(IProject.AppSetup.RoomsBckResultParameter), result);
                    RaisePropertyChanged(nameof(RoomsBckResultParameter));
                }
            }
        }

        public string RoomsBckResult
        {
            get => this[_project.AppSetup.RoomsBckResult.ToString()];
            set
            {
                // Matches by localized text; text that is not among the dictionary values makes
                // First throw.
                var result = _results.First(x => x.Value == value);
                _projectService.UpdateAppSetup(nameof(IProject.AppSetup.RoomsBckResult), result.Key);
                RaisePropertyChanged(nameof(RoomsBckResult));
            }
        }

        public void FieldSelected(string name)
        {
            FieldGotFocus?.Invoke(this, new FieldGotFocusEvenArgs(name));
        }

        private bool ValidateNumber(int value, int lower, int upper)
        {
            // Bounds are inclusive; the warning text is a localized format filled with both
            // bounds.
            if (value < lower || value > upper)
            {
                WriteMessage(string.Format(this["ValidateNumber"], lower, upper));
                return false;
            }
            return true;
        }

        private bool ValidatePresetTime(int hour, int min, int sec)
        {
            var time = new TimeSpan(hour, min, sec);
            // Accepts 1 to 3600 seconds inclusive, e.g. 1:00:00 but not 0:00:00 or 1:00:01; no
            // message is shown on rejection.
            if (time.TotalSeconds < 1 || time.TotalSeconds > 3600)
            {
                return false;
            }
            return true;
        }

        private void WriteMessage(string msg)
        {
            if (!_messageBoxOpen)
            {
                _messageBoxOpen = true;
                EnvMessageBox.Show(ParentWindow, msg, this["Error"], MessageBoxButton.OK, PRIROLOR.Platform.Presentation.WPFStyles.BKMessageBoxIcons.Exclamation);
                _messageBoxOpen = false;
            }
        }
    }
}
