/*
 * View model for one entry of a right-click menu tree, with child items, a header and display
 * data. It raises MenuCheckedChanged whenever IsChecked is set. Items that have children report
 * themselves as not checkable.
 */
using System;
using System.Linq;
using DORRIBEX.Shared.Core.Models;
using System.Collections.ObjectModel;
using System.Windows.Media;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    public class RightClickItemViewModel : MvvmCross.ViewModels.MvxNotifyPropertyChanged
    {
        private string _header;
        private bool _isChecked;
        private bool _isCheckable = true;

        public event EventHandler MenuCheckedChanged;
        public ObservableCollection<RightClickItemViewModel> MenuItems { get; set; }
        public string Header
        {
            get
            {
                return _header;
            }
            set
            {
                // LocalName is filled from the first header set while it is empty. After that,
                // header changes leave it unchanged.
                if (string.IsNullOrEmpty(LocalName))
                    LocalName = value;

                _header = value;
            }
        }
        public string Id { get; set; }
        public object Value { get; set; }
        public bool IsSetup { get; set; }
        public string LocalName { get; set; }
        public bool IsMetadata { get; set; }

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                SetProperty(ref _isChecked, value);
                // The event fires on every set, even when the value is unchanged and SetProperty
                // raised no PropertyChanged.
                MenuCheckedChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public bool IsCheckable
        {
            // An item with any child is never checkable, whatever was set, so the stored flag only
            // matters for leaf items.
            get => !MenuItems.Any() && _isCheckable;
            set => SetProperty(ref _isCheckable, value);
        }

        public string ShortCut { get; set; }
        public Brush Color { get; set; }
        public bool Visible { get; set; }
        public bool StaysOpenOnClick { get; set; } = true;

        public PRIROLOR.Platform.Data.Peltavel.AcousticalWeightingType WeightingType { get; set; }

        public RightClickItemViewModel()
        {
            MenuItems = new ObservableCollection<RightClickItemViewModel>();
        }
        
        /// <summary>
        /// Each handler subscribed now is added to target, so the target notifies the same
        /// listeners. Handlers added later are not copied, and a second call subscribes them twice.
        /// </summary>
        public void CopyMenuCheckedChangedHandlersTo(RightClickItemViewModel target)
        {
            if (MenuCheckedChanged != null)
            {
                foreach (EventHandler handler in MenuCheckedChanged.GetInvocationList())
                {
                    target.MenuCheckedChanged += handler;
                }
            } 
        }
    }
}
