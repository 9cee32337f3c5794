/*
 * Lets the user edit a TimeSpan one unit at a time and return it to the caller. Prepare parses the
 * incoming Time text into Value. ChangeUnitToDisplayCommand switches the unit and refreshes the
 * picker range, suffix and selected index. PickerSelectionChangedCommand replaces only the
 * displayed unit's component, and picker ranges keep the total under two hours. Saving publishes a
 * TimeSpanMessage and closes, while cancelling closes without publishing.
 */
using System.Windows.Input;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.Core.Messages;
namespace DORRIBEX.Shared.Core.Ba.ViewModels;

public class TimePickerViewModelPrepareData
{
    public string? Time { get; set; }
}

public class TimePickerViewModel : BaseViewModel<TimePickerViewModelPrepareData>
{
    private MvxCommand? _cancelCommand;
    private readonly IMvxTextProvider _textProvider;
    private readonly IMvxMessenger _messenger;
    private readonly IMvxNavigationService _navigationService;

    private MvxCommand? _saveAndNavigateBackCommand;

    private MvxCommand<int>? _pickerSelectionChangedCommand;
    private MvxCommand<TimeUnit>? _changeUnitToDisplayCommand;
    private TimeSpan _value;
    private TimeUnit _unitToDisplay;

    public TimePickerViewModel(IMvxTextProvider textProvider, IMvxMessenger messenger, IMvxNavigationService navigationService) : base(textProvider)
    {
        _messenger = messenger;
        _textProvider = textProvider;
        _navigationService = navigationService;
    }

    /// <summary>
    /// Exposed as object for binding; the setter ignores anything that is not a TimeSpan.
    /// </summary>
    public object Value
    {
        get => _value;
        set { if (value is TimeSpan time) SetProperty(ref _value, time); }
    }

    public ICommand PickerSelectionChangedCommand => _pickerSelectionChangedCommand ??= new MvxCommand<int>(PickerSelectionChanged);

    public ICommand ChangeUnitToDisplayCommand => _changeUnitToDisplayCommand ??= new MvxCommand<TimeUnit>(ChangeUnitToDisplay);

    public ICommand SaveAndNavigateBackCommand => _saveAndNavigateBackCommand ??= new MvxCommand(SaveAndNavigateBack);

    public MvxCommand CancelCommand => _cancelCommand ??= new MvxCommand(() => _navigationService.Close(this));

    public long IntervalStepSize => 1L;

    public TimeUnit UnitToDisplay
    {
        get => _unitToDisplay;
        set
        {
            // Range, suffix and index depend on the unit, so they are raised only when the unit
            // actually changes.
            if (SetProperty(ref _unitToDisplay, value))
            {
                RaisePropertyChanged(nameof(MaxValueForTimeUnit));
                RaisePropertyChanged(nameof(ValueSuffix));
                RaisePropertyChanged(nameof(SelectedIndex));
            }
        }
    }

    /// <summary>
    /// Gives the picker the current component for the displayed unit, for example 30 for Minutes
    /// when Value is 1:30:15; unknown units give 0.
    /// </summary>
    public int SelectedIndex
    {
        get
        {
            return UnitToDisplay switch
            {
                TimeUnit.Seconds => _value.Seconds,
                TimeUnit.Minutes => _value.Minutes,
                TimeUnit.Hours => _value.Hours,
                TimeUnit.Days => _value.Days,
                _ => 0
            };
        }
    }

    public string ValueSuffix
    {
        get
        {
            // The unit's enum name, such as "Minutes", is used as the localization key.
            return _textProvider.GetText(string.Empty, string.Empty, UnitToDisplay.ToString());
        }
    }

    public int MaxValueForTimeUnit
    {
        get
        {
            // The picker counts values from zero, so a maximum of 59 gives 60 entries.
            return FindMaxValueFor(UnitToDisplay) + 1;
        }
    }

    /// <summary>
    /// The limit is 1:59:59. The displayed unit's own component is added back so it can move freely
    /// within what the other components leave. For Value 0:30:15 and Minutes: 1:59:59 - 0:30:15 =
    /// 1:29:44, plus 30 min gives 1:59:44, which is over 59 minutes and so is capped at 59. For
    /// Hours: 1:29:44, so TotalHours is 1.49, which truncates to 1. Days is always 0 here.
    /// </summary>
    private int FindMaxValueFor(TimeUnit unit)
    {
        TimeSpan remainingTime = TimeSpan.FromHours(2) - TimeSpan.FromSeconds(1);
        remainingTime = remainingTime.Subtract(_value);
        remainingTime = remainingTime.Add(
            new TimeSpan(
                unit == TimeUnit.Days ? _value.Days : 0,
                unit == TimeUnit.Hours ? _value.Hours : 0,
                unit == TimeUnit.Minutes ? _value.Minutes : 0,
                unit == TimeUnit.Seconds ? _value.Seconds : 0));

        return unit switch
        {
            TimeUnit.Seconds => remainingTime.TotalSeconds > 59 ? 59 : (int)remainingTime.TotalSeconds,
            TimeUnit.Minutes => remainingTime.TotalMinutes > 59 ? 59 : (int)remainingTime.TotalMinutes,
            TimeUnit.Hours => remainingTime.TotalHours > 23 ? 23 : (int)remainingTime.TotalHours,
            TimeUnit.Days => (int)remainingTime.TotalDays,
            _ => 0
        };
    }

    private void SaveAndNavigateBack()
    {
        // The cast holds because the getter always returns the boxed TimeSpan field.
        TimeSpanMessage message = new TimeSpanMessage(this, (TimeSpan)Value);
        _messenger.Publish(message);
        _navigationService.Close(this);
    }

    private void PickerSelectionChanged(int value)
    {
        if (Value is TimeSpan fixedValue)
        {
            switch (UnitToDisplay)
            {
                case TimeUnit.Seconds:
                    // Each case rebuilds the TimeSpan with only the displayed unit's component
                    // replaced and the others kept.
                    Value = new TimeSpan(fixedValue.Days, fixedValue.Hours, fixedValue.Minutes, value);
                    break;

                case TimeUnit.Minutes:
                    Value = new TimeSpan(fixedValue.Days, fixedValue.Hours, value, fixedValue.Seconds);
                    break;

                case TimeUnit.Hours:
                    Value = new TimeSpan(fixedValue.Days, value, fixedValue.Minutes, fixedValue.Seconds);
                    break;

                case TimeUnit.Days:
                    Value = new TimeSpan(value, fixedValue.Hours, fixedValue.Minutes, fixedValue.Seconds);
                    break;
            }
        }
    }

    private void ChangeUnitToDisplay(TimeUnit value)
    {
        UnitToDisplay = value;
    }

    public override void Prepare(TimePickerViewModelPrepareData parameter)
    {
        // A null parameter or text that does not parse leaves Value at zero.
        if (parameter is not null && TimeSpan.TryParse(parameter.Time, out TimeSpan timeSpan))
        {
            Value = timeSpan;
        }
    }
}
