namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Represents a list view for application tiles that can be shown in two modes, "list" and "tile".  The default is tile.
    /// </summary>
    public class BKApplicationListView : ListView
    {
        /// <summary>
        /// Represents the attached property for the BKApplicationListView mode (List or Tiles).
        /// </summary>
        public static readonly DependencyProperty ListModeProperty;

        /// <summary>
        /// Identifies the SelectedItemsList dependency property.
        /// </summary>
        public static readonly DependencyProperty SelectedItemsListProperty;

        /// <summary>
        /// Initializes static members of the <see cref="BKApplicationListView"/> class.
        /// </summary>
        static BKApplicationListView()
        {
            // Registered as attached and inheritable so item containers and their templates pick
            // up the mode from the list without binding each one; Tiles is the default.
            ListModeProperty = DependencyProperty.RegisterAttached("ListMode", typeof(BKListViewMode), typeof(BKApplicationListView), new FrameworkPropertyMetadata(BKListViewMode.Tiles, FrameworkPropertyMetadataOptions.Inherits | FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
            // The list binds two-way by default so a view model both receives and can push the
            // selection.
            SelectedItemsListProperty = DependencyProperty.Register("SelectedItemsList", typeof(IList), typeof(BKApplicationListView), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

            DefaultStyleKeyProperty.OverrideMetadata(
                typeof(BKApplicationListView),
                new FrameworkPropertyMetadata(typeof(BKApplicationListView)));
        }

        /// <summary>
        /// Creates or identifies the element that is used to display the given item.
        /// </summary>
        /// <returns>Returns System.Windows.DependencyObject.</returns>
        protected override DependencyObject GetContainerForItemOverride()
        {
            // Every generated container is this item type, so the item properties and double-click
            // handling apply to data items too.
            return new BKApplicationListViewItem();
        }

        /// <summary>
        /// Determines if the specified item is (or is eligible to be) its own container.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <returns>Returns System.Boolean.</returns>
        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            // Items that are already item containers are used directly instead of being wrapped.
            var listViewItem = item as BKApplicationListViewItem;

            return listViewItem != null;
        }

        /// <summary>
        /// Gets the list mode.
        /// </summary>
        /// <param name="target">The target.</param>
        /// <returns>Returns BKListViewMode.</returns>
        public static BKListViewMode GetListMode(DependencyObject target)
        {
            return (BKListViewMode)target.GetValue(ListModeProperty);
        }

        /// <summary>
        /// Sets the list mode.
        /// </summary>
        /// <param name="target">The target.</param>
        /// <param name="value">The value.</param>
        public static void SetListMode(DependencyObject target, BKListViewMode value)
        {
            target.SetValue(ListModeProperty, value);
        }

        /// <summary>
        /// Gets or sets the mode of the list.
        /// </summary>
        public BKListViewMode ListMode
        {
            get
            {
                return (BKListViewMode)GetValue(ListModeProperty);
            }

            set
            {
                SetValue(ListModeProperty, value);
            }
        }

        /// <summary>
        /// Gets or sets the selected items list.
        /// </summary>
        public IList SelectedItemsList
        {
            get
            {
                return (IList)GetValue(SelectedItemsListProperty);
            }

            set
            {
                SetValue(SelectedItemsListProperty, value);
            }
        }

        /// <summary>
        /// Invoked when the <see cref="E:System.Windows.Controls.Primitives.Selector.SelectionChanged" /> event is raised.
        /// </summary>
        /// <param name="e">Arguments associated with the SelectionChanged event.</param>
        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            try
            {
                base.OnSelectionChanged(e);

                // A new collection is assigned on every change rather than updating the old one,
                // so bindings see a changed value; this assignment re-enters OnPropertyChanged.
                this.SelectedItemsList = new System.Collections.ObjectModel.ObservableCollection<object>(this.SelectedItems.Cast<object>());
            }
            catch (Exception ex)
            {
                // Debug.Fail only shows in debug builds; the rethrow keeps the exception visible
                // in all builds.
                System.Diagnostics.Debug.Fail(ex.Message);
                throw;
            }
        }

        // --------------------------------------------------------------------------------------------------------------
        #region Internals
        // --------------------------------------------------------------------------------------------------------------

        /// <summary>
        /// This member overrides DependencyObject.
        /// </summary>
        /// <param name="e">The e.</param>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            try
            {
                base.OnPropertyChanged(e);

                // The comparison is by order and item; it stops the assignment made in
                // OnSelectionChanged from resetting the same selection. A null list counts as
                // empty, so null clears the selection.
                if (e.Property == SelectedItemsListProperty && !(this.SelectedItemsList?.Cast<object>() ?? Enumerable.Empty<object>()).SequenceEqual(this.SelectedItems.Cast<object>()))
                {
                    this.SetSelectedItems(this.SelectedItemsList);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.Fail(ex.Message);
                throw;
            }
        }

        #endregion Internals
    }
}
