/*
 * Builds a time span one unit at a time with a single picker whose range follows the selected
 * unit. Prepare parses the incoming time text into Value and stores the upper bound. Changing the
 * unit re-raises the range, suffix and selected index so the picker refreshes. Each selection
 * replaces only the current unit's component. Saving publishes a TimeSpanMessage before closing,
 * while cancel only closes.
 */
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.ViewModels;
using System;
using System.Windows.Input;

namespace DORRIBEX.Shared.Core.EnviroNoise.ViewModels
{
	public class TimePickerViewModelPrepareData
    {
        public string Time { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public TimeSpan MaxValue { get; set; }
    }

	public class TimePickerViewModel : BaseViewModel<TimePickerViewModelPrepareData>
	{
		private readonly IMvxTextProvider _textProvider;
		private readonly IMvxMessenger _messenger;
		private readonly IMvxNavigationService _navigationService;
		private MvxCommand _saveAndNavigateBackCommand;
		private MvxCommand<int> _pickerSelectionChangedCommand;
		private MvxCommand<TimeUnit> _changeUnitToDisplayCommand;
		private TimeSpan _value;
		private TimeSpan _maxValue;
		private string _description;
		private MvxCommand _cancelCommand;
		private TimeUnit _unitToDisplay;

		public TimePickerViewModel(IMvxTextProvider textProvider, IMvxMessenger messenger, 
            IMvxNavigationService navigationService) : base(textProvider)
		{
			_messenger = messenger;
			_textProvider = textProvider;
			_navigationService = navigationService;
		}

		/// <summary>
		/// Typed as object for binding; a value that is not a TimeSpan is silently ignored and
		/// leaves _value as it was.
		/// </summary>
		public object Value
		{
			get => _value;
			set
			{
				if (value is TimeSpan span)
					SetProperty(ref _value, span);
			}
		}

		public string Description
		{
			get => _description;
			set => SetProperty(ref _description, value);
		}

		public ICommand PickerSelectionChangedCommand
		{
			// Each command is created on first access and cached in its field.
			get { return _pickerSelectionChangedCommand = _pickerSelectionChangedCommand ?? new MvxCommand<int>(PickerSelectionChanged); }
		}

		public ICommand ChangeUnitToDisplayCommand
		{
			get { return _changeUnitToDisplayCommand = _changeUnitToDisplayCommand ?? new MvxCommand<TimeUnit>(ChangeUnitToDisplay); }
		}

		public ICommand SaveAndNavigateBackCommand
		{
			get { return _saveAndNavigateBackCommand = _saveAndNavigateBackCommand ?? new MvxCommand(SaveAndNavigateBack); }
		}

		public MvxCommand CancelCommand
		{
			// Closes without publishing, so subscribers never see the edited value.
			get => _cancelCommand ?? (_cancelCommand = new MvxCommand(() => _navigationService.Close(this)));
		}

		public long IntervalStepSize =>
			1;

		public TimeUnit UnitToDisplay
		{
			get => _unitToDisplay;
			// The three dependent properties are raised only when the unit actually changes,
			// because each is computed from UnitToDisplay.
			set { if (SetProperty(ref _unitToDisplay, value)) { RaisePropertyChanged(nameof(MaxValueForTimeUnit)); RaisePropertyChanged(nameof(ValueSuffix)); RaisePropertyChanged(nameof(SelectedIndex)); } }
		}

		/// <summary>
		/// Returns only the component of the chosen unit, not the total, e.g. 1:30:00 with Minutes
		/// gives 30.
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

		public string ValueSuffix
		{
			get
			{
				// The unit's enum name is the text key, looked up with empty namespace and type
				// keys.
				return _textProvider.GetText(string.Empty, string.Empty, UnitToDisplay.ToString());
			}
		}

		public int MaxValueForTimeUnit
		{
			get
			{
				// Adding one turns the largest allowed component into an entry count, since the
				// picker starts at 0.
				return FindMaxValueFor(UnitToDisplay) + 1;
			}
		}

		private int FindMaxValueFor(TimeUnit unit)
		{
			// The remaining headroom plus the current component of this unit is the largest this
			// component could be with the others fixed. E.g. max 2:00:00 and value 1:30:00 give
			// 0:30:00 headroom. For Minutes, adding 30 minutes gives 60, which is capped to 59.
			// For Hours, adding 1 hour gives 1.5, which truncates to 1.
			var restSpan = _maxValue.Subtract(_value);

			restSpan = restSpan.Add(new TimeSpan(unit == TimeUnit.Days ? _value.Days : 0,
				unit == TimeUnit.Hours ? _value.Hours : 0,
				unit == TimeUnit.Minutes ? _value.Minutes : 0,
				unit == TimeUnit.Seconds ? _value.Seconds : 0));

			switch (unit)
			{
				case TimeUnit.Seconds:
					return (int)restSpan.TotalSeconds > 59 ? 59 : (int)restSpan.TotalSeconds;

				case TimeUnit.Minutes:
					return (int)restSpan.TotalMinutes > 59 ? 59 : (int)restSpan.TotalMinutes;

				case TimeUnit.Hours:
					return (int)restSpan.TotalHours > 23 ? 23 : (int)restSpan.TotalHours;

				case TimeUnit.Days:
					// Days has no cap, unlike the other units.
					return (int)restSpan.TotalDays;

				default:
					return 0;
			}
		}

        private void SaveAndNavigateBack()
        {
            // Value always returns the TimeSpan in _value; it is zero if Prepare never set it.
            _messenger.Publish(new TimeSpanMessage(this, (TimeSpan)Value));
            _navigationService.Close(this);
        }

        private void PickerSelectionChanged(int value)
        {
            TimeSpan span = new TimeSpan();
            if (Value is TimeSpan)
                span = (TimeSpan)Value;

            // Rebuilds the span with only the current unit's part replaced, e.g. 1:30:00 with
            // Hours set to 3 becomes 3:30:00. An unknown unit leaves Value unchanged.
            switch (UnitToDisplay)
            {
                case TimeUnit.Seconds:
                    Value = new TimeSpan(span.Days, span.Hours, span.Minutes, value);
                    break;
                case TimeUnit.Minutes:
                    Value = new TimeSpan(span.Days, span.Hours, value, span.Seconds);
                    break;
                case TimeUnit.Hours:
                    Value = new TimeSpan(span.Days, value, span.Minutes, span.Seconds);
                    break;
                case TimeUnit.Days:
                    Value = new TimeSpan(value, span.Hours, span.Minutes, span.Seconds);
                    break;
            }
        }

        private void ChangeUnitToDisplay(TimeUnit value)
        {
            UnitToDisplay = value;
        }

        public override void Prepare(TimePickerViewModelPrepareData parameter)
        {
            // If parsing fails or the parameter is null, nothing is set: Value and _maxValue stay
            // zero and the title is not applied.
            if (parameter != null && TimeSpan.TryParse(parameter.Time, out TimeSpan time))
            {
                Value = time;
                Name = parameter.Title;
                Description = parameter.Description;
                _maxValue = parameter.MaxValue;
            }
        }
    }
}
