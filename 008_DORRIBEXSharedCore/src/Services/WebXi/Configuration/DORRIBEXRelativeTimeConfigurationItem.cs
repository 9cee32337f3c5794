/*
 * Edits a duration parameter with a picker for each time component (days, hours, minutes or
 * seconds). The value is kept as a TimeSpan. Long writes are read as days or seconds according to
 * ValueUnit. Picker edits rebuild one component and go back through Value, where they are clamped
 * against IntervalHigh. Each accepted change is mirrored to the base value as total seconds or
 * total days. UnitToDisplay chooses which component the picker edits, and it drives the picker's
 * range, suffix and selected index. Saving sends the truncated total to ValueChangedCommand and
 * closes the view.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Enums;

namespace DORRIBEX.Shared.Core.Services.WebXi.Configuration
{
    public class DORRIBEXRelativeTimeConfigurationItem : DORRIBEXConfigurationItem
    {
        private MvxAsyncCommand _saveAndNavigateBackCommand;
        private MvxCommand<int> _pickerSelectionChangedCommand;
        private MvxCommand<TimeUnit> _changeUnitToDisplayCommand;

        /// <summary>
        /// Holds the last accepted in-range duration. It is restored on the first in-range write
        /// after a clamp.
        /// </summary>
        private TimeSpan _oldValue;

        /// <summary>
        /// Set when a write was clamped to the limit. The next in-range write is then replaced by
        /// the previous in-range value.
        /// </summary>
        private bool _previousSurpassedHighLimit;

        private TimeSpan _value;
        private TimeUnit _unitToDisplay;

        public override object Value
        {
            get => _value;
            set
            {
                switch (value)
                {
                    case TimeSpan valueAsTimeSpan:
                    {
                        // IntervalHigh is read as days when ValueUnit is Days and as seconds
                        // otherwise. The cast unboxes it, so it must hold a long.
                        var compareValue = (ValueUnit == ValueUnit.Days) ? TimeSpan.FromDays((long)IntervalHigh) : TimeSpan.FromSeconds((long)IntervalHigh);
                        if (MaxValueForTimeUnit == 1 && valueAsTimeSpan == compareValue)
                            return; // for configuration items in which one of the intervals is 0 to 0. 

                        // A zero _oldValue is treated as unset and seeded from the current value.
                        // Only the day, hour, minute and second components are checked.
                        if (_oldValue.Seconds == 0 && _oldValue.Minutes == 0 && _oldValue.Hours == 0 && _oldValue.Days == 0)
                            _oldValue = _value;

                        // Example: limit 3600 s and value 0:50:00. Picking hour 1 gives 1:50:00,
                        // which is clamped to 1:00:00 and sets the flag, while _oldValue stays
                        // 0:50:00. Picking hour 0 then gives 0:00:00, which is in range, so
                        // 0:50:00 is restored and the flag is cleared.
                        if (valueAsTimeSpan > compareValue)
                        {
                            valueAsTimeSpan = (ValueUnit == ValueUnit.Days) ? TimeSpan.FromDays((long)IntervalHigh) : TimeSpan.FromSeconds((long)IntervalHigh);
                            _previousSurpassedHighLimit = true;
                        }
                        else
                        {
                            if (_previousSurpassedHighLimit)
                            {
                                valueAsTimeSpan = _oldValue;
                                _previousSurpassedHighLimit = false;
                            }
                            
                            _oldValue = valueAsTimeSpan;
                        }

                        // SetProperty reports true only on a real change, so the base value is
                        // rewritten only then. A ValueUnit other than Time or Days leaves the base
                        // value untouched.
                        if (SetProperty(ref _value, valueAsTimeSpan))
                        {
                            if (ValueUnit == ValueUnit.Time)
                                base.Value = _value.TotalSeconds;
                            else if (ValueUnit == ValueUnit.Days)
                                base.Value = _value.TotalDays;
                        }

                        break;
                    }
                    // Long writes skip the limit check and the restore bookkeeping.
                    case long valueAsLong:
                    {
                        // A long is read as days or seconds depending on ValueUnit, and the base
                        // value is written in the same unit.
                        if (SetProperty(ref _value, ValueUnit == ValueUnit.Days ? TimeSpan.FromDays(valueAsLong) : TimeSpan.FromSeconds(valueAsLong)))
                            // we have to set base value here because we never really change RelativeTime and it's never updated automatically
                            base.Value = ValueUnit == ValueUnit.Days ? _value.TotalDays : _value.TotalSeconds;
                        break;
                    }
                }
            }
        }

        public TimeUnit UnitToDisplay
        {
            get => _unitToDisplay;
            set
            {
                // The picker range, suffix and selected component all depend on the unit, so each
                // of them is re-announced.
                if (SetProperty(ref _unitToDisplay, value))
                {
                    RaisePropertyChanged(nameof(MaxValueForTimeUnit));
                    RaisePropertyChanged(nameof(ValueSuffix));
                    RaisePropertyChanged(nameof(SelectedIndex));
                }
            }
        }

        public override object IntervalStepSize
        {
            get => base.IntervalStepSize;
            // The incoming value is ignored and the step is always 1, so assigning 60 stores 1.
            set => base.IntervalStepSize = 1;
        }

        /// <summary>
        /// Each command is created on first access and reused after that.
        /// </summary>
        public ICommand PickerSelectionChangedCommand => _pickerSelectionChangedCommand = (_pickerSelectionChangedCommand == null) ? new MvxCommand<int>(PickerSelectionChanged) : _pickerSelectionChangedCommand;
        public ICommand ChangeUnitToDisplayCommand => _changeUnitToDisplayCommand = (_changeUnitToDisplayCommand == null) ? new MvxCommand<TimeUnit>(ChangeUnitToDisplay) : _changeUnitToDisplayCommand;
        /// <summary>
        /// Saving is disabled while ReadOnly is true.
        /// </summary>
        public ICommand SaveAndNavigateBackCommand => _saveAndNavigateBackCommand = (_saveAndNavigateBackCommand == null) ? new MvxAsyncCommand(SaveAndNavigateBackAsync, () => !ReadOnly) : _saveAndNavigateBackCommand;

        /// <summary>
        /// Returns the single component for the shown unit, not a total. For 1.02:03:04 with Hours
        /// selected, it returns 2.
        /// </summary>
        public int SelectedIndex
        {
            get
            {
                switch (UnitToDisplay)
                {
                    case TimeUnit.Seconds:
                        return _value.Seconds;
                    case TimeUnit.Minutes:
                        return _value.Minutes;
                    case TimeUnit.Hours:
                        return _value.Hours;
                    case TimeUnit.Days:
                        return _value.Days;
                    default:
                        return 0;
                }
            }
        }
        
        /// <summary>
        /// The localized text is looked up by the unit's enum name.
        /// </summary>
        public string ValueSuffix => this[UnitToDisplay.ToString()];

        /// <summary>
        /// The picker includes zero, so the number of entries is the maximum plus one. A maximum of
        /// 59 seconds gives 60 entries.
        /// </summary>
        public int MaxValueForTimeUnit => FindMaxValueFor(UnitToDisplay) + 1;
        
        /// <summary>
        /// Returns the largest value the picker may offer for the unit. Below the limit, this is
        /// the whole limit in that unit.
        /// </summary>
        private int FindMaxValueFor(TimeUnit unit)
        {
            var compareValue = (ValueUnit == ValueUnit.Days) ? TimeSpan.FromDays((long)IntervalHigh) : TimeSpan.FromSeconds((long)IntervalHigh);
            var maxTimeSpan = compareValue;
            
            // At or over the limit, the value is subtracted from the limit and the current
            // component is added back. Example: limit 1 hour and value 1:00:00. Hours gives 0 + 1
            // h, so the maximum is 1. Minutes gives 0, so only zero is offered.
            if (maxTimeSpan <= _value)
            {
                maxTimeSpan = maxTimeSpan.Subtract(_value);
                maxTimeSpan = maxTimeSpan.Add(new TimeSpan(
                    unit == TimeUnit.Days ? _value.Days : 0,
                    unit == TimeUnit.Hours ? _value.Hours : 0,
                    unit == TimeUnit.Minutes ? _value.Minutes : 0,
                    unit == TimeUnit.Seconds ? _value.Seconds: 0));
            }

            // Seconds and minutes are capped at 59 and hours at 23. Days are not capped, so a 3600
            // s limit below the value offers 59 minutes and 1 hour.
            switch (unit)
            {
                case TimeUnit.Seconds:
                    return (int)maxTimeSpan.TotalSeconds > 59 ? 59 : (int)maxTimeSpan.TotalSeconds;
                case TimeUnit.Minutes:
                    return (int)maxTimeSpan.TotalMinutes > 59 ? 59 : (int)maxTimeSpan.TotalMinutes;
                case TimeUnit.Hours:
                    return (int)maxTimeSpan.TotalHours > 23 ? 23 : (int)maxTimeSpan.TotalHours;
                case TimeUnit.Days:
                    return (int)maxTimeSpan.TotalDays;
                default:
                    return 0;
            }
        }
        
        public DORRIBEXRelativeTimeConfigurationItem(IMvxTextProvider textProviderService, IUiAccessibilityService uiAccessibilityService, IMvxNavigationService navigationService, IMultiWebXiService webxiService) : base(textProviderService, uiAccessibilityService, navigationService, webxiService) { }

        /// <summary>
        /// Does nothing without ValueChangedCommand or a TimeSpan value. The total is truncated to
        /// int, so 1.5 days is sent as 1. The view closes only after the command ran; if CanExecute
        /// refuses, the view stays open.
        /// </summary>
        private async Task SaveAndNavigateBackAsync()
        {
            if (ValueChangedCommand == null)
                return;

            if (Value is TimeSpan valueAsTimeSpan)
            {
                if (ValueUnit == ValueUnit.Time && ValueChangedCommand.CanExecute((int)valueAsTimeSpan.TotalSeconds))
                {
                    if (ValueChangedCommand is IMvxAsyncCommand asyncCommand)
                        await asyncCommand.ExecuteAsync((int)valueAsTimeSpan.TotalSeconds).ConfigureAwait(false);
                    else
                        ValueChangedCommand.Execute((int)valueAsTimeSpan.TotalSeconds);
                    if (CloseViewCommand != null && CloseViewCommand.CanExecute(null))
                        CloseViewCommand.Execute(null);
                }
                else if (ValueUnit == ValueUnit.Days && ValueChangedCommand.CanExecute((int)valueAsTimeSpan.TotalDays))
                {
                    if (ValueChangedCommand is IMvxAsyncCommand asyncCommand)
                        await asyncCommand.ExecuteAsync((int)valueAsTimeSpan.TotalDays).ConfigureAwait(false);
                    else
                        ValueChangedCommand.Execute((int)valueAsTimeSpan.TotalDays);
                    if (CloseViewCommand != null && CloseViewCommand.CanExecute(null))
                        CloseViewCommand.Execute(null);
                }
            }
        }

        /// <summary>
        /// Replaces one component of the current duration. The result goes through Value so
        /// clamping applies: 0:10:05 with Minutes and picker value 30 becomes 0:30:05.
        /// </summary>
        private void PickerSelectionChanged(int value)
        {
            if (Value is TimeSpan ts)
            {
                switch (UnitToDisplay)
                {
                    case TimeUnit.Seconds:
                        Value = new TimeSpan(ts.Days, ts.Hours, ts.Minutes, value);
                        break;
                    case TimeUnit.Minutes:
                        Value = new TimeSpan(ts.Days, ts.Hours, value, ts.Seconds);
                        break;
                    case TimeUnit.Hours:
                        Value = new TimeSpan(ts.Days, value, ts.Minutes, ts.Seconds);
                        break;
                    case TimeUnit.Days:
                        Value = new TimeSpan(value, ts.Hours, ts.Minutes, ts.Seconds);
                        break;
                }
            }
        }

        private void ChangeUnitToDisplay(TimeUnit value)
        {
            UnitToDisplay = value;
        }
        
    }
}
