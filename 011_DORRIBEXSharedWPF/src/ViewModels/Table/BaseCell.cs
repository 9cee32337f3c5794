/*
 * Base for table cells, raising change notifications for selection mode, decimal count (default 2)
 * and drop permission. IsBaseCellSelected is computed and raises no notification of its own, so
 * bindings to it do not refresh when SelectionMode changes.
 */
using DORRIBEX.Shared.WPF.Enums;
using MvvmCross.ViewModels;

namespace DORRIBEX.Shared.WPF.Models
{
    public class BaseCell : MvxNotifyPropertyChanged
    {
        private TableColorEnums _selectionMode = TableColorEnums.Unselected;
        private int _numberOfDecimals = 2;
        private bool _CanDrop;

        public TableColorEnums SelectionMode { get => _selectionMode; set => SetProperty(ref _selectionMode, value); }

        public int NumberOfDecimals { get => _numberOfDecimals; set => SetProperty(ref _numberOfDecimals, value); }

        public bool CanDrop { get => _CanDrop; set => SetProperty(ref _CanDrop, value); }

        public bool IsBaseCellSelected => SelectionMode == TableColorEnums.Selected;
    }
}
