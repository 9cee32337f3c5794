/*
 * A templated filter control. Writing Expression runs the shunting-yard parser over ItemsSource,
 * stores the matches in FilteredItems and opens the popup. The template's "FilteredItems" list box
 * shows those matches and its "SelectAll" check box selects or clears them. Selection changes in
 * the list box are mirrored into SelectedItems and then passed to the SelectionChanged delegate.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System;
using System.Collections.Generic;
using System.Collections;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKSmartFilterControl : Control
    {
        #region DEPENDENCY PROPERTYS

        /// <summary>
        /// The LocalizationService in the metadata is one instance shared by every control that
        /// does not set its own.
        /// </summary>
        internal static readonly DependencyProperty LocalizationServiceProperty =
            DependencyProperty.Register("LocalizationService", typeof(LocalizationService), typeof(BKSmartFilterControl), new PropertyMetadata(new LocalizationService()));
        internal LocalizationService LocalizationService
        {
            get { return (LocalizationService)GetValue(LocalizationServiceProperty); }
            private set { SetValue(LocalizationServiceProperty, value); }
        }

        /// <summary>
        /// The property is registered as IList, but the wrapper casts to IList&lt;string&gt;. The
        /// bound list must therefore implement IList&lt;string&gt;, or the getter throws
        /// InvalidCastException. Changing the items does not re-run the filter; only a change to
        /// Expression does.
        /// </summary>
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register("ItemsSource", typeof(IList), typeof(BKSmartFilterControl),
                                        new FrameworkPropertyMetadata(default(IList), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, new PropertyChangedCallback(OnItemsSourceChanged)));

        public IList<string> ItemsSource
        {
            get { return (IList<string>)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        private static void OnItemsSourceChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            BKSmartFilterControl control = sender as BKSmartFilterControl;
            if (control != null)
            {
            }
        }

        public static readonly DependencyProperty FilteredItemsProperty =
            DependencyProperty.Register("FilteredItems", typeof(IList), typeof(BKSmartFilterControl),
                                        new FrameworkPropertyMetadata(default(IList), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, new PropertyChangedCallback(OnFilteredItemsChanged)));

        public IList<string> FilteredItems
        {
            get { return (IList<string>)GetValue(FilteredItemsProperty); }
            set { SetValue(FilteredItemsProperty, value); }
        }

        private static void OnFilteredItemsChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            BKSmartFilterControl control = sender as BKSmartFilterControl;
            if (control != null)
            {
            }
        }

        /// <summary>
        /// The default List&lt;string&gt; in the metadata is one instance shared by every control,
        /// so each control sets its own list in its constructor.
        /// </summary>
        public static readonly DependencyProperty SelectedItemsProperty =
            DependencyProperty.Register("SelectedItems", typeof(List<string>), typeof(BKSmartFilterControl),
                                    new FrameworkPropertyMetadata(new List<string>(), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, new PropertyChangedCallback(OnSelectedItemsChanged)));
        public List<string> SelectedItems
        {
            get { return (List<string>)GetValue(SelectedItemsProperty); }
            private set { SetValue(SelectedItemsProperty, value); }
        }

        private static void OnSelectedItemsChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            BKSmartFilterControl control = sender as BKSmartFilterControl;
            if (control != null)
            {
            }
        }

        /// <summary>
        /// WPF calls the callback only when the value really changes, so assigning the same
        /// expression again does not re-filter.
        /// </summary>
        public static readonly DependencyProperty ExpressionProperty =
            DependencyProperty.Register("Expression", typeof(string), typeof(BKSmartFilterControl),
                                        new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, new PropertyChangedCallback(OnExpressionChanged)));

        public string Expression
        {
            get { return (string)GetValue(ExpressionProperty); }
            set { SetValue(ExpressionProperty, value); }
        }

        private static void OnExpressionChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            BKSmartFilterControl control = sender as BKSmartFilterControl;
            if (control != null)
            {
                control.Parse();
            }
        }

        public static readonly DependencyProperty IsPopupOpenProperty =
            DependencyProperty.Register("IsPopupOpen", typeof(bool), typeof(BKSmartFilterControl),
                                        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, new PropertyChangedCallback(OnIsPopupOpenChanged)));

        public bool IsPopupOpen
        {
            get { return (bool)GetValue(IsPopupOpenProperty); }
            set { SetValue(IsPopupOpenProperty, value); }
        }

        private static void OnIsPopupOpenChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            BKSmartFilterControl control = sender as BKSmartFilterControl;
            if (control != null)
            {
            }
        }

        #endregion

        static BKSmartFilterControl()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKSmartFilterControl), new FrameworkPropertyMetadata(typeof(BKSmartFilterControl)));
        }

        public BKSmartFilterControl()
        {
            SelectedItems = new List<string>();
        }

        /// <summary>
        /// These stay null until OnApplyTemplate has found the template parts.
        /// </summary>
        BKListBox m_FilteredItems = null;
        BKCheckBox m_SelectAll = null;
        private void Parse()
        {
            // With no items, FilteredItems keeps its previous value.
            if (ItemsSource == null || ItemsSource.Count == 0) { return; }

            var parser = new ShuntingYardParser(ItemsSource, LocalizationService);
            try
            {
                // The popup is opened before parsing, so it is already open if Execute throws.
                // Parser exceptions propagate to whoever set Expression.
                IsPopupOpen = true;
                FilteredItems = parser.Execute(Expression);

            }
            catch
            {
                throw;
            }
        }

        public override void OnApplyTemplate()
        {
            // The template must contain a BKListBox named FilteredItems and a BKCheckBox named
            // SelectAll. Otherwise the `as` cast gives null and the event subscription throws.
            m_FilteredItems = (Template.FindName("FilteredItems", this) as BKListBox);
            m_FilteredItems.SelectionChanged += OnFilteredItems_SelectionChanged;

            m_SelectAll = (Template.FindName("SelectAll", this) as BKCheckBox);
            m_SelectAll.Checked += OnSelectAll_Checked;
            m_SelectAll.Unchecked += OnSelectAll_Unchecked;

            base.OnApplyTemplate();
        }

        private void OnSelectAll_Unchecked(object sender, RoutedEventArgs e)
        {
            // Clearing the list box selection raises SelectionChanged, which removes the items
            // from SelectedItems.
            m_FilteredItems.SelectedItem = null;
        }

        private void OnSelectAll_Checked(object sender, RoutedEventArgs e)
        {
            if (FilteredItems?.Count > 0)
            {
                foreach (var item in FilteredItems)
                {
                    // Each addition raises SelectionChanged, so SelectedItems fills through the
                    // handler below. The list box must allow multiple selection for
                    // SelectedItems.Add to work.
                    m_FilteredItems.SelectedItems.Add(item);
                }
            }
        }

        private void OnFilteredItems_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Added texts are appended without a duplicate check. List.Remove drops only the first
            // equal entry for each removed item.
            if (e.AddedItems?.Count > 0)
                SelectedItems.AddRange(e.AddedItems.OfType<string>());
            if (e.RemovedItems?.Count > 0)
            {
                e.RemovedItems.OfType<string>().ToList().ForEach(item => SelectedItems.Remove(item));
            }
            // Subscribers are called after SelectedItems has been updated, so they see the new
            // selection.
            SelectionChanged(e);
        }

        /// <summary>
        /// Begins as a no-op, so it can be invoked without a subscriber. Assigning a new delegate
        /// replaces the old one rather than adding to it.
        /// </summary>
        public Action<SelectionChangedEventArgs> SelectionChanged = (SelectionChangedEventArgs a) => { };
    }
}
