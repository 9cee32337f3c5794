/*
 * Dialog that lets the user reorder partitions by dragging items in a list box. Moving the mouse
 * more than 5 px with the left button down starts a drag. A DragAdorner then follows the pointer
 * through DragOver while GiveFeedback hides the system cursor. Dropping on another item moves the
 * dragged PartitionDragObject within the view model's PartitionList.
 */
using DORRIBEX.Shared.Core.Models;
using PRIROLOR.Platform.Presentation.WPFStyles;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using MvvmCross;
using DORRIBEX.Shared.WPF.ViewModels;

namespace DORRIBEX.Shared.WPF.Views
{
    public partial class PartitionOrderView : BKDialog
    {
        /// <summary>
        /// Non-null only while DoDragDrop runs, so DragOver ignores drags that did not start in
        /// this list.
        /// </summary>
        private DragAdorner _adorner;
        /// <summary>
        /// Pointer position relative to the list box, recorded on each move made without the left
        /// button; it is the baseline for the drag threshold.
        /// </summary>
        private Point _mousedownPosition;

        public PartitionOrderViewModel ViewModel
        {
            get { return (PartitionOrderViewModel)DataContext; }
        }

        public PartitionOrderView(Window owner, string partitionList)
        {
            // DataContext is set before InitializeComponent so markup bindings resolve against the
            // view model from the start.
            DataContext = Mvx.IoCProvider.IoCConstruct<PartitionOrderViewModel>();
            InitializeComponent();
            Icon = Helpers.ImageHelper.InvertImage(Icon);
            Owner = owner;
            ViewModel.MyView = this;
            ViewModel.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(PartitionOrderViewModel.DialogResult) && ViewModel.DialogResult != null) DialogResult = ViewModel.DialogResult; };
            ViewModel.SetPartitionList(partitionList);
            PartitionListBox.Focus();
        }

        private void PartitionListBoxDragOver(object sender, DragEventArgs e)
        {
            if (_adorner != null)
            {
                _adorner.UpdatePosition(e.GetPosition(PartitionListBox));
                e.Handled = true;
            }
        }

        private void ListBoxMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                Point currentPosition = e.GetPosition(PartitionListBox);

                ListBoxItem listBoxItem = sender as ListBoxItem;
                // Either axis past 5 px starts a drag: pressed at (10,10) and moved to (16,11)
                // drags, because X differs by 6.
                if (listBoxItem != null && (Math.Abs(currentPosition.X - _mousedownPosition.X) > 5 ||
                                            Math.Abs(currentPosition.Y - _mousedownPosition.Y) > 5))
                {
                    AdornerLayer adornerLayer = AdornerLayer.GetAdornerLayer(listBoxItem);
                    _adorner = new DragAdorner(listBoxItem, listBoxItem, Mouse.GetPosition(PartitionListBox));
                    adornerLayer.Add(_adorner);
                    // The feedback handler is attached only for this drag and detached once
                    // DoDragDrop returns.
                    DragDrop.AddGiveFeedbackHandler(listBoxItem, GiveFeedback);

                    listBoxItem.IsSelected = true;

                    // DoDragDrop blocks until the drop or cancel. The lines after it are cleanup,
                    // and the item's DataContext is the payload that ListBoxItemDrop reads back.
                    DragDrop.DoDragDrop(listBoxItem, listBoxItem.DataContext, DragDropEffects.Move);

                    DragDrop.RemoveGiveFeedbackHandler(listBoxItem, GiveFeedback);

                    adornerLayer.Remove(_adorner);
                    _adorner = null;
                }
            }
            else
                _mousedownPosition = e.GetPosition(PartitionListBox);
        }

        public void GiveFeedback(object sender, GiveFeedbackEventArgs e)
        {
            if (sender is ListBoxItem)
            {
                e.UseDefaultCursors = false;
                // The adorner stands in for the pointer, so the system cursor is hidden.
                Mouse.SetCursor(Cursors.None);
                e.Handled = true;
            }
        }

        private void ListBoxItemDrop(object sender, DragEventArgs e)
        {
            PartitionDragObject sourceItem = e.Data.GetData(typeof(PartitionDragObject)) as PartitionDragObject;
            PartitionDragObject targetItem;

            // Drops whose payload or target item is not a PartitionDragObject are ignored.
            if (sourceItem == null || (((ListBoxItem)sender).DataContext as PartitionDragObject) == null)
                return;
            else
                targetItem = ((ListBoxItem)sender).DataContext as PartitionDragObject;

            int sourceIndex = PartitionListBox.Items.IndexOf(sourceItem);
            int targetIndex = PartitionListBox.Items.IndexOf(targetItem);

            if (sourceIndex < 0 || targetIndex < 0)
                return;

            // Moving down, the item is inserted after the target first, so the original is still
            // at sourceIndex. For A,B,C,D with A dropped on C: insert at 3 gives A,B,C,A,D, and
            // removing 0 gives B,C,A,D.
            if (sourceIndex < targetIndex)
            {
                ViewModel.PartitionList.Insert(targetIndex + 1, sourceItem);
                ViewModel.PartitionList.RemoveAt(sourceIndex);
            }
            else
            {
                // Moving up or onto itself, inserting at the target shifts the original one place
                // later. For A,B,C,D with D dropped on B: insert at 1 gives A,D,B,C,D, and
                // removing 4 gives A,D,B,C.
                int removeIndex = sourceIndex + 1;

                if (ViewModel.PartitionList.Count + 1 > removeIndex)
                {
                    ViewModel.PartitionList.Insert(targetIndex, sourceItem);
                    ViewModel.PartitionList.RemoveAt(removeIndex);
                }
            }
            // The list box is redrawn, and the moved item is reselected.
            PartitionListBox.Items.Refresh();
            PartitionListBox.SelectedItem = sourceItem;
        }
    }
}
