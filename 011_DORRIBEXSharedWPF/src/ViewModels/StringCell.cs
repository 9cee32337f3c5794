/*
 * Keeps a displayed string and an editable copy in step: a change to either is written to the
 * other, and both raise change notifications.
 */
using MvvmCross.ViewModels;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    // Use string cell when string does have any further properties,
    // othewise use regular string values directly
    public class StringCell : MvxNotifyPropertyChanged
    {
        private string _stringValue;
        private string _editibleStringValue;

        public string StringValue
        {
            get => _stringValue;
            set
            {
                // The equality guards stop the two setters from recursing. Setting StringValue to
                // "a" sets EditibleStringValue, whose setter calls back here and returns at this
                // check.
                if (_stringValue == value) return;
                SetProperty(ref _stringValue, value);
                EditibleStringValue = StringValue;
            }
        }

        public string EditibleStringValue
        {
            get => _editibleStringValue;
            set
            {
                if (_editibleStringValue == value) return;
                SetProperty(ref _editibleStringValue, value);
                StringValue = EditibleStringValue;
            }
        }

        public StringCell(string note)
        {
            StringValue = note;
        }
    }
}
