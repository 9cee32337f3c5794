/*
 * Numeric table cell with in-place editing. While InEditMode is set, a change to Value records the
 * first pre-edit value in UnModifiedValue and raises CellEditedSaveNeeded with the cell. Text
 * entered through EditibleStringValue is parsed and range-checked by Group. It is then assigned,
 * or reported through the same event as a separate cell so listeners can handle it.
 * CellEditedEventArgs carries the cell involved.
 */
using System;


using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Helpers;
using System.Globalization;

namespace DORRIBEX.Shared.WPF.Models
{
    public class CellEditedEventArgs : EventArgs
    {
        public ValueDouble ValueDouble { get; set; }

        public CellEditedEventArgs(ValueDouble valueDouble)
        {
            ValueDouble = valueDouble;
        }
    }

    public class ValueDouble : BaseCell
    {
        public event EventHandler<CellEditedEventArgs> CellEditedSaveNeeded;

        private double _value;
        /// <summary>
        /// NegativeInfinity marks that no original has been recorded; NaN is treated the same way
        /// when the first edit arrives.
        /// </summary>
        private double _unModifiedValue = double.NegativeInfinity;

        private Status _status;
        private string _tooltip;

        private bool _inEditMode = false;
        private string _group;

        public double Value
        {
            get => _value;
            set
            {
                if (InEditMode)
                {
                    if (_value != value)
                    {
                        // Only the first change in edit mode records the original. Example: 10
                        // edited to 12 and then to 15 leaves UnModifiedValue at 10.
                        if (double.IsNaN(UnModifiedValue) || double.IsNegativeInfinity(UnModifiedValue))
                        {
                            UnModifiedValue = _value;
                            RaisePropertyChanged(nameof(UnModifiedValue));
                        }
                        SetProperty(ref _value, value);
                        RaisePropertyChanged(nameof(StringValue));
                        // The event is invoked without a null check, so a handler must be attached
                        // before any edit-mode change.
                        CellEditedSaveNeeded(this, new CellEditedEventArgs(this));
                    }
                }
                else
                {
                    // Outside edit mode the value is stored with no event, and the edit flag is
                    // reset to false with a fresh notification.
                    InEditMode = false;
                    RaisePropertyChanged(nameof(InEditMode));
                    SetProperty(ref _value, value);
                    RaisePropertyChanged(nameof(StringValue));
                }
            }
        }
        public string StringValue {
            get
            {
                // NaN shows as empty text only when ClearNanValues is set; otherwise it goes to
                // the formatter like any other value. The cast to float turns doubles beyond float
                // range into infinity first.
                if (!float.IsNaN((float)Value) || !ClearNanValues)
                    return GeneralHelper.FormatValue((float)Value, NumberOfDecimals);
                else
                    return "";
            }
        }
        public string EditibleStringValue
        {
            get
            {
                return GeneralHelper.FormatEditValue((float)Value, NumberOfDecimals);
            }
            set
            {
                if (InEditMode)
                {
                    // double.TryParse uses the current culture. Unparsable text leaves Value
                    // unchanged and only refreshes StringValue, so the display falls back to the
                    // old value.
                    if (double.TryParse(value, out double doubleValue))
                    {
                        var tmpVal = new ValueDouble(doubleValue);
                        tmpVal.Group = Group; //Zum überprüfen, welche Limits herangezogen werden sollen.
                        // With a group other than T2, values below -20 or above 150 are not
                        // assigned but sent as a temporary cell holding the value and group. For
                        // T2, values below 0 or at least 100 are sent the same way. A null group
                        // assigns any parsed value. Example: in group T2, 100 is reported while
                        // 99.5 is assigned.
                        if (((doubleValue < -20 && Group != "T2") || (doubleValue > 150 && Group != "T2")) && Group != null) //um zu prüfen ob die Range der absoluteLimits überschritten wird beim Editierung einer Zelle in der Tabelle.
                            CellEditedSaveNeeded(this, new CellEditedEventArgs(tmpVal));
                        else if (((doubleValue < 0 && Group == "T2") || doubleValue >= 100) && Group == "T2")
                            CellEditedSaveNeeded(this, new CellEditedEventArgs(tmpVal));
                        else Value = doubleValue;
                    }
                    else
                        RaisePropertyChanged(nameof(StringValue));
                }
            }
        }
        public double UnModifiedValue { get => _unModifiedValue; set => SetProperty(ref _unModifiedValue, value); }
        public Status Status { get => _status; set => SetProperty(ref _status, value); }
        public string Tooltip { get => _tooltip; set => SetProperty(ref _tooltip, value); }
        public string Group { get => _group; set => SetProperty(ref _group, value); }

        public bool ClearNanValues { get; set; } = false;

        public ValueDouble(double value)
        {
            Value = value;
        }

        public override string ToString()
        {
            return Value.ToString(System.Globalization.CultureInfo.CurrentCulture);
        }

        public bool InEditMode
        {
            get => _inEditMode;
            set
            {
                SetProperty(ref _inEditMode, value);
                RaisePropertyChanged(nameof(NotInEditMode));
            }
        }

        public bool NotInEditMode => !InEditMode;

        /// <summary>
        /// True once an original has been recorded and the current value differs from it. A NaN
        /// original compares unequal to everything, so it always yields true.
        /// </summary>
        public bool IsUnModifiedValueDifferentFromStringValue => UnModifiedValue != this.Value && !(UnModifiedValue is double.NegativeInfinity);

    }
}
