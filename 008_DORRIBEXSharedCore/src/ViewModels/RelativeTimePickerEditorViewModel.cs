/*
 * Edits a duration with a picker that shows one time unit at a time and returns the result as a
 * whole-seconds string. Prepare sets the starting TimeSpan and the upper bound. Each picker
 * selection rewrites one component of TimeSpanValue, whose setter keeps UserInput in step.
 * Switching the displayed unit refreshes the bound, suffix and selected index the view reads, and
 * the bound for a unit is what is left of MaxValue once the other components are held. Closing
 * returns UserInput.
 */
using System;
using System.Threading.Tasks;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Services.WebXi.Configuration;

namespace DORRIBEX.Shared.Core.ViewModels
{
    public class RelativeTimePickerEditorViewModel : TextEditorBaseViewModel<RelativeTimePickerEditorViewModelParameter>
    {

        private ValueUnit _valueUnit;
        public ValueUnit ValueUnit { get => _valueUnit; set => SetProperty(ref _valueUnit, value); }

        private TimeSpan _timeSpanValue;
        /// <summary>
        /// Every assignment rewrites UserInput as whole seconds and drops any fraction, so 1 minute
        /// 30 seconds becomes "90". Closing returns this string.
        /// </summary>
        public TimeSpan TimeSpanValue { get => _timeSpanValue;
            set { SetProperty(ref _timeSpanValue, value); UserInput = ((int)_timeSpanValue.TotalSeconds).ToString(); }
        }

        private MvxCommand<int> _pickerSelectionChangedCommand;
        public IMvxCommand PickerSelectionChangedCommand => _pickerSelectionChangedCommand ??= new MvxCommand<int>(PickerSelectionChanged);

        private MvxCommand<TimeUnit> _changeUnitToDisplayCommand;
        public IMvxCommand ChangeUnitToDisplayCommand => _changeUnitToDisplayCommand ??= new MvxCommand<TimeUnit>(ChangeUnitToDisplay);

        private TimeUnit _unitToDisplay;
        /// <summary>
        /// All three raised properties depend on the displayed unit, so the view refreshes its
        /// range, label and position together. Assigning the same unit again raises nothing.
        /// </summary>
        public TimeUnit UnitToDisplay { get => _unitToDisplay;
            set
            {
                if (SetProperty(ref _unitToDisplay, value))
                {
                    RaisePropertyChanged(nameof(MaxValueForTimeUnit));
                    RaisePropertyChanged(nameof(ValueSuffix));
                    RaisePropertyChanged(nameof(SelectedIndex));
                }
            }
        }

        /// <summary>
        /// This is the current span's component for the displayed unit, not its total: for 1 day
        /// 02:03:04 shown in minutes it is 3. A unit outside the four cases gives 0.
        /// </summary>
        public int SelectedIndex { get
            {
                switch(UnitToDisplay)
                {
                    case TimeUnit.Seconds: return _timeSpanValue.Seconds;
                    case TimeUnit.Minutes: return _timeSpanValue.Minutes;
                    case TimeUnit.Hours: return _timeSpanValue.Hours;
                    case TimeUnit.Days: return _timeSpanValue.Days;
                }
                return 0;
            }
        }

        /// <summary>
        /// Localized text looked up by the enum name of the displayed unit.
        /// </summary>
        public string ValueSuffix { get { return this[UnitToDisplay.ToString()]; } }

        /// <summary>
        /// This is the number of picker entries, covering values 0 through the maximum, hence the
        /// +1: a maximum of 59 gives 60 entries.
        /// </summary>
        public int MaxValueForTimeUnit { get { return FindMaxValueFor(UnitToDisplay) + 1; }  }

        private long _maxValue;
        public long MaxValue { get => _maxValue; set => SetProperty(ref _maxValue, value); }

        private long _stepSize;
        public long StepSize { get => _stepSize; set => SetProperty(ref _stepSize, value); }

        public override IMvxAsyncCommand CloseViewCommand { get => _CloseViewCommand ??= new MvxAsyncCommand(async () => await CloseCommandAction(), CloseCommandCanExecute); }

        private async Task CloseCommandAction()
        {
            await _navigationService.Close(this, UserInput).ConfigureAwait(false);
        }

        /// <summary>
        /// Closing is allowed only while the feedback text is null or empty.
        /// </summary>
        private bool CloseCommandCanExecute() => string.IsNullOrEmpty(UserInputFeedback);

        /// <summary>
        /// Returns the largest value the unit may take while the other components stay fixed. It
        /// takes the room left below MaxValue, adds back the unit's own current component, and caps
        /// the result at 59, 59 or 23, with no cap for days. Example: with MaxValue 3600 seconds
        /// and a span of 0:10:30, 3600 − 630 = 2970 s, plus 10 minutes gives 3570 s, which is 59.5
        /// minutes, so 59. For hours, 2970 s is 0.825 h, so 0.
        /// </summary>
        private int FindMaxValueFor(TimeUnit unit)
        {
            TimeSpan maxTimeSpan = (ValueUnit == ValueUnit.Days ? TimeSpan.FromDays(MaxValue) : TimeSpan.FromSeconds(MaxValue)).Subtract(_timeSpanValue);
            maxTimeSpan = maxTimeSpan.Add(new TimeSpan(unit == TimeUnit.Days ? _timeSpanValue.Days : 0, unit == TimeUnit.Hours ? _timeSpanValue.Hours : 0, unit == TimeUnit.Minutes?_timeSpanValue.Minutes : 0, unit == TimeUnit.Seconds ? _timeSpanValue.Seconds : 0));
            switch (unit)
            {
                case TimeUnit.Seconds: return (int)maxTimeSpan.TotalSeconds > 59 ? 59 : (int)maxTimeSpan.TotalSeconds;
                case TimeUnit.Minutes: return (int)maxTimeSpan.TotalMinutes > 59 ? 59 : (int)maxTimeSpan.TotalMinutes;
                case TimeUnit.Hours: return (int)maxTimeSpan.TotalHours > 23 ? 23: (int)maxTimeSpan.TotalHours;
                case TimeUnit.Days: return (int)maxTimeSpan.TotalDays;
            }
            return 0;
        }

        public RelativeTimePickerEditorViewModel(IMvxTextProvider textProvider, IMvxNavigationService navigationService) : base(textProvider, navigationService)
        {
        }

        /// <summary>
        /// Replaces only the component for the displayed unit and assigns through TimeSpanValue, so
        /// UserInput is refreshed too. Example: with minutes shown, 0:10:30 and a value of 20 give
        /// 0:20:30, and UserInput becomes "1230".
        /// </summary>
        private void PickerSelectionChanged(int value)
        {
            switch(UnitToDisplay)
            {
                case TimeUnit.Seconds: TimeSpanValue = new TimeSpan(TimeSpanValue.Days, TimeSpanValue.Hours, TimeSpanValue.Minutes, value); break;
                case TimeUnit.Minutes: TimeSpanValue = new TimeSpan(TimeSpanValue.Days, TimeSpanValue.Hours, value, TimeSpanValue.Seconds); break;
                case TimeUnit.Hours: TimeSpanValue = new TimeSpan(TimeSpanValue.Days, value, TimeSpanValue.Minutes, TimeSpanValue.Seconds); break;
                case TimeUnit.Days: TimeSpanValue = new TimeSpan(value, TimeSpanValue.Hours, TimeSpanValue.Minutes, TimeSpanValue.Seconds); break;
            }
        }

        public override void Prepare(RelativeTimePickerEditorViewModelParameter parameter)
        {
            GetInputFeedback = parameter?.GetInputFeedback;
            Description = parameter?.Description ?? "";

            _valueType = parameter?.ValueType;
            // Runs before TimeSpanValue is set, so the whole-seconds text that setter writes is
            // what closing returns, also when the picker is not touched.
            UserInput = OriginalValue?.ToString() ?? "";
            // An original value that is not a TimeSpan starts the picker at zero.
            TimeSpanValue = parameter.OriginalValue is TimeSpan ts ? ts : TimeSpan.Zero;

            Name = parameter?.Name ?? "";
            // When the parameter leaves them out, the bound defaults to 60 and the step to 1.
            MaxValue = parameter?.MaxValue ?? 60;
            ValueUnit = parameter?.ValueUnit ?? default(ValueUnit);
            StepSize = parameter?.StepSize ?? 1;
        }

        private void ChangeUnitToDisplay(TimeUnit value)
        {
            UnitToDisplay = value;
        }
    }

    /// <summary>
    /// Adds the picker's bound, its unit and step size to the base editor parameters.
    /// </summary>
    public class RelativeTimePickerEditorViewModelParameter : TextEditorViewModelParameter
    {
        public ValueUnit ValueUnit { get; set; }
        public long MaxValue { get; set; }
        public long StepSize { get; set; }

        public RelativeTimePickerEditorViewModelParameter(long maxValue, long stepSize, ValueUnit valueUnit, object originalValue, Type valueType, string name, string description, Func<string, string> getInputFeedback = null) : base(originalValue, valueType, name, description, getInputFeedback)
        {
            ValueUnit = valueUnit;
            MaxValue = maxValue;
            StepSize = stepSize;
        }
    }
}
