/*
 * Holds one table cell's value for binding: a number or fixed text, plus decimal count, selection
 * mode, status colour and tooltip, each raising change notices when set.
 */
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.WPF.Enums;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    public class ValueDouble : MvvmCross.ViewModels.MvxNotifyPropertyChanged
    {
        private string _stringValue;
        public string StringValue
        {
            set => SetProperty(ref _stringValue, value);
            get
            {
                // With no text set, the number is formatted on each read with NumberOfDecimals
                // after narrowing to float, so precision beyond a float's is lost.
                return _stringValue ?? GeneralHelper.FormatValue((float)Value, this.NumberOfDecimals);
            }
        }
        private int _numberOfDecimals = 2;
        public int NumberOfDecimals { get => _numberOfDecimals; set => this.SetProperty(ref _numberOfDecimals, value); }
        private TableColorEnums _selectionMode = TableColorEnums.Unselected;
        public TableColorEnums SelectionMode { get => _selectionMode; set => this.SetProperty(ref _selectionMode, value); }
        private double _value = default;
        public double Value { get => _value; set => this.SetProperty(ref _value, value); }
        private StatusColor _status = StatusColor.LevelNormal;
        public StatusColor Status { get => _status; set => this.SetProperty(ref _status, value); }
        private string _tooltip;
        public string Tooltip { get => _tooltip; set => this.SetProperty(ref _tooltip, value); }

        public ValueDouble(double value)
        {
            Value = value;
        }

        public ValueDouble(string value)
        {
            // Text cells keep Value at its default of 0; ToString returns the same text.
            StringValue = value;
        }

        public override string ToString()
        {
            return StringValue;
        }
    }
}
