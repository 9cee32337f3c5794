using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Linq;

namespace PRIROLOR.Platform.Presentation.WPFStyles {
    /// <summary>
    /// Most members cast ColumnDefinitions and RowDefinitions entries straight to
    /// BKColumnDefinition and BKRowDefinition, so the grid expects its definitions to be of those
    /// types. Matrices used for gap filling (GapMatrix, PointerMatrix) index content cells as row /
    /// 2 and column / 2, relying on the alternating content/splitter layout.
    /// </summary>
    public class BKGridBase : Grid {

        #region Dependency properties

        #region AutoGenerateSplitters

        /// <summary>
        /// Off by default; switching it on builds splitters immediately and RedistributeChildren
        /// and SetPersistedLayout rebuild them again while it stays on.
        /// </summary>
        public static readonly DependencyProperty AutoGenerateSplittersProperty =
            DependencyProperty.Register("AutoGenerateSplitters", typeof(bool), typeof(BKGridBase),
                                        new PropertyMetadata(false, OnAutoGenerateSplittersPropertyChanged));

        /// <summary>
        /// Both CreateSplitters and RemoveAllSplitters return at once while the grid is not loaded,
        /// so setting the property in XAML before load changes nothing until a later rebuild.
        /// </summary>
        private static void OnAutoGenerateSplittersPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            BKGridBase gridBase = d as BKGridBase;
            if (gridBase != null) {
                if ((bool)e.NewValue) {
                    gridBase.CreateSplitters();
                } else {
                    gridBase.RemoveAllSplitters();
                }
            }
        }

        public bool AutoGenerateSplitters {
            get { return (bool)GetValue(AutoGenerateSplittersProperty); }
            set { SetValue(AutoGenerateSplittersProperty, value); }
        }

        #endregion

        #region PauseVisualTreeChanges

        /// <summary>
        /// While true, RearrangeChildren returns at once, so a batch of visibility changes can be
        /// made without reshuffling children after each one.
        /// </summary>
        public static readonly DependencyProperty PauseVisualTreeChangesProperty =
            DependencyProperty.Register("PauseVisualTreeChanges", typeof(bool), typeof(BKGridBase),
                                        new PropertyMetadata(false, OnPauseVisualTreeChangesPropertyChanged));

        private static void OnPauseVisualTreeChangesPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            BKGridBase grid = d as BKGridBase;
            if (grid != null) {
                bool isPausing = (bool)e.NewValue;
                // Only the transition back to false triggers work: one rearrange pass catches up
                // on everything that was skipped while paused.
                if (!isPausing) {
                    grid.RearrangeChildren();
                }
            }
        }

        public bool PauseVisualTreeChanges {
            get { return (bool)GetValue(PauseVisualTreeChangesProperty); }
            set { SetValue(PauseVisualTreeChangesProperty, value); }
        }

        #endregion

        #region CollapseWhenAllChildrenAreCollapsed

        /// <summary>
        /// When on, SetCanToggleColumns and SetCanToggleRows let every definition be collapsed and
        /// shrink the grid's alignment once all content is collapsed; when off, at least one
        /// content definition stays expandable.
        /// </summary>
        public static readonly DependencyProperty CollapseWhenAllChildrenAreCollapsedProperty =
            DependencyProperty.Register("CollapseWhenAllChildrenAreCollapsed", typeof(bool), typeof(BKGridBase),
                                        new PropertyMetadata(false, OnCollapseWhenAllChildrenAreCollapsedPropertyChanged));

        /// <summary>
        /// Only columns are adjusted here; rows pick up the mode the next time SetCanToggleRows
        /// runs.
        /// </summary>
        private static void OnCollapseWhenAllChildrenAreCollapsedPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            bool collapseWhenEmpty = (bool)e.NewValue;
            BKGridBase gridBase = d as BKGridBase;
            if (gridBase != null) {
                // if we switch to Property being false, expand at least one child
                if (!collapseWhenEmpty) {
                    // Looks for the shown content column with the highest Rank and notes whether
                    // any shown content column is still expanded. Example: shown columns with
                    // ranks 1, 3 and 2, all collapsed, leave the rank 3 column as last, and it is
                    // expanded below so the grid does not stay empty.
                    bool allAreCollapsed = true;
                    BKColumnDefinition last = null;
                    foreach (ColumnDefinition col in gridBase.ColumnDefinitions) {
                        BKColumnDefinition col0 = col as BKColumnDefinition;
                        if (!col0.IsSplitter && col0.Show) {
                            if (last == null || col0.Rank > last.Rank) last = col0;
                            if (col0.IsExpanded) allAreCollapsed = false;
                        }
                    }
                    // If no shown content column exists, last stays null and nothing is expanded.
                    if (allAreCollapsed && last != null) last.IsExpanded = true;
                } else {
                    // Column must all be set to IsCollapsible = true
                    foreach (ColumnDefinition col in gridBase.ColumnDefinitions) {
                        BKColumnDefinition col0 = col as BKColumnDefinition;
                        if (!col0.IsSplitter) {
                            col0.IsCollapsible = true;
                        }
                    }
                }
            }
        }

        public bool CollapseWhenAllChildrenAreCollapsed {
            get { return (bool)GetValue(CollapseWhenAllChildrenAreCollapsedProperty); }
            set { SetValue(CollapseWhenAllChildrenAreCollapsedProperty, value); }
        }

        #endregion

        internal static readonly DependencyProperty ChangingColumnLeftProperty =
            DependencyProperty.Register("ChangingColumnLeft", typeof(BKColumnDefinition), typeof(BKGridBase),
                                        new PropertyMetadata(null));

        internal BKColumnDefinition ChangingColumnLeft {
            get { return (BKColumnDefinition)GetValue(ChangingColumnLeftProperty); }
            set { SetValue(ChangingColumnLeftProperty, value); }
        }

        internal static readonly DependencyProperty ChangingColumnRightProperty =
            DependencyProperty.Register("ChangingColumnRight", typeof(BKColumnDefinition), typeof(BKGridBase),
                                        new PropertyMetadata(null));

        internal BKColumnDefinition ChangingColumnRight {
            get { return (BKColumnDefinition)GetValue(ChangingColumnRightProperty); }
            set { SetValue(ChangingColumnRightProperty, value); }
        }

        internal static readonly DependencyProperty ChangingRowAboveProperty =
            DependencyProperty.Register("ChangingRowAbove", typeof(BKRowDefinition), typeof(BKGridBase),
                                        new PropertyMetadata(null));

        internal BKRowDefinition ChangingRowAbove {
            get { return (BKRowDefinition)GetValue(ChangingRowAboveProperty); }
            set { SetValue(ChangingRowAboveProperty, value); }
        }

        internal static readonly DependencyProperty ChangingRowBelowProperty =
            DependencyProperty.Register("ChangingRowBelow", typeof(BKRowDefinition), typeof(BKGridBase),
                                        new PropertyMetadata(null));

        internal BKRowDefinition ChangingRowBelow {
            get { return (BKRowDefinition)GetValue(ChangingRowBelowProperty); }
            set { SetValue(ChangingRowBelowProperty, value); }
        }

        #region DisableSplitters

        /// <summary>
        /// Toggling it re-evaluates every splitter at once, because EnableColumnSplitter and
        /// EnableRowSplitter include !DisableSplitters when they compute each splitter's IsEnabled.
        /// </summary>
        public static readonly DependencyProperty DisableSplittersProperty =
            DependencyProperty.Register("DisableSplitters", typeof(bool), typeof(BKGridBase),
                                        new PropertyMetadata(false, OnDisableSplitterPropertyChanged));

        private static void OnDisableSplitterPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            BKGridBase grid = d as BKGridBase;
            if (grid != null) {
                // Vertical splitters sit in splitter columns and go through ToggleColumnSplitter
                // with their column index; horizontal ones go through ToggleRowSplitter with their
                // row index. Cross-point splitters only get their visibility recomputed.
                foreach (UIElement child in grid.Children) {
                    BKGridSplitter spl = child as BKGridSplitter;
                    if (spl != null) {
                        // Toggle splitter
                        if (spl.Orientation == Orientation.Vertical) grid.ToggleColumnSplitter(spl, GetColumn(spl), grid.ChildHasVisibleRows(spl)); else grid.ToggleRowSplitter(spl, GetRow(spl), grid.ChildHasVisibleColumns(spl));
                    } else {
                        BKCrossPointGridSplitter crossSplitter = child as BKCrossPointGridSplitter;
                        if (crossSplitter != null) {
                            grid.ToggleCrossPointSplitter(crossSplitter, GetColumn(crossSplitter), GetRow(crossSplitter));
                        }
                    }
                }
            }
        }

        public bool DisableSplitters {
            get { return (bool)GetValue(DisableSplittersProperty); }
            set { SetValue(DisableSplittersProperty, value); }
        }

        #endregion

        #region FadeOutSplitters

        /// <summary>
        /// Read by CreateSplitters: horizontal splitters it generates get IsPanelSplitter set to
        /// the inverse of this flag. It is also written to and read from the persisted layout XML.
        /// </summary>
        public static readonly DependencyProperty FadeOutSplittersProperty =
            DependencyProperty.Register("FadeOutSplitters", typeof(bool), typeof(BKGridBase),
                                        new PropertyMetadata(false));

        public bool FadeOutSplitters {
            get { return (bool)GetValue(FadeOutSplittersProperty); }
            set { SetValue(FadeOutSplittersProperty, value); }
        }

        #endregion
        
        #region FocusedChild

        /// <summary>
        /// Set by OnChildGotFocus to the direct child that contains keyboard focus;
        /// FocusedChildChangedEvent is raised only when the value actually changes.
        /// </summary>
        public static readonly DependencyProperty FocusedChildProperty =
            DependencyProperty.Register("FocusedChild", typeof(UIElement), typeof(BKGridBase),
                                        new PropertyMetadata(null));

        public UIElement FocusedChild {
            get { return (UIElement)GetValue(FocusedChildProperty); }
            set { SetValue(FocusedChildProperty, value); }
        }

        #endregion

        #region HasMoreThanOneVisibleColumn

        /// <summary>
        /// Written by SetCanToggleColumns: true once a second shown, non-splitter, non-fixed column
        /// is found.
        /// </summary>
        public static readonly DependencyProperty HasMoreThanOneVisibleColumnProperty =
            DependencyProperty.Register("HasMoreThanOneVisibleColumn", typeof(bool), typeof(BKGridBase),
                                        new PropertyMetadata(false));

        public bool HasMoreThanOneVisibleColumn {
            get { return (bool)GetValue(HasMoreThanOneVisibleColumnProperty); }
            set { SetValue(HasMoreThanOneVisibleColumnProperty, value); }
        }

        #endregion

        #region HasMoreThanOneVisibleRow

        /// <summary>
        /// Written by SetCanToggleRows with the same rule as the column counterpart.
        /// </summary>
        public static readonly DependencyProperty HasMoreThanOneVisibleRowProperty =
            DependencyProperty.Register("HasMoreThanOneVisibleRow", typeof(bool), typeof(BKGridBase),
                                        new PropertyMetadata(false));

        public bool HasMoreThanOneVisibleRow {
            get { return (bool)GetValue(HasMoreThanOneVisibleRowProperty); }
            set { SetValue(HasMoreThanOneVisibleRowProperty, value); }
        }

        #endregion

        #region IsClosing

        /// <summary>
        /// Shares BKWindowBase's property and inherits down the element tree, so a closing window
        /// marks every nested grid; while true OnVisualChildrenChanged and RearrangeChildren return
        /// at once so tearing down children does no layout work.
        /// </summary>
        public static readonly DependencyProperty IsClosingProperty =
            BKWindowBase.IsClosingProperty.AddOwner(typeof(BKGridBase),
                    new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

        internal bool IsClosing {
            get { return (bool)GetValue(IsClosingProperty); }
            set { SetValue(IsClosingProperty, value); }
        }

        #endregion

        #region IsContentAccessible

        /// <summary>
        /// Inherited from the window like IsClosing; every change is forwarded to the internal
        /// IsContentAccessibleChangedEvent so code inside the assembly can react without a
        /// dependency property listener.
        /// </summary>
        public static readonly DependencyProperty IsContentAccessibleProperty =
            BKWindowBase.IsContentAccessibleProperty.AddOwner(typeof(BKGridBase),
                    new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits, OnIsContentAccessiblePropertyChanged));

        private static void OnIsContentAccessiblePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            BKGridBase grid = d as BKGridBase;
            if (grid != null) grid.RaiseIsContentAccessibleChangedEvent(e);
        }

        public bool IsContentAccessible {
            get { return (bool)GetValue(IsContentAccessibleProperty); }
            set { SetValue(IsContentAccessibleProperty, value); }
        }

        #endregion

        #region IsSplitterDragging

        /// <summary>
        /// Public to read, but only code inside the assembly can set it.
        /// </summary>
        public static readonly DependencyProperty IsSplitterDraggingProperty =
            DependencyProperty.Register("IsSplitterDragging", typeof(bool), typeof(BKGridBase),
                                        new PropertyMetadata(false));

        public bool IsSplitterDragging {
            get { return (bool)GetValue(IsSplitterDraggingProperty); }
            internal set { SetValue(IsSplitterDraggingProperty, value); }
        }

        #endregion

        #region IsHorizontallyExpanded

        /// <summary>
        /// Defaults to true; SetCanToggleColumns sets it false only when
        /// CollapseWhenAllChildrenAreCollapsed is on and every shown content column is collapsed.
        /// </summary>
        public static readonly DependencyProperty IsHorizontallyExpandedProperty =
            DependencyProperty.Register("IsHorizontallyExpanded", typeof(bool), typeof(BKGridBase),
                                        new PropertyMetadata(true, OnIsHorizontallyExpandedPropertyChanged));

        private static void OnIsHorizontallyExpandedPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            BKGridBase grid = d as BKGridBase;
            if (grid != null) {
                //  update the horizontal alignment
                grid.HorizontalAlignment = (bool)e.NewValue ? HorizontalAlignment.Stretch : HorizontalAlignment.Left;
            }
        }

        public bool IsHorizontallyExpanded {
            get { return (bool)GetValue(IsHorizontallyExpandedProperty); }
            internal set { SetValue(IsHorizontallyExpandedProperty, value); }
        }

        #endregion

        #region IsVerticallyExpanded

        /// <summary>
        /// Vertical counterpart of IsHorizontallyExpanded, written by SetCanToggleRows.
        /// </summary>
        public static readonly DependencyProperty IsVerticallyExpandedProperty =
            DependencyProperty.Register("IsVerticallyExpanded", typeof(bool), typeof(BKGridBase),
                                        new PropertyMetadata(true, OnIsVerticallyExpandedPropertyChanged));

        private static void OnIsVerticallyExpandedPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            BKGridBase grid = d as BKGridBase;
            if (grid != null) {
                // update the vertical alignment
                grid.VerticalAlignment = (bool)e.NewValue ? VerticalAlignment.Stretch : VerticalAlignment.Top;
            }
        }

        public bool IsVerticallyExpanded {
            get { return (bool)GetValue(IsVerticallyExpandedProperty); }
            internal set { SetValue(IsVerticallyExpandedProperty, value); }
        }

        #endregion

        #region MaximizedChild

        /// <summary>
        /// Two-way binding is the default so a bound view model sees which child is maximized.
        /// Every change recomputes the maximized cell range used by ToggleChildren and
        /// ToggleSplitters.
        /// </summary>
        internal static readonly DependencyProperty MaximizedChildProperty =
            DependencyProperty.Register("MaximizedChild", typeof(FrameworkElement), typeof(BKGridBase),
                                        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnMaximizedChildPropertyChanged));

        private static void OnMaximizedChildPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            BKGridBase grid = d as BKGridBase;
            if (grid != null) {
                // update the grid's MaximizedChildRow and MaximizedChildColumn properties
                grid.UpdateMaximizedChildRowAndColumn();
            }
        }

        internal FrameworkElement MaximizedChild {
            get { return (FrameworkElement)GetValue(MaximizedChildProperty); }
            set { SetValue(MaximizedChildProperty, value); }
        }

        #endregion

        #region PersistedWidth

        /// <summary>
        /// Defaults to 250 and binds two-way by default, so a bound source receives changes without
        /// setting a binding mode.
        /// </summary>
        public static readonly DependencyProperty PersistedWidthProperty =
            DependencyProperty.Register("PersistedWidth", typeof(double), typeof(BKGridBase),
                                        new FrameworkPropertyMetadata(250d, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public double PersistedWidth {
            get { return (double)GetValue(PersistedWidthProperty); }
            set { SetValue(PersistedWidthProperty, value); }
        }

        #endregion

        #region PersistedHeight

        /// <summary>
        /// Defaults to 250 and binds two-way by default, like PersistedWidth.
        /// </summary>
        public static readonly DependencyProperty PersistedHeightProperty =
            DependencyProperty.Register("PersistedHeight", typeof(double), typeof(BKGridBase),
                                        new FrameworkPropertyMetadata(250d, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public double PersistedHeight {
            get { return (double)GetValue(PersistedHeightProperty); }
            set { SetValue(PersistedHeightProperty, value); }
        }

        #endregion

        #region ShowProperties

        public static readonly DependencyProperty ShowPropertiesProperty =
            DependencyProperty.Register("ShowProperties", typeof(bool), typeof(BKGridBase),
                                        new PropertyMetadata(false));

        public bool ShowProperties {
            get { return (bool)GetValue(ShowPropertiesProperty); }
            set { SetValue(ShowPropertiesProperty, value); }
        }

        #endregion

        #region SplitterBrush

        /// <summary>
        /// The default brush is looked up once, when the static field is initialized, from the
        /// application's "WindowBackground" resource; with no running Application the default is
        /// null.
        /// </summary>
        internal static readonly DependencyProperty SplitterBrushProperty =
            DependencyProperty.Register("SplitterBrush", typeof(Brush), typeof(BKGridBase),
                                        new FrameworkPropertyMetadata((Brush)Application.Current?.TryFindResource("WindowBackground"), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        internal Brush SplitterBrush {
            get { return (Brush)GetValue(SplitterBrushProperty); }
            set { SetValue(SplitterBrushProperty, value); }
        }

        #endregion

        #region SplitterContextMenu

        /// <summary>
        /// Assigned to each horizontal splitter that CreateSplitters generates, when not null.
        /// </summary>
        public static readonly DependencyProperty SplitterContextMenuProperty =
            DependencyProperty.Register("SplitterContextMenu", typeof(ContextMenu), typeof(BKGridBase),
                                        new PropertyMetadata(null));

        public ContextMenu SplitterContextMenu {
            get { return (ContextMenu)GetValue(SplitterContextMenuProperty); }
            set { SetValue(SplitterContextMenuProperty, value); }
        }

        #endregion
        
        #region SplittersShowPreview

        /// <summary>
        /// Copied into ShowsPreview of every splitter CreateSplitters generates; existing splitters
        /// keep their value until the next rebuild.
        /// </summary>
        public static readonly DependencyProperty SplittersShowPreviewProperty =
            DependencyProperty.Register("SplittersShowPreview", typeof(bool), typeof(BKGridBase),
                                        new PropertyMetadata(false));

        public bool SplittersShowPreview {
            get { return (bool)GetValue(SplittersShowPreviewProperty); }
            set { SetValue(SplittersShowPreviewProperty, value); }
        }

        #endregion

        #region ThemeBackground

        /// <summary>
        /// Inherited from BKWindowBase's property so nested grids receive the window's theme brush
        /// without local binding.
        /// </summary>
        public static readonly DependencyProperty ThemeBackgroundProperty =
            BKWindowBase.ThemeBackgroundProperty.AddOwner(typeof(BKGridBase),
                    new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

        public Brush ThemeBackground {
            get { return (Brush)GetValue(ThemeBackgroundProperty); }
            set { SetValue(ThemeBackgroundProperty, value); }
        }

        #endregion

        #region AutoToggle

        /// <summary>
        /// Attached flag, true by default; ToggleChildren collapses or shows a child automatically
        /// only while it is true, so a child with false keeps whatever Visibility it was given.
        /// </summary>
        public static readonly DependencyProperty AutoToggleProperty =
           DependencyProperty.RegisterAttached("AutoToggle",
               typeof(bool),
               typeof(BKGridBase),
               new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender));

        public static void SetAutoToggle(UIElement element, bool value) {
            element.SetValue(AutoToggleProperty, value);
        }

        public static bool GetAutoToggle(UIElement element) {
            return (bool)element.GetValue(AutoToggleProperty);
        }

        #endregion

        #region HasPanelBehavior

        /// <summary>
        /// Lets a child that is not a BKPanelBase take part in maximizing: RedistributeChildren and
        /// ToggleChildren treat it as maximized when its attached IsMaximized is true as well.
        /// </summary>
        public static readonly DependencyProperty HasPanelBehaviorProperty =
           DependencyProperty.RegisterAttached("HasPanelBehavior",
               typeof(bool),
               typeof(BKGridBase),
               new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

        public static void SetHasPanelBehavior(UIElement element, bool value) {
            element.SetValue(HasPanelBehaviorProperty, value);
        }

        public static bool GetHasPanelBehavior(UIElement element) {
            return (bool)element.GetValue(HasPanelBehaviorProperty);
        }

        #endregion

        #region CanUndock

        public static readonly DependencyProperty CanUndockProperty =
           DependencyProperty.RegisterAttached("CanUndock",
               typeof(bool),
               typeof(BKGridBase),
               new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

        public static void SetCanUndock(UIElement element, bool value) {
            element.SetValue(CanUndockProperty, value);
        }

        public static bool GetCanUndock(UIElement element) {
            return (bool)element.GetValue(CanUndockProperty);
        }

        #endregion

        #region IsExpanded

        /// <summary>
        /// Attached flag that defaults to true.
        /// </summary>
        public static readonly DependencyProperty IsExpandedProperty =
           DependencyProperty.RegisterAttached("IsExpanded",
               typeof(bool),
               typeof(BKGridBase),
               new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender));

        public static void SetIsExpanded(UIElement element, bool value) {
            element.SetValue(IsExpandedProperty, value);
        }

        public static bool GetIsExpanded(UIElement element) {
            return (bool)element.GetValue(IsExpandedProperty);
        }

        #endregion

        #region IsMaximized

        /// <summary>
        /// Attached flag; each change raises a bubbling routed event from the element itself, so
        /// handlers on this grid or any ancestor hear about maximize and restore.
        /// </summary>
        public static readonly DependencyProperty IsMaximizedProperty =
           DependencyProperty.RegisterAttached("IsMaximized",
               typeof(bool),
               typeof(BKGridBase),
               new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender, OnIsMaximizedPropertyChanged));

        private static void OnIsMaximizedPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            bool isMaximized = (bool)e.NewValue;
            UIElement target = d as UIElement;
            if (target != null) {
                if (isMaximized) {
                    // The grid itself also carries this attached property
                    // (UpdateMaximizedChildRowAndColumn sets it), so a grid raises these events
                    // too when its own maximized state changes.
                    target.RaiseEvent(new RoutedEventArgs(BKGridBase.ChildMaximizedEvent, target));
                } else {
                    target.RaiseEvent(new RoutedEventArgs(BKGridBase.ChildRestoredEvent, target));
                }
            }
        }

        public static void SetIsMaximized(UIElement element, bool value) {
            element.SetValue(IsMaximizedProperty, value);
        }

        public static bool GetIsMaximized(UIElement element) {
            return (bool)element.GetValue(IsMaximizedProperty);
        }

        #endregion

        #region InitialRow

        /// <summary>
        /// Logical row a child belongs to; the callback copies each change into Grid.Row, and
        /// ResetChild, CleanUpChildren and the gap logic read it back as the home position after
        /// temporary moves. The callback runs only on a change, so setting the value it already has
        /// leaves Grid.Row untouched.
        /// </summary>
        public static readonly DependencyProperty InitialRowProperty =
           DependencyProperty.RegisterAttached("InitialRow",
               typeof(int),
               typeof(BKGridBase),
               new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsRender, OnInitialRowPropertyChanged));

        private static void OnInitialRowPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            UIElement ui = d as UIElement;
            if (ui != null) Grid.SetRow(ui, (int)e.NewValue);
        }

        public static void SetInitialRow(UIElement element, int value) {
            // Negative rows are ignored and the previous value stays.
            if (value >= 0) element.SetValue(BKGridBase.InitialRowProperty, value);
        }

        public static int GetInitialRow(UIElement element) {
            return (int)element.GetValue(InitialRowProperty);
        }

        #endregion

        #region InitialRowSpan

        /// <summary>
        /// Logical row span, default 1, copied into Grid.RowSpan on change.
        /// </summary>
        public static readonly DependencyProperty InitialRowSpanProperty =
           DependencyProperty.RegisterAttached("InitialRowSpan",
               typeof(int),
               typeof(BKGridBase),
               new FrameworkPropertyMetadata(1, FrameworkPropertyMetadataOptions.AffectsRender, OnInitialRowSpanPropertyChanged));

        private static void OnInitialRowSpanPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            UIElement ui = d as UIElement;
            if (ui != null) Grid.SetRowSpan(ui, (int)e.NewValue);
        }

        public static void SetInitialRowSpan(UIElement element, int value) {
            // Spans below 1 are ignored, so the stored span stays at least 1 when set through this
            // method.
            if (value > 0) element.SetValue(BKGridBase.InitialRowSpanProperty, value);
        }

        public static int GetInitialRowSpan(UIElement element) {
            return (int)element.GetValue(InitialRowSpanProperty);
        }

        #endregion

        #region PersistedRow

        /// <summary>
        /// Second row property with the same mirroring into Grid.Row; whichever of InitialRow and
        /// PersistedRow changes last decides Grid.Row.
        /// </summary>
        public static readonly DependencyProperty PersistedRowProperty =
           DependencyProperty.RegisterAttached("PersistedRow",
               typeof(int),
               typeof(BKGridBase),
               new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsRender, OnPersistedRowPropertyChanged));

        private static void OnPersistedRowPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            UIElement ui = d as UIElement;
            if (ui != null) Grid.SetRow(ui, (int)e.NewValue);
        }

        public static void SetPersistedRow(UIElement element, int value) {
            // Negative rows are ignored.
            if (value >= 0) element.SetValue(BKGridBase.PersistedRowProperty, value);
        }

        public static int GetPersistedRow(UIElement element) {
            return (int)element.GetValue(PersistedRowProperty);
        }

        #endregion

        #region PersistedRowSpan

        /// <summary>
        /// Mirrors into Grid.RowSpan on change, like InitialRowSpan.
        /// </summary>
        public static readonly DependencyProperty PersistedRowSpanProperty =
           DependencyProperty.RegisterAttached("PersistedRowSpan",
               typeof(int),
               typeof(BKGridBase),
               new FrameworkPropertyMetadata(1, FrameworkPropertyMetadataOptions.AffectsRender, OnPersistedRowSpanPropertyChanged));

        private static void OnPersistedRowSpanPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            UIElement ui = d as UIElement;
            if (ui != null) Grid.SetRowSpan(ui, (int)e.NewValue);
        }

        public static void SetPersistedRowSpan(UIElement element, int value) {
            if (value > 0) element.SetValue(BKGridBase.PersistedRowSpanProperty, value);
        }

        public static int GetPersistedRowSpan(UIElement element) {
            return (int)element.GetValue(PersistedRowSpanProperty);
        }

        #endregion

        #region InitialColumn

        /// <summary>
        /// Logical column, default 0, copied into Grid.Column on change; the column counterpart of
        /// InitialRow.
        /// </summary>
        public static readonly DependencyProperty InitialColumnProperty =
           DependencyProperty.RegisterAttached("InitialColumn",
               typeof(int),
               typeof(BKGridBase),
               new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsRender, OnInitialColumnPropertyChanged));

        private static void OnInitialColumnPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            UIElement ui = d as UIElement;
            if (ui != null) Grid.SetColumn(ui, (int)e.NewValue);
        }

        public static void SetInitialColumn(UIElement element, int value) {
            // Negative columns are ignored.
            if (value >= 0) element.SetValue(BKGridBase.InitialColumnProperty, value);
        }

        public static int GetInitialColumn(UIElement element) {
            return (int)element.GetValue(InitialColumnProperty);
        }

        #endregion

        #region InitialColumnSpan

        /// <summary>
        /// Logical column span, default 1, copied into Grid.ColumnSpan on change.
        /// </summary>
        public static readonly DependencyProperty InitialColumnSpanProperty =
           DependencyProperty.RegisterAttached("InitialColumnSpan",
               typeof(int),
               typeof(BKGridBase),
               new FrameworkPropertyMetadata(1, FrameworkPropertyMetadataOptions.AffectsRender, OnInitialColumnSpanPropertyChanged));

        private static void OnInitialColumnSpanPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            UIElement ui = d as UIElement;
            if (ui != null) {
                // SetValue called directly can bypass the setter's check, so the callback filters
                // negative spans itself before touching Grid.ColumnSpan.
                if ((int)e.NewValue >= 0) Grid.SetColumnSpan(ui, (int)e.NewValue);
            }
        }

        public static void SetInitialColumnSpan(UIElement element, int value) {
            if (value > 0) element.SetValue(BKGridBase.InitialColumnSpanProperty, value);
        }

        public static int GetInitialColumnSpan(UIElement element) {
            return (int)element.GetValue(InitialColumnSpanProperty);
        }

        #endregion

        #region PersistedColumn

        /// <summary>
        /// Mirrors into Grid.Column on change, like InitialColumn.
        /// </summary>
        public static readonly DependencyProperty PersistedColumnProperty =
           DependencyProperty.RegisterAttached("PersistedColumn",
               typeof(int),
               typeof(BKGridBase),
               new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsRender, OnPersistedColumnPropertyChanged));

        private static void OnPersistedColumnPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            UIElement ui = d as UIElement;
            if (ui != null) Grid.SetColumn(ui, (int)e.NewValue);
        }

        public static void SetPersistedColumn(UIElement element, int value) {
            if (value >= 0) element.SetValue(BKGridBase.PersistedColumnProperty, value);
        }

        public static int GetPersistedColumn(UIElement element) {
            return (int)element.GetValue(PersistedColumnProperty);
        }

        #endregion

        #region PersistedColumnSpan

        /// <summary>
        /// Mirrors into Grid.ColumnSpan on change, filtered like InitialColumnSpan.
        /// </summary>
        public static readonly DependencyProperty PersistedColumnSpanProperty =
           DependencyProperty.RegisterAttached("PersistedColumnSpan",
               typeof(int),
               typeof(BKGridBase),
               new FrameworkPropertyMetadata(1, FrameworkPropertyMetadataOptions.AffectsRender, OnPersistedColumnSpanPropertyChanged));

        private static void OnPersistedColumnSpanPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            UIElement ui = d as UIElement;
            if (ui != null) {
                if ((int)e.NewValue >= 0) Grid.SetColumnSpan(ui, (int)e.NewValue);
            }
        }

        public static void SetPersistedColumnSpan(UIElement element, int value) {
            if (value > 0) element.SetValue(BKGridBase.PersistedColumnSpanProperty, value);
        }

        public static int GetPersistedColumnSpan(UIElement element) {
            return (int)element.GetValue(PersistedColumnSpanProperty);
        }

        #endregion

        #region UndockHandling

        /// <summary>
        /// Inherited and defaulting to Manual; while Manual, OnVisualChildrenChanged neither fills
        /// gaps nor redistributes children. Persisted to XML only when it differs from Manual.
        /// </summary>
        public static readonly DependencyProperty UndockHandlingProperty =
                                DependencyProperty.RegisterAttached("UndockHandling",
                                typeof(BKUndockHandling),
                                typeof(BKGridBase),
                                new FrameworkPropertyMetadata(BKUndockHandling.Manual, FrameworkPropertyMetadataOptions.Inherits,
                                        OnUndockHandlingPropertyChanged));

        private static void OnUndockHandlingPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
        }

        public static BKUndockHandling GetUndockHandling(DependencyObject target) {
            return (BKUndockHandling)target.GetValue(UndockHandlingProperty);
        }

        public static void SetUndockHandling(DependencyObject target, BKUndockHandling value) {
            target.SetValue(UndockHandlingProperty, value);
        }

        public BKUndockHandling UndockHandling {
            get { return (BKUndockHandling)GetValue(UndockHandlingProperty); }
            set { SetValue(UndockHandlingProperty, value); }
        }

        #endregion

        #region HostWhenDocked

        /// <summary>
        /// Set by OnVisualChildrenChanged to the grid a non-splitter child was added to; a panel
        /// re-entering this grid clears its matching gap only when this value still points at this
        /// grid.
        /// </summary>
        public static readonly DependencyProperty HostWhenDockedProperty =
           DependencyProperty.RegisterAttached("HostWhenDocked",
               typeof(BKGridBase),
               typeof(BKGridBase),
               new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        public static void SetHostWhenDocked(UIElement element, BKGridBase value) {
            element.SetValue(HostWhenDockedProperty, value);
        }

        public static BKGridBase GetHostWhenDocked(UIElement element) {
            return (BKGridBase)element.GetValue(HostWhenDockedProperty);
        }

        #endregion

        #region Replaces

        public static readonly DependencyProperty ReplacesProperty =
           DependencyProperty.RegisterAttached("Replaces",
               typeof(UIElement),
               typeof(BKGridBase),
               new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        public static void SetReplaces(UIElement element, UIElement value) {
            element.SetValue(ReplacesProperty, value);
        }

        public static UIElement GetReplaces(UIElement element) {
            return (UIElement)element.GetValue(ReplacesProperty);
        }

        #endregion

        #region Placeholder

        public static readonly DependencyProperty PlaceholderProperty =
           DependencyProperty.RegisterAttached("Placeholder",
               typeof(UIElement),
               typeof(BKGridBase),
               new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        public static void SetPlaceholder(UIElement element, UIElement value) {
            element.SetValue(PlaceholderProperty, value);
        }

        public static UIElement GetPlaceholder(UIElement element) {
            return (UIElement)element.GetValue(PlaceholderProperty);
        }

        #endregion

        #endregion
        #region Events

        #region ChildMaximizedEvent

        /// <summary>
        /// Bubbling event raised by the attached IsMaximized callback when an element becomes
        /// maximized.
        /// </summary>
        public static readonly RoutedEvent ChildMaximizedEvent =
            EventManager.RegisterRoutedEvent("ChildMaximized", RoutingStrategy.Bubble,
                                             typeof(RoutedEventHandler), typeof(BKGridBase));

        public event RoutedEventHandler ChildMaximized {
            add { AddHandler(ChildMaximizedEvent, value); }
            remove { RemoveHandler(ChildMaximizedEvent, value); }
        }

        #endregion

        #region ChildRestoredEvent

        /// <summary>
        /// Bubbling event raised by the attached IsMaximized callback when an element stops being
        /// maximized.
        /// </summary>
        public static readonly RoutedEvent ChildRestoredEvent =
            EventManager.RegisterRoutedEvent("ChildRestored", RoutingStrategy.Bubble,
                                             typeof(RoutedEventHandler), typeof(BKGridBase));

        public event RoutedEventHandler ChildRestored {
            add { AddHandler(ChildRestoredEvent, value); }
            remove { RemoveHandler(ChildRestoredEvent, value); }
        }

        #endregion

        #region FocusedChildChangedEvent

        /// <summary>
        /// Raised by OnChildGotFocus when FocusedChild changes.
        /// </summary>
        public static readonly RoutedEvent FocusedChildChangedEvent =
           EventManager.RegisterRoutedEvent("Restored", RoutingStrategy.Bubble,
                                            typeof(RoutedEventHandler), typeof(BKGridBase));

        public event RoutedEventHandler FocusedChildChanged {
            add { AddHandler(FocusedChildChangedEvent, value); }
            remove { RemoveHandler(FocusedChildChangedEvent, value); }
        }

        #endregion

        /// <summary>
        /// Plain CLR event for code in the assembly; raised from the IsContentAccessible callback.
        /// </summary>
        internal event IsContentAccessibleChangedEventHandler IsContentAccessibleChangedEvent;
        internal delegate void IsContentAccessibleChangedEventHandler(object sender, DependencyPropertyChangedEventArgs e);
        protected virtual void RaiseIsContentAccessibleChangedEvent(DependencyPropertyChangedEventArgs e) {
            if (IsContentAccessibleChangedEvent != null)
                IsContentAccessibleChangedEvent(this, e);
        }

        #endregion

        #region Variables

        /// <summary>
        /// One BKGridGap per undocked panel, holding the panel's Initial row/column range;
        /// InitializeGapMatrix turns these into gap cells, and an entry is removed when a panel
        /// with exactly the same range is added back. Undocking the same panel twice records two
        /// entries.
        /// </summary>
        List<BKGridGap> gapsToFill = new List<BKGridGap>();
        /// <summary>
        /// One flag per content cell, indexed [row / 2, column / 2]; true while the cell is an
        /// unfilled gap. ExpandCoverAreaToCell clears flags as children grow over them.
        /// </summary>
        bool[,] GapMatrix = null;
        /// <summary>
        /// Same shape as GapMatrix; maps each gap cell to its index in CellHelpers and holds -1 for
        /// cells that are not gaps.
        /// </summary>
        int[,] PointerMatrix = null;
        /// <summary>
        /// One helper per gap cell, rebuilt by AssessGapFillers; Candidates has one flag per
        /// NonSplitters entry and Count tells how many children could grow into the cell.
        /// </summary>
        List<BKGridCellHelper> CellHelpers = new List<BKGridCellHelper>();
        /// <summary>
        /// One option per NonSplitters entry, in the same order, so an option's index is the
        /// child's index in NonSplitters and in TemporaryPlacement.
        /// </summary>
        List<BKChildGapFillOptions> FillOptions = new List<BKChildGapFillOptions>();

        #endregion

        #region Properties

        #region ConstraintsSet

        /// <summary>
        /// Becomes true at the first measure; SqueezeRows and SqueezeColumns return without work
        /// until then because CurrentConstraints holds no measured size before it.
        /// </summary>
        private bool constraintsSet = false;
        internal bool ConstraintsSet {
            get { return constraintsSet; }
            set { constraintsSet = value; }
        }

        #endregion

        #region ChildrenReset

        /// <summary>
        /// Set by OnLoaded.
        /// </summary>
        private bool doneLoading = false;
        internal bool DoneLoading {
            get { return doneLoading; }
            set { doneLoading = value; }
        }

        #endregion

        #region GapsToFill

        /// <summary>
        /// Exposes gapsToFill; the setter replaces the list wholesale.
        /// </summary>
        internal List<BKGridGap> GapsToFill {
            get { return gapsToFill; }
            set { gapsToFill = value; }
        }

        #endregion

        #region IsParsing

        /// <summary>
        /// True while SetPersistedLayout is reading XML.
        /// </summary>
        private bool _IsParsing = false;
        internal bool IsParsing {
            get { return _IsParsing; }
            set { _IsParsing = value; }
        }

        #endregion

        #region IsRearranging

        /// <summary>
        /// Guards RearrangeChildren against re-entry while a toggle pass is changing Visibility
        /// values.
        /// </summary>
        private bool _IsRearranging = false;
        internal bool IsRearranging {
            get { return _IsRearranging; }
            set { _IsRearranging = value; }
        }

        #endregion

        #region IsSqueezingHeight

        /// <summary>
        /// Set while SqueezeRows changes row heights, so ArrangeOverride and the SizeChanged
        /// handler do not start another squeeze from the layout pass that change causes.
        /// </summary>
        private bool _IsSqueezingHeight = false;
        internal bool IsSqueezingHeight {
            get { return _IsSqueezingHeight; }
            set { _IsSqueezingHeight = value; }
        }

        #endregion

        #region IsSqueezingWidth

        /// <summary>
        /// Column counterpart of IsSqueezingHeight, set during SqueezeColumns.
        /// </summary>
        private bool _IsSqueezingWidth = false;
        internal bool IsSqueezingWidth {
            get { return _IsSqueezingWidth; }
            set { _IsSqueezingWidth = value; }
        }

        #endregion

        #region MaximizedChildRow

        /// <summary>
        /// First grid row of the cell range the maximized child covers; 0 when nothing is
        /// maximized. Together with the three properties below it forms an inclusive rectangle used
        /// to decide which children and splitters to hide.
        /// </summary>
        private int _MaximizedChildRow = 0;
        public int MaximizedChildRow {
            get { return _MaximizedChildRow; }
            private set { _MaximizedChildRow = value; }
        }

        #endregion

        #region MaximizedChildEndRow

        /// <summary>
        /// Last grid row, inclusive, of the maximized range.
        /// </summary>
        private int _MaximizedChildEndRow = 0;
        public int MaximizedChildEndRow {
            get { return _MaximizedChildEndRow; }
            private set { _MaximizedChildEndRow = value; }
        }

        #endregion

        #region MaximizedChildColumn

        /// <summary>
        /// First grid column of the maximized range.
        /// </summary>
        private int _MaximizedChildColumn = 0;
        public int MaximizedChildColumn {
            get { return _MaximizedChildColumn; }
            private set { _MaximizedChildColumn = value; }
        }

        #endregion

        #region MaximizedChildEndColumn

        /// <summary>
        /// Last grid column, inclusive, of the maximized range.
        /// </summary>
        private int _MaximizedChildEndColumn = 0;
        public int MaximizedChildEndColumn {
            get { return _MaximizedChildEndColumn; }
            private set { _MaximizedChildEndColumn = value; }
        }

        #endregion

        #region NonSplitters

        /// <summary>
        /// Every added visual child that is not a GridSplitter or BKCrossPointGridSplitter, in
        /// order of addition; positions in this list are the indices used by TemporaryPlacement,
        /// FillOptions and each CellHelpers Candidates array, so its order has to stay stable
        /// during a gap fill.
        /// </summary>
        private List<UIElement> nonSplitters = new List<UIElement>();
        internal List<UIElement> NonSplitters {
            get { return nonSplitters; }
            set { nonSplitters = value; }
        }

        #endregion

        #region Splitters

        /// <summary>
        /// Splitter children in order of addition, kept by OnVisualChildrenChanged and searched by
        /// the adjacency helpers.
        /// </summary>
        private List<UIElement> splitters = new List<UIElement>();
        internal List<UIElement> Splitters {
            get { return splitters; }
            set { splitters = value; }
        }

        #endregion

        #region TemporaryPlacement

        /// <summary>
        /// One row per NonSplitters entry holding {row, column, rowSpan, columnSpan} in grid
        /// indices; a zero span means the child has no override and its Initial values apply.
        /// Recreated, all zeros, by every InitializeGapMatrix call.
        /// </summary>
        private int[,] TemporaryPlacement { get; set; }

        #endregion

        #region CurrentConstraint

        /// <summary>
        /// Last constraint passed to MeasureOverride; the squeeze methods treat it as the space
        /// available.
        /// </summary>
        internal Size currentConstraint;
        internal Size CurrentConstraints {
            get { return currentConstraint; }
            set { currentConstraint = value; }
        }

        #endregion

        #region CuedColumns

        /// <summary>
        /// When either counter is above 0 after a rearrange pass, both are reset and
        /// RearrangeChildren runs once more.
        /// </summary>
        private int _CuedColumns = 0;
        internal int CuedColumns {
            get { return _CuedColumns; }
            set { _CuedColumns = value; }
        }

        #endregion

        #region CuedRows

        private int _CuedRows = 0;
        internal int CuedRows {
            get { return _CuedRows; }
            set { _CuedRows = value; }
        }

        #endregion

        /// <summary>
        /// Counts undock gaps that have not been refilled yet.
        /// </summary>
        public int UndockedChildrenCount {
            get { return gapsToFill.Count; }
        }

        #endregion

        #region Constructors

        public BKGridBase() {
            // Weak subscriptions for SizeChanged and Loaded; the three routed handlers below pass
            // handledEventsToo = true, so focus, undock and dock notifications reach the grid even
            // after a child marked them handled.
            WeakEventManager<Grid, SizeChangedEventArgs>.AddHandler(this, "SizeChanged", BKGridBase_SizeChanged);
            WeakEventManager<Grid, RoutedEventArgs>.AddHandler(this, "Loaded", OnLoaded);
            AddHandler(FocusManager.GotFocusEvent, new RoutedEventHandler(OnChildGotFocus), true);
            AddHandler(BKPanelBase.UndockEvent, new RoutedEventHandler(OnChildUndocked), true);
            AddHandler(BKPanelBase.DockEvent, new RoutedEventHandler(OnChildDocked), true);
        }

        static BKGridBase() {
            // Points the default style lookup at this type instead of Grid.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKGridBase),
                                                     new FrameworkPropertyMetadata(typeof(BKGridBase)));
        }

        #endregion

        /// <summary>
        /// Demaximizing goes through the panel's own IsMaximized when it is a BKPanelBase and
        /// through the attached property otherwise; neither path clears MaximizedChild here.
        /// </summary>
        public void DemaximizeAll() {
            if (HasMaximizedChild) {
                BKPanelBase panel = MaximizedChild as BKPanelBase;
                if (panel != null) panel.IsMaximized = false; else SetIsMaximized(MaximizedChild, false);
            }
        }

        /// <summary>
        /// Applies placements to visible non-splitter children. index counts every NonSplitters
        /// entry, collapsed ones included, so it lines up with the rows of TemporaryPlacement that
        /// ResetChild reads.
        /// </summary>
        internal void RedistributeChildren() {
            int index = -1;
            foreach (UIElement child in NonSplitters) {
                index++;
                if (child.Visibility == Visibility.Visible) {
                    // Maximized children are stretched over the grid instead of restored:
                    // Horizontal keeps the panel's row but spans all columns, Vertical keeps its
                    // column but spans all rows, any other direction covers the whole grid.
                    if (HasMaximizedChild) {
                        BKPanelBase panel = child as BKPanelBase;
                        if (panel != null && panel.IsMaximized) {
                            if (panel.MaximizeDirection == BKPanelMaximizeDirection.Horizontal) {
                                Grid.SetColumn(panel, 0);
                                if (ColumnDefinitions.Count > 0) {
                                    Grid.SetColumnSpan(panel, ColumnDefinitions.Count);
                                }
                            } else if (panel.MaximizeDirection == BKPanelMaximizeDirection.Vertical) {
                                Grid.SetRow(panel, 0);
                                if (RowDefinitions.Count > 0) {
                                    Grid.SetRowSpan(panel, RowDefinitions.Count);
                                }
                            } else {
                                Grid.SetRow(panel, 0);
                                Grid.SetColumn(panel, 0);
                                if (RowDefinitions.Count > 0) {
                                    Grid.SetRowSpan(panel, RowDefinitions.Count);
                                }
                                if (ColumnDefinitions.Count > 0) {
                                    Grid.SetColumnSpan(panel, ColumnDefinitions.Count);
                                }
                            }
                        } else if (GetHasPanelBehavior(child) && GetIsMaximized(child)) {
                            Grid.SetRow(child, 0);
                            Grid.SetColumn(child, 0);
                            if (RowDefinitions.Count > 0) {
                                Grid.SetRowSpan(child, RowDefinitions.Count);
                            }
                            if (ColumnDefinitions.Count > 0) {
                                Grid.SetColumnSpan(child, ColumnDefinitions.Count);
                            }
                        } else {
                            // Every other visible child goes back to its temporary or initial
                            // cells.
                            ResetChild(child, index);
                        }
                    } else {
                        ResetChild(child, index);
                    }
                }
            }
            // Splitters are rebuilt last because their positions depend on which cells the
            // children now cover.
            if (AutoGenerateSplitters) CreateSplitters();
        }

        #region Events handlers

        /// <summary>
        /// Records a gap only for a BKPanelBase that is a direct child of this grid; undock events
        /// bubbling up from nested grids are ignored here.
        /// </summary>
        private void OnChildUndocked(object sender, RoutedEventArgs e) {
            if (!(e.Source is BKPanelBase) || ((BKPanelBase)e.Source).Parent != sender) return;
            BKPanelBase panel = e.Source as BKPanelBase;
            if (panel != null) {
                // The gap keeps the panel's Initial range, which is also the key used to match the
                // panel when it is added back.
                BKGridGap gap = new BKGridGap();
                gap.InitialRow = GetInitialRow(panel);
                gap.InitialRowSpan = GetInitialRowSpan(panel);
                gap.InitialColumn = GetInitialColumn(panel);
                gap.InitialColumnSpan = GetInitialColumnSpan(panel);
                gapsToFill.Add(gap);
            }
        }

        private void OnChildDocked(object sender, RoutedEventArgs e) {
        }

        #region Update Splitters & Panes

        /// <summary>
        /// True only while IsLogicalChildrenIterationInProgress adds and removes its probe Border,
        /// so the resulting child-change notifications are ignored.
        /// </summary>
        bool addingDummy = false;
        /// <summary>
        /// Keeps NonSplitters and Splitters in step with the visual children, matches returning
        /// panels against recorded gaps, reruns gap filling and redistribution when needed, and
        /// updates which panels may be undocked.
        /// </summary>
        protected override void OnVisualChildrenChanged(DependencyObject visualAdded, DependencyObject visualRemoved) {
            base.OnVisualChildrenChanged(visualAdded, visualRemoved);
            // Closing and the probe child must not trigger layout work; drag indicators are
            // transient overlays and are not tracked at all.
            if (IsClosing || addingDummy) return;
            if (visualAdded != null && (visualAdded is BKDockingAreaIndicator || visualAdded is BKSnapAreaIndicator)) return;
            if (visualRemoved != null && (visualRemoved is BKDockingAreaIndicator || visualRemoved is BKSnapAreaIndicator)) return;

            // Cleared when a splitter is added or removed: CreateSplitters and RemoveAllSplitters
            // add and remove splitters, and without this the rebuild would trigger another gap
            // fill, another RedistributeChildren and another CreateSplitters.
            bool validDisplay = true;

            UIElement added = null;
            if (visualAdded != null) {
                added = visualAdded as UIElement;
                if (added != null) {
                    BKPanelBase panel = added as BKPanelBase;
                    if (panel != null) {
                        // A panel coming back to this grid clears the first gap whose range equals
                        // its Initial range exactly; a gap recorded with a different range stays.
                        // Example: a gap at row 0 span 1, column 2 span 1 is removed only by a
                        // panel with those same four values.
                        if (GetHostWhenDocked(panel) == this) {
                            int row = GetInitialRow(panel);
                            int rowSpan = GetInitialRowSpan(panel);
                            int col = GetInitialColumn(panel);
                            int colSpan = GetInitialColumnSpan(panel);
                            for (int i = 0; i < gapsToFill.Count; i++) {
                                BKGridGap gap = gapsToFill[i];
                                if (row == gap.InitialRow && rowSpan == gap.InitialRowSpan && col == gap.InitialColumn && colSpan == gap.InitialColumnSpan) {
                                    gapsToFill.RemoveAt(i);
                                    break;
                                }
                            }
                        }
                    }
                    // Every tracked non-splitter child is stamped with this grid as its host, so a
                    // later undock and re-dock can be matched back here.
                    if (ChildIsNotSplitter(added)) {
                        SetHostWhenDocked(added, this);
                        NonSplitters.Add(added);
                    } else if (ChildIsSplitter(added)) {
                        Splitters.Add(added);
                        validDisplay = false;
                    }
                }
            }

            UIElement removed = null;
            if (visualRemoved != null) {
                removed = visualRemoved as UIElement;
                if (removed != null) {
                    if (ChildIsNotSplitter(removed) && !(removed is BKDockingAreaIndicator)) {
                        NonSplitters.Remove(removed);
                    } else if (ChildIsSplitter(removed)) {
                        Splitters.Remove(removed);
                        validDisplay = false;
                    }
                }
            }

            // Gap filling applies only when undock handling is automatic. A grid with a single
            // column or single row only marks empty definitions; otherwise, once loaded, gaps are
            // filled, children redistributed and splitters rebuilt.
            if (validDisplay && UndockHandling != BKUndockHandling.Manual) {
                if (ColumnDefinitions.Count == 1 || RowDefinitions.Count == 1) {
                    UpdateRedundancy();
                } else if (this.IsLoaded) {
                    bool canFillGaps = InitializeGapMatrix();
                    if (canFillGaps) {
                        AssessGapFillers();
                        ResolveFillPriority();
                    }
                    RedistributeChildren();
                    CreateSplitters();
                }
            }

            // Undocking is offered only while at least two non-splitter children remain, so the
            // last panel cannot leave. Example: with two children each undockable panel gets
            // CanUserUndock true; after one is removed the remaining one gets false.
            int children = 0;
            foreach (UIElement child in NonSplitters) {
                children++;
            }
            if (children > 0) {
                foreach (UIElement child in NonSplitters) {
                    BKPanelBase panel = child as BKPanelBase;
                    if (panel != null && panel.CanUndock) panel.CanUserUndock = children > 1;
                }
            }
        }

        /// <summary>
        /// Finds the direct child that now holds focus and publishes it through FocusedChild and
        /// FocusedChildChangedEvent.
        /// </summary>
        private void OnChildGotFocus(object sender, RoutedEventArgs e) {
            bool isWindowsFormsHost = false;
            if (e.RoutedEvent == System.Windows.Input.FocusManager.GotFocusEvent) {
                UIElement element = e.OriginalSource as UIElement;
                if (element != null) {
                    if (element.IsFocused) {
                        // The element's full type name is compared against two WindowsFormsHost
                        // type names, so this needs no reference to the Windows Forms integration
                        // types.
                        string controlType = element.GetType().ToString();
                        isWindowsFormsHost = controlType == "PRIROLOR.Platform.Presentation.WindowsFormsHost" ||
                                             controlType == "System.Windows.Forms.Integration.WindowsFormsHost";
                    }
                }
            }
            bool CheckFocusedChild = true;

            // For a hosted Windows Forms control the grid walks up the visual parents from the
            // event source until it reaches one of its own children, and skips the keyboard-focus
            // scan below.
            if (isWindowsFormsHost) {
                UIElement source = e.Source as UIElement;
                while (source != null) {
                    if (base.Children.Contains(source)) {
                        CheckFocusedChild = false;
                        if (FocusedChild != source) {
                            FocusedChild = source;
                            RaiseEvent(new RoutedEventArgs(FocusedChildChangedEvent, this));
                        }
                        break;
                    }
                    source = VisualTreeHelper.GetParent(source) as UIElement;
                }
            }

            // Otherwise the first direct child with keyboard focus inside it wins; if none has
            // focus, FocusedChild keeps its previous value.
            if (CheckFocusedChild) {
                // Find component with focus or in hierarchy with focus
                foreach (UIElement child in Children) {
                    if (child != null) {
                        if (child.IsKeyboardFocusWithin) {
                            if (FocusedChild != child) {
                                FocusedChild = child;
                                RaiseEvent(new RoutedEventArgs(FocusedChildChangedEvent, this));
                            }
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Marks loading as finished and re-raises VisibilityChanged on each definition, so
        /// handlers attached to the definitions run again now that the grid is loaded.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e) {
            DoneLoading = true;
            // The cast assumes every definition is a PRIROLOR definition; a plain one throws
            // NullReferenceException here.
            foreach (ColumnDefinition col in ColumnDefinitions) (col as BKColumnDefinition).RaiseEvent(new RoutedEventArgs(BKColumnDefinition.VisibilityChangedEvent, col));
            foreach (RowDefinition row in RowDefinitions) (row as BKRowDefinition).RaiseEvent(new RoutedEventArgs(BKRowDefinition.VisibilityChangedEvent, row));
        }

        /// <summary>
        /// Records the constraint so the squeeze methods know how much space the parent offered;
        /// ConstraintsSet stays true from the first measure on.
        /// </summary>
        protected override Size MeasureOverride(Size constraint) {
            CurrentConstraints = constraint;
            if (!ConstraintsSet) ConstraintsSet = true;
            return base.MeasureOverride(constraint);
        }

        /// <summary>
        /// If the grid's actual size exceeds the last measured constraint by more than 1 after
        /// rounding, pixel definitions are squeezed before arranging. Example: ActualWidth 800
        /// against a constraint width of 700 gives 100 and calls SqueezeColumns; an infinite
        /// constraint gives negative infinity and does not.
        /// </summary>
        protected override Size ArrangeOverride(Size arrangeSize) {
            double widthDiff = Math.Round(this.ActualWidth - currentConstraint.Width);
            double heightDiff = Math.Round(this.ActualHeight - currentConstraint.Height);
            if (!IsSqueezingWidth && !Double.IsNaN(widthDiff) && widthDiff > 1) SqueezeColumns();
            if (!IsSqueezingHeight && !Double.IsNaN(heightDiff) && heightDiff > 1) SqueezeRows();
            try {
                return base.ArrangeOverride(arrangeSize);
            } catch {
                return arrangeSize;
            }
        }

        /// <summary>
        /// Adapts size of columns and rows when the grid has been resized
        /// </summary>
        private void BKGridBase_SizeChanged(object sender, SizeChangedEventArgs args) {
            // Squeezes only the dimension that changed and only after load; the squeezing flags
            // stop this from running while a squeeze in progress is changing sizes.
            BKGridBase gridBase = args.OriginalSource as BKGridBase;
            if (gridBase != null && gridBase.IsLoaded) {
                if (args.WidthChanged && !IsSqueezingWidth) gridBase.SqueezeColumns();
                if (args.HeightChanged && !IsSqueezingHeight) gridBase.SqueezeRows();
            }
        }

        /// <summary>
        /// Minimum width is the sum of splitter columns' actual widths, MinWidth of shown expanded
        /// pixel or star columns, and MinWidth of shown auto columns whether expanded or not;
        /// collapsed pixel or star columns add nothing. Example: a 5 px splitter, a pixel column
        /// with MinWidth 100 and a star column with MinWidth 50 give 155.
        /// </summary>
        internal void UpdateMinWidth() {
            double minWidth = 0;
            foreach (BKColumnDefinition col in ColumnDefinitions) {
                if (col.IsSplitter) minWidth += col.ActualWidth; else if (col.Show && col.IsExpanded && (col.Width.GridUnitType == GridUnitType.Pixel || col.Width.GridUnitType == GridUnitType.Star))
                    minWidth += col.MinWidth; else if (col.Show && col.Width.GridUnitType == GridUnitType.Auto)
                    minWidth += col.MinWidth;
            }
            MinWidth = minWidth;
        }

        /// <summary>
        /// Row counterpart of UpdateMinWidth with the same three contributions.
        /// </summary>
        internal void UpdateMinHeight() {
            double minHeight = 0;
            foreach (BKRowDefinition row in RowDefinitions) {
                if (row.IsSplitter) minHeight += row.ActualHeight; else if (row.Show && row.IsExpanded && (row.Height.GridUnitType == GridUnitType.Pixel || row.Height.GridUnitType == GridUnitType.Star))
                    minHeight += row.MinHeight; else if (row.Show && row.Height.GridUnitType == GridUnitType.Auto)
                    minHeight += row.MinHeight;
            }
            MinHeight = minHeight;
        }

        /// <summary>
        /// Fits pixel-sized rows into the height left after the other rows. Auto rows take their
        /// actual height, star rows their MinHeight, collapsed rows BKSizes.SystemHeight and
        /// splitters their actual height; what remains is compared with the pixel rows'
        /// PersistedHeight total. Rows are then set to their minimums, restored to their persisted
        /// heights, or scaled down proportionally.
        /// </summary>
        internal void SqueezeRows() {
            if (RowDefinitions == null || !RowDefinitions.Any()) return;
            double nonRedundantTotalHeights = 0;
            double nonRedundantTotalMins = 0;
            int nonRedundantExpandedChildrenOfFixedHeight = 0;
            bool shouldSetBackToDesiredHeight = false;
            double availHeight;
            // Before the first measure there is no constraint to work against, so nothing is
            // changed.
            if (ConstraintsSet) availHeight = CurrentConstraints.Height; else return;
            // Set before any height changes so the layout passes they trigger do not re-enter
            // through ArrangeOverride or SizeChanged.
            IsSqueezingHeight = true;
            foreach (BKRowDefinition row in RowDefinitions) {
                if (row == null) continue;
                // Branch order matters: a shown collapsed row is charged BKSizes.SystemHeight
                // whatever its unit, and only shown expanded pixel rows reach the last branch.
                // Rows with Show false are not counted at all.
                if (row.Show && row.IsSplitter) {
                    availHeight -= row.ActualHeight;
                } else if (row.Show && row.IsExpanded && row.Height.GridUnitType == GridUnitType.Auto) {
                    availHeight -= row.ActualHeight;
                } else if (row.Show && row.IsExpanded && row.Height.GridUnitType == GridUnitType.Star) {
                    availHeight -= row.MinHeight;
                } else if (row.Show && !row.IsExpanded) {
                    availHeight -= BKSizes.SystemHeight;
                } else if (row.Show && row.IsExpanded && row.Height.GridUnitType == GridUnitType.Pixel) {
                    nonRedundantTotalHeights += row.PersistedHeight;
                    nonRedundantTotalMins += row.MinHeight;
                    nonRedundantExpandedChildrenOfFixedHeight++;
                    // A pixel row below its persisted height that was not resized by a splitter
                    // marks the layout as squeezed earlier, so it can be restored once there is
                    // room again.
                    if (!row.IsSplitterResized && row.ActualHeight < row.PersistedHeight) shouldSetBackToDesiredHeight = true;
                }
            }
            // Not even the minimums fit: every expanded pixel row is pinned to its MinHeight.
            // Example: minimums 100 and 100 with 150 available set both rows to 100.
            if (availHeight <= nonRedundantTotalMins) {
                foreach (BKRowDefinition row in RowDefinitions) {
                    if (row != null && !row.IsSplitter && row.Show && row.IsExpanded && row.Height.GridUnitType == GridUnitType.Pixel && row.ActualHeight != row.MinHeight) SetPixelHeight(row, row.MinHeight);
                }
            } else if (Math.Floor(availHeight) >= nonRedundantTotalHeights && shouldSetBackToDesiredHeight) {
                foreach (BKRowDefinition row in RowDefinitions) if (row != null && !row.IsSplitter && row.Show && row.IsExpanded && row.Height.GridUnitType == GridUnitType.Pixel) SetPixelHeight(row, row.PersistedHeight);
            } else if (Math.Ceiling(availHeight) < nonRedundantTotalHeights) {
                double remainingToSqueeze = availHeight;
                bool canContinue = true;
                while (canContinue) {
                    bool anySqueezeableRemaining = false;
                    foreach (BKRowDefinition row in RowDefinitions) {
                        if (row != null && !row.CantSqueezeFurther && !row.IsSplitter && row.Show && row.IsExpanded && row.Height.GridUnitType == GridUnitType.Pixel) {
                            // Each row's share is its fraction of the persisted total applied to
                            // what is left to distribute.
                            row.SqueezedHeight = Math.Round(row.PersistedHeight / nonRedundantTotalHeights * remainingToSqueeze);
                            // A row whose share would drop to its minimum is pinned there, and its
                            // minimum and persisted height leave the pool so the rest share what
                            // is left.
                            if (row.SqueezedHeight <= row.MinHeight) {
                                row.SqueezedHeight = row.MinHeight;
                                row.CantSqueezeFurther = true;
                                remainingToSqueeze -= row.MinHeight;
                                nonRedundantTotalHeights -= row.PersistedHeight;
                                nonRedundantExpandedChildrenOfFixedHeight--;
                            }
                        }
                    }
                    if (!anySqueezeableRemaining || nonRedundantExpandedChildrenOfFixedHeight == 0) {
                        canContinue = false;
                    }
                }
                // The computed heights are applied in one sweep, then the scratch values on each
                // row are reset so the next squeeze starts clean.
                foreach (BKRowDefinition row in RowDefinitions) {
                    if (row != null && !row.IsSplitter && row.Show && row.IsExpanded && row.Height.GridUnitType == GridUnitType.Pixel) {
                        SetPixelHeight(row, row.SqueezedHeight);
                        row.SqueezedHeight = 0;
                        row.CantSqueezeFurther = false;
                    }
                }
            }
            IsSqueezingHeight = false;
        }

        /// <summary>
        /// Column counterpart of SqueezeRows: auto columns take their actual width, star columns
        /// their MinWidth, collapsed columns BKSizes.SystemWidth and splitters their actual width,
        /// and pixel columns are pinned to minimums, restored to PersistedWidth, or scaled
        /// proportionally. Widths are rounded to whole pixels before being applied.
        /// </summary>
        internal void SqueezeColumns() {
            if (ColumnDefinitions == null || !ColumnDefinitions.Any()) return;
            double nonRedundantTotalWidths = 0;
            double nonRedundantTotalMins = 0;
            int nonRedundantExpandedChildrenOfFixedWidth = 0;
            bool shouldSetBackToDesiredWidth = false;
            double availWidth;
            // No constraint has been measured yet, so there is nothing to squeeze against.
            if (ConstraintsSet) availWidth = CurrentConstraints.Width; else return;
            // Guards ArrangeOverride and SizeChanged from starting another column squeeze while
            // widths are being set.
            IsSqueezingWidth = true;
            foreach (BKColumnDefinition col in ColumnDefinitions) {
                if (col == null) continue;
                if (col.Show && col.IsSplitter) {
                    availWidth -= col.ActualWidth;
                } else if (col.Show && col.IsExpanded && col.Width.GridUnitType == GridUnitType.Auto) {
                    availWidth -= col.ActualWidth;
                } else if (col.Show && col.IsExpanded && col.Width.GridUnitType == GridUnitType.Star) {
                    availWidth -= col.MinWidth;
                } else if (col.Show && !col.IsExpanded) {
                    availWidth -= BKSizes.SystemWidth;
                } else if (col.Show && col.IsExpanded && col.Width.GridUnitType == GridUnitType.Pixel) {
                    nonRedundantTotalWidths += col.PersistedWidth;
                    nonRedundantTotalMins += col.MinWidth;
                    nonRedundantExpandedChildrenOfFixedWidth++;
                    // A column below its persisted width that a splitter did not shrink allows a
                    // later restore once the grid is wide enough.
                    if (!col.IsSplitterResized && col.ActualWidth < col.PersistedWidth) shouldSetBackToDesiredWidth = true;
                }
            }
            // Available width is at or below the sum of minimums: every expanded pixel column goes
            // to its rounded MinWidth.
            if (availWidth <= nonRedundantTotalMins) {
                foreach (BKColumnDefinition col in ColumnDefinitions) {
                    if (col != null && !col.IsSplitter && col.Show && col.IsExpanded && col.Width.GridUnitType == GridUnitType.Pixel && col.ActualWidth != col.MinWidth) SetPixelWidth(col, Math.Round(col.MinWidth));
                }
            } else if (Math.Floor(availWidth) >= nonRedundantTotalWidths && shouldSetBackToDesiredWidth) {
                foreach (BKColumnDefinition col in ColumnDefinitions) if (col != null && !col.IsSplitter && col.Show && col.IsExpanded && col.Width.GridUnitType == GridUnitType.Pixel) SetPixelWidth(col, Math.Round(col.PersistedWidth));
            } else if (Math.Ceiling(availWidth) < nonRedundantTotalWidths) {
                double remainingToSqueeze = availWidth;
                bool canContinue = true;
                while (canContinue) {
                    bool anySqueezeableRemaining = false;
                    foreach (BKColumnDefinition col in ColumnDefinitions) {
                        if (col != null && !col.CantSqueezeFurther && !col.IsSplitter && col.Show && col.IsExpanded && col.Width.GridUnitType == GridUnitType.Pixel) {
                            // Share of the remaining width in proportion to the column's persisted
                            // width.
                            col.SqueezedWidth = Math.Round(col.PersistedWidth / nonRedundantTotalWidths * remainingToSqueeze);
                            // Pinned at its minimum and removed from the pool, so the remaining
                            // columns split what is left.
                            if (col.SqueezedWidth <= col.MinWidth) {
                                col.SqueezedWidth = col.MinWidth;
                                col.CantSqueezeFurther = true;
                                remainingToSqueeze -= col.MinWidth;
                                nonRedundantTotalWidths -= col.PersistedWidth;
                                nonRedundantExpandedChildrenOfFixedWidth--;
                            }
                        }
                    }
                    if (!anySqueezeableRemaining || nonRedundantExpandedChildrenOfFixedWidth == 0) {
                        canContinue = false;
                    }
                }
                // Applies the computed widths and clears each column's scratch values.
                foreach (BKColumnDefinition col in ColumnDefinitions) {
                    if (col != null && !col.IsSplitter && col.Show && col.IsExpanded && col.Width.GridUnitType == GridUnitType.Pixel) {
                        SetPixelWidth(col, Math.Round(col.SqueezedWidth));
                        col.SqueezedWidth = 0;
                        col.CantSqueezeFurther = false;
                    }
                }
            }
            IsSqueezingWidth = false;
        }

        protected override void OnPreviewMouseMove(MouseEventArgs e) {
            base.OnPreviewMouseMove(e);
        }

        #endregion

        #endregion

        #region PanelBehavior

        /// <summary>
        /// Brings every child's Visibility in line with the current definitions and maximized
        /// state. A maximized child whose rows or columns are all hidden is collapsed and
        /// demaximized first; then each auto-toggled non-splitter child is shown or collapsed.
        /// </summary>
        internal void ToggleChildren() {
            if (HasMaximizedChild) {
                // A maximized child with no shown row or no shown column in its initial range
                // would be invisible anyway, so it is collapsed and its maximized flag cleared.
                if (!ChildHasVisibleColumns(MaximizedChild) || !ChildHasVisibleRows(MaximizedChild)) {
                    CollapseChild(MaximizedChild);
                    if (MaximizedChildIsPanel) {
                        ((BKPanel)MaximizedChild).IsMaximized = false;
                    } else if (GetHasPanelBehavior(MaximizedChild)) {
                        SetIsMaximized(MaximizedChild, false);
                    }
                }
            }
            if (Children != null) {
                // Drag indicators and splitters are excluded; splitters are handled by
                // ToggleSplitters.
                foreach (UIElement child in Children) if (child != null && !(child is BKDockingAreaIndicator)) {
                        if (GetAutoToggle(child) && !(child is BKGridSplitter) && !(child is GridSplitter) && !(child is BKCrossPointGridSplitter)) {
                            // With a maximized child present, maximized children are shown and the
                            // rest are hidden according to the maximized panel's direction.
                            if (HasMaximizedChild) {
                                if (child is BKPanelBase && ((BKPanelBase)child).IsMaximized) {
                                    if (child.Visibility == Visibility.Collapsed) {
                                        child.Visibility = Visibility.Visible;
                                    }
                                } else if (GetHasPanelBehavior(child) && GetIsMaximized(child)) {
                                    if (child.Visibility == Visibility.Collapsed) {
                                        child.Visibility = Visibility.Visible;
                                    }
                                } else if (child.Visibility == Visibility.Visible && GetAutoToggle(child)) {
                                    // A panel maximized in both directions, or a maximized element
                                    // that is not a BKPanel, covers the whole grid, so every other
                                    // visible child is collapsed.
                                    if ((MaximizedChildIsPanel && ((BKPanel)MaximizedChild).MaximizeDirection == BKPanelMaximizeDirection.Both) || !MaximizedChildIsPanel) {
                                        CollapseChild(child);
                                    } else if (MaximizedChildIsPanel && ((BKPanel)MaximizedChild).HideAllWhileMaximizedInOneDirection) {
                                        int childColumn = GetInitialColumn(child);
                                        int childColumnSpan = GetInitialColumnSpan(child);
                                        int childRow = GetInitialRow(child);
                                        int childRowSpan = GetInitialRowSpan(child);
                                        if (((BKPanel)MaximizedChild).MaximizeDirection == BKPanelMaximizeDirection.Horizontal) {
                                            if (childColumn != GetInitialColumn(MaximizedChild) || childColumnSpan != GetInitialColumnSpan(MaximizedChild)) {
                                                child.Visibility = Visibility.Collapsed;
                                            }
                                        } else if (((BKPanel)MaximizedChild).MaximizeDirection == BKPanelMaximizeDirection.Vertical) {
                                            if (childRow != GetInitialRow(MaximizedChild) || childRowSpan != GetInitialRowSpan(MaximizedChild)) {
                                                child.Visibility = Visibility.Collapsed;
                                            }
                                        }
                                    } else {
                                        // Otherwise only children whose current cells lie entirely
                                        // inside the maximized range are collapsed, since the
                                        // maximized child covers them. Example: a horizontal
                                        // maximize at row 2 of a 5-column grid covers rows 2 to 2,
                                        // columns 0 to 4; a child at row 2, column 2 is collapsed
                                        // while one at row 0 stays.
                                        int childStartColumn = Grid.GetColumn(child);
                                        int childEndColumn = childStartColumn + Grid.GetColumnSpan(child) - 1;
                                        int childStartRow = Grid.GetRow(child);
                                        int childEndRow = childStartRow + Grid.GetRowSpan(child) - 1;
                                        if (!(childStartColumn < MaximizedChildColumn) && !(childEndColumn > MaximizedChildEndColumn) && !(childStartRow < MaximizedChildRow) && !(childEndRow > MaximizedChildEndRow)) {
                                            child.Visibility = Visibility.Collapsed;
                                        }
                                    }
                                }
                            } else {
                                // With nothing maximized, a child is visible exactly when its
                                // initial range touches at least one shown, non-fixed content
                                // column and one such row.
                                bool childHasVisibleColumn = ChildHasVisibleColumns(child);
                                bool childHasVisibleRow = ChildHasVisibleRows(child);
                                if (childHasVisibleColumn && childHasVisibleRow) {
                                    if (child.Visibility == Visibility.Collapsed) {
                                        child.Visibility = Visibility.Visible;
                                    }
                                } else if (child.Visibility == Visibility.Visible) {
                                    CollapseChild(child);
                                }
                            }
                        }
                    }
            }
        }

        #region Maximized-related attached properties

        /// <summary>
        /// True whenever MaximizedChild is set, whatever its type.
        /// </summary>
        public bool HasMaximizedChild {
            get { return MaximizedChild != null; }
        }

        /// <summary>
        /// Only BKPanel exposes MaximizeDirection; other maximized elements are treated as covering
        /// the whole grid.
        /// </summary>
        internal bool MaximizedChildIsPanel {
            get { return MaximizedChild != null && MaximizedChild is BKPanel; }
        }

        /// <summary>
        /// Converts the maximized child into an inclusive cell rectangle and marks the grid itself
        /// as maximized through the attached property, which raises ChildMaximized or ChildRestored
        /// from the grid.
        /// </summary>
        private void UpdateMaximizedChildRowAndColumn() {
            if (MaximizedChild == null) {
                MaximizedChildRow = 0;
                MaximizedChildEndRow = 0;
                MaximizedChildColumn = 0;
                MaximizedChildEndColumn = 0;
                SetIsMaximized(this, false);
            } else {
                BKPanel panel = MaximizedChild as BKPanel;
                if (panel != null) {
                    SetIsMaximized(this, true);
                    // Horizontal keeps the panel's current rows and covers all columns. Example:
                    // with 5 columns and the panel at row 2 span 1 the range is rows 2 to 2,
                    // columns 0 to 4.
                    if (panel.MaximizeDirection == BKPanelMaximizeDirection.Horizontal) {
                        MaximizedChildColumn = 0;
                        MaximizedChildRow = Grid.GetRow(panel);
                        MaximizedChildEndColumn = ColumnDefinitions.Count > 0 ? ColumnDefinitions.Count - 1 : 0;
                        MaximizedChildEndRow = MaximizedChildRow + Grid.GetRowSpan(panel) - 1;
                    } else if (panel.MaximizeDirection == BKPanelMaximizeDirection.Vertical) {
                        MaximizedChildRow = 0;
                        MaximizedChildColumn = Grid.GetColumn(panel);
                        MaximizedChildEndRow = RowDefinitions.Count > 0 ? RowDefinitions.Count - 1 : 0;
                        MaximizedChildEndColumn = MaximizedChildColumn + Grid.GetColumnSpan(panel) - 1;
                    } else {
                        MaximizedChildRow = 0;
                        MaximizedChildEndRow = RowDefinitions.Count > 0 ? RowDefinitions.Count - 1 : 0;
                        MaximizedChildColumn = 0;
                        MaximizedChildEndColumn = ColumnDefinitions.Count > 0 ? ColumnDefinitions.Count - 1 : 0;
                    }
                } else {
                    // A maximized element that is not a BKPanel is treated as covering the whole
                    // grid.
                    SetIsMaximized(this, true);
                    MaximizedChildRow = 0;
                    MaximizedChildColumn = 0;
                    MaximizedChildEndRow = RowDefinitions.Count > 0 ? RowDefinitions.Count - 1 : 0;
                    MaximizedChildEndColumn = ColumnDefinitions.Count > 0 ? ColumnDefinitions.Count - 1 : 0;
                }
            }
        }

        #endregion

        /// <summary>
        /// Places a child from its TemporaryPlacement row when gap filling gave it one (index in
        /// range and both spans positive), otherwise from its Initial values, then clamps to the
        /// current definitions. Index -1, as CollapseChild passes, forces the Initial values.
        /// </summary>
        internal void ResetChild(UIElement child, int index) {
            if (child == null) return;
            int row, rowSpan, col, colSpan;
            if (TemporaryPlacement != null && index >= 0 && index < TemporaryPlacement.GetLength(0) && TemporaryPlacement[index, 2] > 0 && TemporaryPlacement[index, 3] > 0) {
                row = TemporaryPlacement[index, 0];
                rowSpan = TemporaryPlacement[index, 2];
                col = TemporaryPlacement[index, 1];
                colSpan = TemporaryPlacement[index, 3];
            } else {
                row = GetInitialRow(child);
                rowSpan = GetInitialRowSpan(child);
                col = GetInitialColumn(child);
                colSpan = GetInitialColumnSpan(child);
            }
            // A start beyond the last row moves the child to the last row with span 1; a span
            // running past the end is cut. Example: with 3 rows, row 1 span 4 becomes row 1 span
            // 2, and row 5 becomes row 2 span 1. With no row definitions Grid.Row and Grid.RowSpan
            // are left as they are.
            if (RowDefinitions.Count > 0) {
                if (row < RowDefinitions.Count) {
                    Grid.SetRow(child, row);
                    if (row + rowSpan <= RowDefinitions.Count) {
                        Grid.SetRowSpan(child, rowSpan);
                    } else {
                        Grid.SetRowSpan(child, RowDefinitions.Count - row);
                    }
                } else {
                    Grid.SetRow(child, RowDefinitions.Count - 1);
                    Grid.SetRowSpan(child, 1);
                }
            }

            // Same clamping for columns.
            if (ColumnDefinitions.Count > 0) {
                if (col < ColumnDefinitions.Count) {
                    Grid.SetColumn(child, col);
                    if (col + colSpan <= ColumnDefinitions.Count) {
                        Grid.SetColumnSpan(child, colSpan);
                    } else {
                        Grid.SetColumnSpan(child, ColumnDefinitions.Count - col);
                    }
                } else {
                    Grid.SetColumn(child, ColumnDefinitions.Count - 1);
                    Grid.SetColumnSpan(child, 1);
                }
            }
        }

        /// <summary>
        /// Restores the child's initial placement before hiding it, so it comes back in its own
        /// cells when shown again.
        /// </summary>
        internal void CollapseChild(UIElement child) {
            if (child == null) return;
            ResetChild(child, -1);
            child.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// True if any row in the child's initial range, clamped to the grid, is shown,
        /// non-splitter and non-fixed. With no row definitions every child counts as visible; a
        /// null child gives false. Example: with 5 rows, row 6 span 2 is clamped to row 4 span 1.
        /// </summary>
        internal bool ChildHasVisibleRows(UIElement child) {
            if (RowDefinitions.Count == 0) return true;
            if (child != null) {
                int row = GetInitialRow(child);
                int rowSpan = GetInitialRowSpan(child);
                if (row > RowDefinitions.Count - 1) {
                    row = RowDefinitions.Count - 1;
                }
                if (row + rowSpan > RowDefinitions.Count) {
                    rowSpan = RowDefinitions.Count - row;
                }
                for (int i = row; i < row + rowSpan; i++) {
                    BKRowDefinition rowDef = (BKRowDefinition)RowDefinitions[i];
                    if (!rowDef.IsSplitter && !rowDef.IsFixed && rowDef.Show) {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Column counterpart of ChildHasVisibleRows with the same clamping.
        /// </summary>
        internal bool ChildHasVisibleColumns(UIElement child) {
            if (ColumnDefinitions.Count == 0) return true;
            if (child != null) {
                int col = GetInitialColumn(child);
                int colSpan = GetInitialColumnSpan(child);
                if (col > ColumnDefinitions.Count - 1) {
                    col = ColumnDefinitions.Count - 1;
                }
                if (col + colSpan > ColumnDefinitions.Count) {
                    colSpan = ColumnDefinitions.Count - col;
                }
                for (int i = col; i < col + colSpan; i++) {
                    BKColumnDefinition colDef = (BKColumnDefinition)ColumnDefinitions[i];
                    if (!colDef.IsSplitter && !colDef.IsFixed && colDef.Show) {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Scans upward from the row just above rowIndex and returns the nearest shown,
        /// non-splitter, non-fixed row, or null; an index beyond the definitions also gives null.
        /// </summary>
        internal BKRowDefinition GetFirstVisibleRowAbove(int rowIndex) {
            if (rowIndex > 0) {
                for (int i = rowIndex - 1; i >= 0; i--) {
                    if (RowDefinitions.Count <= i) return null;
                    BKRowDefinition rowDef = RowDefinitions[i] as BKRowDefinition;
                    if (rowDef != null && !rowDef.IsSplitter && !rowDef.IsFixed && rowDef.Show) {
                        return rowDef;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Scans downward from the row just below rowIndex for the nearest shown, non-splitter,
        /// non-fixed row.
        /// </summary>
        internal BKRowDefinition GetFirstVisibleRowBelow(int rowIndex) {
            if (rowIndex < RowDefinitions.Count - 1) {
                for (int i = rowIndex + 1; i < RowDefinitions.Count; i++) {
                    BKRowDefinition rowDef = RowDefinitions[i] as BKRowDefinition;
                    if (rowDef != null && !rowDef.IsSplitter && !rowDef.IsFixed && rowDef.Show) {
                        return rowDef;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// A flexible row is one a splitter can resize: shown, expanded, not fixed, not a splitter
        /// and not initially Auto.
        /// </summary>
        internal BKRowDefinition GetFirstFlexibleRowAbove(int rowIndex) {
            if (rowIndex > 0) {
                for (int i = rowIndex - 1; i >= 0; i--) {
                    if (RowDefinitions.Count <= i) return null;
                    BKRowDefinition rowDef = RowDefinitions[i] as BKRowDefinition;
                    if (rowDef != null && !rowDef.IsSplitter && !rowDef.IsFixed && rowDef.Show && rowDef.IsExpanded && rowDef.InitialUnit != GridUnitType.Auto) {
                        return rowDef;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Nearest flexible row below rowIndex, or null.
        /// </summary>
        internal BKRowDefinition GetFirstFlexibleRowBelow(int rowIndex) {
            if (rowIndex < RowDefinitions.Count - 1) {
                for (int i = rowIndex + 1; i < RowDefinitions.Count; i++) {
                    BKRowDefinition rowDef = RowDefinitions[i] as BKRowDefinition;
                    if (rowDef != null && !rowDef.IsSplitter && !rowDef.IsFixed && rowDef.Show && rowDef.IsExpanded && rowDef.InitialUnit != GridUnitType.Auto) {
                        return rowDef;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Nearest shown, non-splitter, non-fixed column to the left of colIndex, or null.
        /// </summary>
        internal BKColumnDefinition GetFirstVisibleColumnLeft(int colIndex) {
            if (colIndex > 0) {
                for (int i = colIndex - 1; i >= 0; i--) {
                    if (ColumnDefinitions.Count <= i) return null;
                    BKColumnDefinition colDef = ColumnDefinitions[i] as BKColumnDefinition;
                    if (colDef != null && !colDef.IsSplitter && !colDef.IsFixed && colDef.Show) {
                        return colDef;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Scans only when colIndex is below Count - 2; for the last two indices it returns null
        /// without looking.
        /// </summary>
        internal BKColumnDefinition GetFirstVisibleColumnRight(int colIndex) {
            if (colIndex < ColumnDefinitions.Count - 2) {
                for (int i = colIndex + 1; i < ColumnDefinitions.Count; i++) {
                    BKColumnDefinition colDef = ColumnDefinitions[i] as BKColumnDefinition;
                    if (colDef != null && !colDef.IsSplitter && !colDef.IsFixed && colDef.Show) {
                        return colDef;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Nearest flexible column to the left: shown, expanded, not fixed, not a splitter and not
        /// initially Auto.
        /// </summary>
        internal BKColumnDefinition GetFirstFlexibleColumnLeft(int colIndex) {
            if (colIndex > 0) {
                for (int i = colIndex - 1; i >= 0; i--) {
                    if (ColumnDefinitions.Count <= i) return null;
                    BKColumnDefinition colDef = ColumnDefinitions[i] as BKColumnDefinition;
                    if (colDef != null && !colDef.IsSplitter && !colDef.IsFixed && colDef.Show && colDef.IsExpanded && colDef.InitialUnit != GridUnitType.Auto) {
                        return colDef;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Nearest flexible column to the right, or null.
        /// </summary>
        internal BKColumnDefinition GetFirstFlexibleColumnRight(int colIndex) {
            if (colIndex < ColumnDefinitions.Count - 1) {
                for (int i = colIndex + 1; i < ColumnDefinitions.Count; i++) {
                    BKColumnDefinition colDef = ColumnDefinitions[i] as BKColumnDefinition;
                    if (colDef != null && !colDef.IsSplitter && !colDef.IsFixed && colDef.Show && colDef.IsExpanded && colDef.InitialUnit != GridUnitType.Auto) {
                        return colDef;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Turns persisted percentages into star sizes. First the actual sizes of every definition
        /// that is not initially star are subtracted from the grid's size; each shown expanded star
        /// definition then gets a persisted size of that share and a star value equal to it, so
        /// stars divide the space in those proportions. Example: width 1000 with 300 taken by other
        /// columns leaves 700, and a star column at 40 percent gets PersistedWidth 280 and Width
        /// 280*.
        /// </summary>
        internal void UpdatePersistedWidthAndHeightOnLoading() {
            double width = this.ActualWidth;
            double height = this.ActualHeight;
            foreach (ColumnDefinition col in ColumnDefinitions) {
                BKColumnDefinition bkCol = col as BKColumnDefinition;
                if (bkCol != null && bkCol.InitialUnit != GridUnitType.Star) width -= bkCol.ActualWidth;
            }
            foreach (RowDefinition row in RowDefinitions) {
                BKRowDefinition bkRow = row as BKRowDefinition;
                if (bkRow != null && bkRow.InitialUnit != GridUnitType.Star) height -= bkRow.ActualHeight;
            }
            foreach (ColumnDefinition col in ColumnDefinitions) {
                BKColumnDefinition bkCol = col as BKColumnDefinition;
                if (bkCol != null && !bkCol.IsSplitter && bkCol.InitialUnit == GridUnitType.Star && bkCol.Show && bkCol.IsExpanded) {
                    bkCol.PersistedWidth = Math.Round(width * bkCol.PersistedPercentage / 100);
                }
            }
            foreach (ColumnDefinition col in ColumnDefinitions) {
                BKColumnDefinition bkCol = col as BKColumnDefinition;
                if (bkCol != null && !bkCol.IsSplitter && bkCol.InitialUnit == GridUnitType.Star && bkCol.Show && bkCol.IsExpanded) {
                    SetStarWidth(bkCol, bkCol.PersistedWidth);
                }
            }
            foreach (RowDefinition row in RowDefinitions) {
                BKRowDefinition bkRow = row as BKRowDefinition;
                if (bkRow != null && !bkRow.IsSplitter && bkRow.InitialUnit == GridUnitType.Star && bkRow.Show && bkRow.IsExpanded) {
                    bkRow.PersistedHeight = Math.Round(height * bkRow.PersistedPercentage / 100);
                }
            }
            foreach (RowDefinition row in RowDefinitions) {
                BKRowDefinition bkRow = row as BKRowDefinition;
                if (bkRow != null && !bkRow.IsSplitter && bkRow.InitialUnit == GridUnitType.Star && bkRow.Show && bkRow.IsExpanded) {
                    SetStarHeight(bkRow, bkRow.PersistedHeight);
                }
            }
        }

        /// <summary>
        /// Snapshots the current layout before a drag: each shown expanded content definition
        /// stores its actual size as persisted, and star ones get a star value equal to that size
        /// so the proportions match what is on screen. Example: star columns at 300 and 500 pixels
        /// become 300* and 500*.
        /// </summary>
        internal void UpdatePersistedWidthAndHeightBeforeDragging() {
            foreach (ColumnDefinition col in ColumnDefinitions) {
                BKColumnDefinition bkCol = col as BKColumnDefinition;
                if (bkCol != null && !bkCol.IsSplitter && bkCol.Show && bkCol.IsExpanded) {
                    bkCol.PersistedWidth = bkCol.ActualWidth;
                }
            }
            foreach (ColumnDefinition col in ColumnDefinitions) {
                BKColumnDefinition bkCol = col as BKColumnDefinition;
                if (bkCol != null && !bkCol.IsSplitter && bkCol.InitialUnit == GridUnitType.Star && bkCol.Show && bkCol.IsExpanded) {
                    SetStarWidth(bkCol, bkCol.PersistedWidth);
                }
            }
            foreach (RowDefinition row in RowDefinitions) {
                BKRowDefinition bkRow = row as BKRowDefinition;
                if (bkRow != null && !bkRow.IsSplitter && bkRow.Show && bkRow.IsExpanded) {
                    bkRow.PersistedHeight = bkRow.ActualHeight;
                }
            }
            foreach (RowDefinition row in RowDefinitions) {
                BKRowDefinition bkRow = row as BKRowDefinition;
                if (bkRow != null && !bkRow.IsSplitter && bkRow.InitialUnit == GridUnitType.Star && bkRow.Show && bkRow.IsExpanded) {
                    SetStarHeight(bkRow, bkRow.PersistedHeight);
                }
            }
        }

        /// <summary>
        /// Pins collapsed and initially Auto definitions by setting both minimum and maximum to
        /// their actual size, so a drag can only redistribute space between flexible definitions.
        /// </summary>
        internal void PrepareAutoColumnAndRowsBeforeDragging() {
            foreach (BKRowDefinition row in RowDefinitions) {
                if (!row.IsSplitter) {
                    if ((row.Show && !row.IsExpanded) || (row.Show && row.InitialUnit == GridUnitType.Auto)) {
                        row.MinHeight = row.ActualHeight;
                        row.MaxHeight = row.ActualHeight;
                    }
                }
            }
            foreach (BKColumnDefinition col in ColumnDefinitions) {
                if (!col.IsSplitter) {
                    if ((col.Show && !col.IsExpanded) || (col.Show && col.InitialUnit == GridUnitType.Auto)) {
                        col.MinWidth = col.ActualWidth;
                        col.MaxWidth = col.ActualWidth;
                    }
                }
            }
        }

        /// <summary>
        /// Enabled only when there is a flexible column on each side to trade space with and
        /// splitters are not disabled.
        /// </summary>
        internal bool EnableColumnSplitter(int colIndex) {
            return GetFirstFlexibleColumnLeft(colIndex) != null && GetFirstFlexibleColumnRight(colIndex) != null && !DisableSplitters;
        }

        internal bool EnableRowSplitter(int rowIndex) {
            return GetFirstFlexibleRowAbove(rowIndex) != null && GetFirstFlexibleRowBelow(rowIndex) != null && !DisableSplitters;
        }

        /// <summary>
        /// A cross-point needs flexible neighbours in all four directions; DisableSplitters is not
        /// consulted here.
        /// </summary>
        internal bool EnableCrossSplitter(int colIndex, int rowIndex) {
            return GetFirstFlexibleColumnLeft(colIndex) != null && GetFirstFlexibleColumnRight(colIndex) != null && GetFirstFlexibleRowAbove(rowIndex) != null && GetFirstFlexibleRowBelow(rowIndex) != null;
        }

        /// <summary>
        /// Sets CanBeToggled and IsCollapsible on every column and the grid's horizontal expansion.
        /// CanBeToggled is true for shown content columns once at least two exist, so a lone shown
        /// column cannot be toggled away.
        /// </summary>
        internal void SetCanToggleColumns() {
            BKColumnDefinition first = null;
            BKColumnDefinition singleExpandable = null;
            bool allAreCollapsed = true;
            foreach (ColumnDefinition col in ColumnDefinitions) {
                BKColumnDefinition bkCol = (BKColumnDefinition)col;
                if (bkCol.Show && !bkCol.IsSplitter && !bkCol.IsFixed) {
                    if (first != null) {
                        bkCol.CanBeToggled = true;
                        first.CanBeToggled = true;
                        HasMoreThanOneVisibleColumn = true;
                    } else {
                        first = bkCol;
                        first.CanBeToggled = false;
                        HasMoreThanOneVisibleColumn = false;
                    }
                }
                // In collapse-when-empty mode every definition is collapsible, splitters and fixed
                // ones included, and the grid only tracks whether any shown content column is
                // still expanded.
                if (CollapseWhenAllChildrenAreCollapsed) {
                    bkCol.IsCollapsible = true;
                    if (bkCol.Show && bkCol.IsExpanded && !bkCol.IsSplitter && !bkCol.IsFixed) {
                        allAreCollapsed = false;
                    }
                } else {
                    // Otherwise the first expanded shown content column is non-collapsible until a
                    // second is found, then both become collapsible. Example: with A expanded, B
                    // collapsed and C expanded, A is first set false and then true when C is
                    // reached, so at least one expanded column always remains.
                    if (bkCol.Show && bkCol.IsExpanded && !bkCol.IsSplitter && !bkCol.IsFixed) {
                        if (singleExpandable != null) {
                            bkCol.IsCollapsible = true;
                            singleExpandable.IsCollapsible = true;
                        } else {
                            singleExpandable = bkCol;
                            singleExpandable.IsCollapsible = false;
                        }
                    }
                }
            }
            // The grid collapses horizontally only in collapse-when-empty mode with every shown
            // content column collapsed.
            IsHorizontallyExpanded = !CollapseWhenAllChildrenAreCollapsed || !allAreCollapsed;
        }

        /// <summary>
        /// Row counterpart of SetCanToggleColumns, updating HasMoreThanOneVisibleRow and
        /// IsVerticallyExpanded.
        /// </summary>
        internal void SetCanToggleRows() {
            BKRowDefinition first = null;
            BKRowDefinition singleExpandable = null;
            bool allAreCollapsed = true;
            foreach (RowDefinition row in RowDefinitions) {
                BKRowDefinition bkRow = (BKRowDefinition)row;
                if (bkRow.Show && !bkRow.IsSplitter && !bkRow.IsFixed) {
                    if (first != null) {
                        bkRow.CanBeToggled = true;
                        first.CanBeToggled = true;
                        HasMoreThanOneVisibleRow = true;
                    } else {
                        first = bkRow;
                        first.CanBeToggled = false;
                        HasMoreThanOneVisibleRow = false;
                    }
                }
                if (CollapseWhenAllChildrenAreCollapsed) {
                    bkRow.IsCollapsible = true;
                    if (bkRow.Show && bkRow.IsExpanded && !bkRow.IsSplitter && !bkRow.IsFixed) {
                        allAreCollapsed = false;
                    }
                } else {
                    if (bkRow.Show && bkRow.IsExpanded && !bkRow.IsSplitter && !bkRow.IsFixed) {
                        if (singleExpandable != null) {
                            bkRow.IsCollapsible = true;
                            singleExpandable.IsCollapsible = true;
                        } else {
                            singleExpandable = bkRow;
                            singleExpandable.IsCollapsible = false;
                        }
                    }
                }
            }
            IsVerticallyExpanded = !CollapseWhenAllChildrenAreCollapsed || !allAreCollapsed;
        }

        /// <summary>
        /// Shows or hides a vertical splitter and sets its column to BKSizes.SplitterVisibleGap or
        /// 0. Splitters on the outer columns, or whose child has no shown rows, are hidden.
        /// </summary>
        internal void ToggleColumnSplitter(UIElement splitter, int colIndex, bool hasVisibleRows) {
            if (colIndex == 0 || colIndex == ColumnDefinitions.Count - 1 || !hasVisibleRows) {
                splitter.Visibility = Visibility.Collapsed;
                SetPixelWidth((BKColumnDefinition)ColumnDefinitions[colIndex], 0);
            } else {
                BKColumnDefinition leftCol = (BKColumnDefinition)ColumnDefinitions[colIndex - 1];
                BKColumnDefinition rightCol = (BKColumnDefinition)ColumnDefinitions[colIndex + 1];
                // Both neighbours shown gives a visible splitter whose enabled state depends on
                // flexible columns on each side.
                if (leftCol.Show && rightCol.Show) {
                    splitter.Visibility = Visibility.Visible;
                    SetPixelWidth((BKColumnDefinition)ColumnDefinitions[colIndex], BKSizes.SplitterVisibleGap);
                    splitter.IsEnabled = EnableColumnSplitter(colIndex);
                } else if (leftCol.Hide && rightCol.Hide) {
                    splitter.Visibility = Visibility.Collapsed;
                    SetPixelWidth((BKColumnDefinition)ColumnDefinitions[colIndex], 0);
                } else if (leftCol.Show) {
                    if (IsColumnWithHigherRankVisible(colIndex + 1, ColumnDefinitions.Count - 1, leftCol.Rank)) {
                        splitter.Visibility = Visibility.Visible;
                        SetPixelWidth((BKColumnDefinition)ColumnDefinitions[colIndex], BKSizes.SplitterVisibleGap);
                        splitter.IsEnabled = EnableColumnSplitter(colIndex);
                    } else {
                        splitter.Visibility = Visibility.Collapsed;
                        SetPixelWidth((BKColumnDefinition)ColumnDefinitions[colIndex], 0);
                    }
                } else if (rightCol.Show) {
                    if (IsColumnWithHigherRankVisible(0, colIndex - 1, rightCol.Rank)) {
                        splitter.Visibility = Visibility.Visible;
                        SetPixelWidth((BKColumnDefinition)ColumnDefinitions[colIndex], BKSizes.SplitterVisibleGap);
                        splitter.IsEnabled = EnableColumnSplitter(colIndex);
                    } else {
                        splitter.Visibility = Visibility.Collapsed;
                        SetPixelWidth((BKColumnDefinition)ColumnDefinitions[colIndex], 0);
                    }
                }
            }
        }

        /// <summary>
        /// Row counterpart of ToggleColumnSplitter; for an edge row, a splitter whose child has no
        /// shown columns, or two hidden neighbours, only Visibility changes and the row's height is
        /// left as it is.
        /// </summary>
        internal void ToggleRowSplitter(UIElement splitter, int rowIndex, bool hasVisibleColumns) {
            if (rowIndex == 0 || rowIndex == RowDefinitions.Count - 1 || !hasVisibleColumns) {
                splitter.Visibility = Visibility.Collapsed;
            } else {
                BKRowDefinition aboveRow = (BKRowDefinition)RowDefinitions[rowIndex - 1];
                BKRowDefinition belowRow = (BKRowDefinition)RowDefinitions[rowIndex + 1];
                if (aboveRow.Show && belowRow.Show) {
                    splitter.Visibility = Visibility.Visible;
                    SetPixelHeight((BKRowDefinition)RowDefinitions[rowIndex], BKSizes.SplitterVisibleGap);
                    splitter.IsEnabled = EnableRowSplitter(rowIndex);
                } else if (aboveRow.Hide && belowRow.Hide) {
                    splitter.Visibility = Visibility.Collapsed;
                } else if (aboveRow.Show) {
                    if (IsRowWithHigherRankVisible(rowIndex + 1, RowDefinitions.Count - 1, aboveRow.Rank)) {
                        splitter.Visibility = Visibility.Visible;
                        SetPixelHeight((BKRowDefinition)RowDefinitions[rowIndex], BKSizes.SplitterVisibleGap);
                        splitter.IsEnabled = EnableRowSplitter(rowIndex);
                    } else {
                        splitter.Visibility = Visibility.Collapsed;
                        SetPixelHeight((BKRowDefinition)RowDefinitions[rowIndex], 0);
                    }
                } else if (belowRow.Show) {
                    if (IsRowWithHigherRankVisible(0, rowIndex - 1, belowRow.Rank)) {
                        splitter.Visibility = Visibility.Visible;
                        SetPixelHeight((BKRowDefinition)RowDefinitions[rowIndex], BKSizes.SplitterVisibleGap);
                        splitter.IsEnabled = EnableRowSplitter(rowIndex);
                    } else {
                        splitter.Visibility = Visibility.Collapsed;
                        SetPixelHeight((BKRowDefinition)RowDefinitions[rowIndex], 0);
                    }
                }
            }
        }

        /// <summary>
        /// Outer positions are hidden; inner ones are visible only when all four neighbouring
        /// directions have a flexible definition.
        /// </summary>
        internal void ToggleCrossPointSplitter(UIElement splitter, int colIndex, int rowIndex) {
            if (colIndex == 0 || colIndex == ColumnDefinitions.Count - 1 || rowIndex == 0 || rowIndex == RowDefinitions.Count - 1) splitter.Visibility = Visibility.Collapsed; else splitter.Visibility = EnableCrossSplitter(colIndex, rowIndex) ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Recomputes Visibility for every splitter child. With a maximized child, splitters are
        /// hidden either entirely (maximized in both directions or not a BKPanel) or when they lie
        /// inside the maximized range; otherwise each splitter is toggled by its kind and
        /// orientation.
        /// </summary>
        internal void ToggleSplitters() {
            if (Children != null) {
                foreach (UIElement child in Children) if ((child != null && child is BKGridSplitter) || (child is GridSplitter) || child is BKCrossPointGridSplitter) {
                        if (HasMaximizedChild) {
                            if (child.Visibility == Visibility.Visible) {
                                if ((MaximizedChildIsPanel && ((BKPanel)MaximizedChild).MaximizeDirection == BKPanelMaximizeDirection.Both) || !MaximizedChildIsPanel) {
                                    child.Visibility = Visibility.Collapsed;
                                } else {
                                    int colPos = Grid.GetColumn(child);
                                    int colSpan = Grid.GetColumnSpan(child);
                                    int rowPos = Grid.GetRow(child);
                                    int rowSpan = Grid.GetRowSpan(child);
                                    if (!(colPos < MaximizedChildColumn) && !((colPos + colSpan - 1) > MaximizedChildEndColumn) && !(rowPos < MaximizedChildRow) && !((rowPos + rowSpan - 1) > MaximizedChildEndRow)) {
                                        child.Visibility = Visibility.Collapsed;
                                    }
                                }
                            }
                        } else if (child is BKCrossPointGridSplitter) {
                            int colPos = Grid.GetColumn(child);
                            int rowPos = Grid.GetRow(child);
                            ToggleCrossPointSplitter(child, colPos, rowPos);
                        } else if (child is BKGridSplitter) {
                            if (((BKGridSplitter)child).Orientation == Orientation.Vertical) {
                                int colPos = Grid.GetColumn(child);
                                // The bound check skips splitters left in a column that no longer
                                // exists.
                                if (colPos < ColumnDefinitions.Count) ToggleColumnSplitter(child, colPos, ChildHasVisibleRows(child));
                            } else if (((BKGridSplitter)child).Orientation == Orientation.Horizontal) {
                                int rowPos = Grid.GetRow(child);
                                if (rowPos < RowDefinitions.Count) ToggleRowSplitter(child, rowPos, ChildHasVisibleColumns(child));
                            }
                        }
                    }
            }
        }

        /// <summary>
        /// Normalizes InitialUnit and Rank for both axes: splitters get Pixel and rank -1, exactly
        /// one content definition per axis stays Star, the star one takes the highest rank, and the
        /// rest are renumbered 1, 2, 3 without gaps or duplicates.
        /// </summary>
        internal void CleanUpRanking() {
            int numCols = ColumnDefinitions.Count;
            int numRows = RowDefinitions.Count;
            bool foundColumnStar = false;
            bool foundRowStar = false;
            foreach (BKColumnDefinition col in ColumnDefinitions) {
                if (col.IsSplitter) {
                    numCols--;
                    col.InitialUnit = GridUnitType.Pixel;
                    col.Rank = -1;
                } else if (col.InitialUnit == GridUnitType.Star) {
                    // A second star column becomes Pixel, so only the first keeps Star.
                    if (foundColumnStar) col.InitialUnit = GridUnitType.Pixel; else foundColumnStar = true;
                }
            }
            foreach (BKRowDefinition row in RowDefinitions) {
                if (row.IsSplitter) {
                    numRows--;
                    row.InitialUnit = GridUnitType.Pixel;
                    row.Rank = -1;
                } else if (row.InitialUnit == GridUnitType.Star) {
                    if (foundRowStar) row.InitialUnit = GridUnitType.Pixel; else foundRowStar = true;
                }
            }
            // With no star column, the first pixel content column is made star; failing that,
            // definition 0 is.
            if (!foundColumnStar) {
                foreach (BKColumnDefinition col in ColumnDefinitions) if (!col.IsSplitter && col.InitialUnit == GridUnitType.Pixel) {
                        col.InitialUnit = GridUnitType.Star;
                        foundColumnStar = true;
                        break;
                    }
                if (!foundColumnStar) ((BKColumnDefinition)ColumnDefinitions[0]).InitialUnit = GridUnitType.Star;
            }
            if (!foundRowStar) {
                foreach (BKRowDefinition row in RowDefinitions) if (!row.IsSplitter && row.InitialUnit == GridUnitType.Pixel) {
                        row.InitialUnit = GridUnitType.Star;
                        foundRowStar = true;
                        break;
                    }
                if (!foundRowStar) ((BKRowDefinition)RowDefinitions[0]).InitialUnit = GridUnitType.Star;
            }
            int currentMaxRank = 0;
            foreach (BKColumnDefinition col in ColumnDefinitions) {
                // The star column gets rank numCols, the number of content columns, so it always
                // outranks the others; currentMaxRank collects the highest non-star rank for the
                // compaction below.
                if (!col.IsSplitter && col.InitialUnit != GridUnitType.Star && col.Rank > currentMaxRank) currentMaxRank = col.Rank; else if (!col.IsSplitter && col.InitialUnit == GridUnitType.Star) col.Rank = numCols;
            }
            // Compaction: for each rank n below numCols, extra holders of n are pushed to n + 1,
            // and if nobody holds n the lowest rank above n moves down to it. Example: ranks 5, 5
            // and a star among three content columns: star gets 3, n = 1 moves the first 5 to 1,
            // and n = 2 moves the other 5 to 2. Ranks 1, 1, star give 1, 2, 3.
            int n = 1;
            while (n < numCols) {
                bool found = false;

                int minRankFollowingN = currentMaxRank;
                foreach (BKColumnDefinition col in ColumnDefinitions) {
                    if (!col.IsSplitter && col.InitialUnit != GridUnitType.Star) {
                        if (col.Rank == n) {
                            if (found) col.Rank++; else found = true;
                        }
                        if (!found && col.Rank > n && col.Rank < minRankFollowingN) {
                            minRankFollowingN = col.Rank;
                        }
                    }
                }
                if (!found) {
                    foreach (BKColumnDefinition col in ColumnDefinitions) {
                        if (!col.IsSplitter && col.InitialUnit != GridUnitType.Star) {
                            if (col.Rank == minRankFollowingN) {
                                col.Rank = n;
                                break;
                            }
                        }
                    }
                }
                n++;
            }
            // Same normalization for rows.
            currentMaxRank = 0;
            foreach (BKRowDefinition row in RowDefinitions) {
                if (!row.IsSplitter && row.InitialUnit != GridUnitType.Star && row.Rank > currentMaxRank) currentMaxRank = row.Rank; else if (!row.IsSplitter && row.InitialUnit == GridUnitType.Star) row.Rank = numRows;
            }
            n = 1;
            while (n < numRows) {
                bool found = false;

                int minRankFollowingN = currentMaxRank;
                foreach (BKRowDefinition row in RowDefinitions) {
                    if (!row.IsSplitter && row.InitialUnit != GridUnitType.Star) {
                        if (row.Rank == n) {
                            if (found) row.Rank++; else found = true;
                        }
                        if (!found && row.Rank > n && row.Rank < minRankFollowingN) {
                            minRankFollowingN = row.Rank;
                        }
                    }
                }
                if (!found) {
                    foreach (BKRowDefinition row in RowDefinitions) {
                        if (!row.IsSplitter && row.InitialUnit != GridUnitType.Star) {
                            if (row.Rank == minRankFollowingN) {
                                row.Rank = n;
                                break;
                            }
                        }
                    }
                }
                n++;
            }
        }

        /// <summary>
        /// Looks for a shown, non-splitter, non-fixed column with a higher rank in an inclusive
        /// range clamped to the grid.
        /// </summary>
        internal bool IsColumnWithHigherRankVisible(int colStart, int colStop, int rank) {
            if (colStart < 0) colStart = 0;
            if (colStop > ColumnDefinitions.Count - 1) colStop = ColumnDefinitions.Count - 1;
            for (int i = colStart; i <= colStop; i++) {
                BKColumnDefinition def = ColumnDefinitions[i] as BKColumnDefinition;
                if (def != null && !def.IsSplitter && !def.IsFixed && def.Show && def.Rank > rank) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Row version with the same inclusive, clamped range.
        /// </summary>
        internal bool IsRowWithHigherRankVisible(int rowStart, int rowStop, int rank) {
            if (rowStart < 0) rowStart = 0;
            if (rowStop > RowDefinitions.Count - 1) rowStop = RowDefinitions.Count - 1;
            for (int i = rowStart; i <= rowStop; i++) {
                BKRowDefinition def = RowDefinitions[i] as BKRowDefinition;
                if (def != null && !def.IsSplitter && !def.IsFixed && def.Show && def.Rank > rank) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Probes by adding a throwaway Border: WPF throws InvalidOperationException when logical
        /// children change while the logical tree is being walked, and any such exception with a
        /// message is read as a walk in progress. addingDummy keeps the probe from triggering
        /// OnVisualChildrenChanged work; on success the probe is removed at once.
        /// </summary>
        internal bool IsLogicalChildrenIterationInProgress {
            get {
                bool isProgress = false;
                UIElement newChild = new Border();
                addingDummy = true;
                try {
                    Children.Add(newChild);
                } catch (InvalidOperationException e) {
                    isProgress = e.Message.Length > 0;
                } finally {
                    if (!isProgress) Children.Remove(newChild);
                }
                addingDummy = false;
                return isProgress;
            }
        }

        /// <summary>
        /// Runs a visibility pass over children and splitters, then redistributes. It is skipped
        /// while closing, paused or while the logical tree is being walked, because changing
        /// children then would throw.
        /// </summary>
        internal void RearrangeChildren() {
            if (IsClosing || PauseVisualTreeChanges || IsLogicalChildrenIterationInProgress) return;
            if (!IsRearranging) {
                IsRearranging = true;

                ToggleChildren();
                ToggleSplitters();

                IsRearranging = false;
                // Pending column or row cues cause one more full pass; IsRearranging is already
                // cleared, so the recursive call is not blocked.
                if (CuedColumns > 0 || CuedRows > 0) {
                    CuedColumns = 0;
                    CuedRows = 0;
                    RearrangeChildren();
                }

                RedistributeChildren();
            }
        }

        /// <summary>
        /// Returns the shown content column with the highest rank among expanded ones; if none is
        /// expanded and acceptCollapsed is true, the highest-ranked one among the rest. Example: A
        /// expanded rank 2, B collapsed rank 5, C expanded rank 3 returns C.
        /// </summary>
        internal BKColumnDefinition VisibleExpandedColumnWithHighestRank(bool acceptCollapsed) {
            BKColumnDefinition expandedColWithHighestRank = null;
            BKColumnDefinition onlyCollapsedColWithHighestRank = null;

            foreach (ColumnDefinition col in ColumnDefinitions) {
                BKColumnDefinition bkCol = col as BKColumnDefinition;
                if (bkCol != null && !bkCol.IsSplitter && !bkCol.IsFixed && bkCol.Show) {
                    if (expandedColWithHighestRank == null && bkCol.IsExpanded) expandedColWithHighestRank = bkCol;
                    else if (expandedColWithHighestRank != null && expandedColWithHighestRank.Rank < bkCol.Rank && bkCol.IsExpanded) expandedColWithHighestRank = bkCol;
                    else if (onlyCollapsedColWithHighestRank == null) onlyCollapsedColWithHighestRank = bkCol;
                    else if (onlyCollapsedColWithHighestRank.Rank < bkCol.Rank) onlyCollapsedColWithHighestRank = bkCol;
                }
            }
            BKColumnDefinition retval = expandedColWithHighestRank;
            if (retval == null && acceptCollapsed) retval = onlyCollapsedColWithHighestRank;
            return retval;
        }

        /// <summary>
        /// Row version of the highest-ranked lookup.
        /// </summary>
        internal BKRowDefinition VisibleExpandedRowWithHighestRank(bool acceptCollapsed) {
            BKRowDefinition expandedRowWithHighestRank = null;
            BKRowDefinition onlyCollapsedRowWithHighestRank = null;

            foreach (RowDefinition row in RowDefinitions) {
                BKRowDefinition bkRow = row as BKRowDefinition;
                if (bkRow != null && !bkRow.IsSplitter && !bkRow.IsFixed && bkRow.Show) {
                    if (expandedRowWithHighestRank == null && bkRow.IsExpanded) expandedRowWithHighestRank = bkRow;
                    else if (expandedRowWithHighestRank != null && expandedRowWithHighestRank.Rank < bkRow.Rank && bkRow.IsExpanded) expandedRowWithHighestRank = bkRow;
                    else if (onlyCollapsedRowWithHighestRank == null) onlyCollapsedRowWithHighestRank = bkRow;
                    else if (onlyCollapsedRowWithHighestRank.Rank < bkRow.Rank) onlyCollapsedRowWithHighestRank = bkRow;
                }
            }
            BKRowDefinition retval = expandedRowWithHighestRank;
            if (retval == null && acceptCollapsed) retval = onlyCollapsedRowWithHighestRank;
            return retval;
        }

        /// <summary>
        /// First shown content column whose current width is star-sized, or null.
        /// </summary>
        internal BKColumnDefinition CurrentColumnWithStarSize() {
            foreach (ColumnDefinition col in ColumnDefinitions) {
                BKColumnDefinition bkCol = col as BKColumnDefinition;
                if (bkCol != null && !bkCol.IsSplitter && bkCol.Show && bkCol.Width.GridUnitType == GridUnitType.Star) {
                    return bkCol;
                }
            }
            return null;
        }

        /// <summary>
        /// First shown content row whose current height is star-sized, or null.
        /// </summary>
        internal BKRowDefinition CurrentRowWithStarSize() {
            foreach (RowDefinition row in RowDefinitions) {
                BKRowDefinition bkRow = row as BKRowDefinition;
                if (bkRow != null && !bkRow.IsSplitter && bkRow.Show && bkRow.Height.GridUnitType == GridUnitType.Star) {
                    return bkRow;
                }
            }
            return null;
        }

        /// <summary>
        /// Counts shown non-splitter columns; fixed columns are included.
        /// </summary>
        internal int NumberOfVisibleColumns() {
            int retval = 0;
            foreach (ColumnDefinition col in ColumnDefinitions) {
                BKColumnDefinition bkCol = col as BKColumnDefinition;
                if (bkCol != null && bkCol.Show && !bkCol.IsSplitter) {
                    retval++;
                }
            }
            return retval;
        }

        /// <summary>
        /// Counts shown non-splitter rows, fixed ones included.
        /// </summary>
        internal int NumberOfVisibleRows() {
            int retval = 0;
            foreach (RowDefinition row in RowDefinitions) {
                BKRowDefinition bkRow = row as BKRowDefinition;
                if (bkRow != null && bkRow.Show && !bkRow.IsSplitter) {
                    retval++;
                }
            }
            return retval;
        }

        internal void CleanUpChildren() {
            //Calibrate each child to fit within new numbers of columns and rows
            int numColumns = ColumnDefinitions.Count > 0 ? ColumnDefinitions.Count : 1;
            int numRows = RowDefinitions.Count > 0 ? RowDefinitions.Count : 1;
            foreach (UIElement child in Children) if (child != null) {
                    int col = GetInitialColumn(child);
                    int colSpan = GetInitialColumnSpan(child);
                    int row = GetInitialRow(child);
                    int rowSpan = GetInitialRowSpan(child);
                    if (col >= numColumns) {
                        SetInitialColumn(child, numColumns - 1);
                        SetInitialColumnSpan(child, 1);
                    } else if (col + colSpan > numColumns) {
                        SetInitialColumnSpan(child, numColumns - col);
                    }
                    if (row >= numRows) {
                        SetInitialRow(child, numRows - 1);
                        SetInitialRowSpan(child, 1);
                    } else if (row + rowSpan > numRows) {
                        SetInitialRowSpan(child, numRows - row);
                    }
                }
        }

        /// <summary>
        /// Rebuilds the column list into the alternating content/splitter pattern and shifts
        /// children's Initial columns to match. No columns gets a single star column; a lone
        /// splitter column becomes a star content column.
        /// </summary>
        internal void CleanUpSplitterColumns() {
            if (ColumnDefinitions.Count == 0) {
                ColumnDefinitions.Add(new BKColumnDefinition() { Rank = 1, IsSplitter = false, InitialUnit = GridUnitType.Star });
                foreach (UIElement child in Children) if (child != null) {
                        SetInitialColumn(child, 0);
                        SetInitialColumnSpan(child, 1);
                    }
            } else if (ColumnDefinitions.Count == 1 && ((BKColumnDefinition)ColumnDefinitions[0]).IsSplitter) {
                TurnColumnToStarSized(0);
                foreach (UIElement child in Children) if (child != null) {
                        SetInitialColumn(child, 0);
                        SetInitialColumnSpan(child, 1);
                    }
            } else {
                // Walks the list: a leading splitter is removed and the same index checked again;
                // a trailing splitter after a content column is removed; two adjacent content
                // columns get a splitter inserted between them. Example: content columns C, C, C
                // become C, S, C, S, C, and children at columns 1 and 2 move to 2 and 4.
                int i = 0;
                while (i < ColumnDefinitions.Count) {
                    if (i == 0 && ColumnDefinitions.Count == 1) {
                        TurnColumnToStarSized(0);
                        i++;
                    } else if (i == 0 && ((BKColumnDefinition)ColumnDefinitions[i]).IsSplitter) {
                        ColumnDefinitions.Remove(ColumnDefinitions[i]);
                        if (ColumnDefinitions.Count > 1) {
                            ShiftChildrenLeftByOne(i);
                        }
                    } else if (i == ColumnDefinitions.Count - 1 && ((BKColumnDefinition)ColumnDefinitions[i]).IsSplitter && !((BKColumnDefinition)ColumnDefinitions[i - 1]).IsSplitter) {
                        ColumnDefinitions.Remove(ColumnDefinitions[i]);
                        ShiftChildrenLeftByOne(i);
                        i++;
                    } else if (i > 0 && !((BKColumnDefinition)ColumnDefinitions[i]).IsSplitter && !((BKColumnDefinition)ColumnDefinitions[i - 1]).IsSplitter) {
                        ColumnDefinitions.Insert(i, new BKColumnDefinition() { IsSplitter = true });
                        ShiftChildrenRightByOne(i);
                        i += 2;
                    } else {
                        i++;
                    }
                }
            }
        }

        internal void CleanUpSplitterRows() {
            if (RowDefinitions.Count == 0) {
                RowDefinitions.Add(new BKRowDefinition() { Rank = 1, IsSplitter = false, InitialUnit = GridUnitType.Star });
                foreach (UIElement child in Children) if (child != null) {
                        SetInitialRow(child, 0);
                        SetInitialRowSpan(child, 1);
                    }
            } else if (RowDefinitions.Count == 1 && ((BKRowDefinition)RowDefinitions[0]).IsSplitter) {
                TurnRowToStarSized(0);
                foreach (UIElement child in Children) if (child != null) {
                        SetInitialRow(child, 0);
                        SetInitialRowSpan(child, 1);
                    }
            } else {
                int i = 0;
                while (i < RowDefinitions.Count) {
                    if (i == 0 && RowDefinitions.Count == 1) {
                        TurnRowToStarSized(0);
                        i++;
                    } else if (i == 0 && ((BKRowDefinition)RowDefinitions[i]).IsSplitter) {
                        RowDefinitions.Remove(RowDefinitions[i]);
                        if (RowDefinitions.Count > 1) {
                            ShiftChildrenUpByOne(i);
                        }
                    } else if (i == RowDefinitions.Count - 1 && ((BKRowDefinition)RowDefinitions[i]).IsSplitter && !((BKRowDefinition)RowDefinitions[i - 1]).IsSplitter) {
                        RowDefinitions.Remove(RowDefinitions[i]);
                        ShiftChildrenUpByOne(i);
                        i++;
                    } else if (i > 0 && !((BKRowDefinition)RowDefinitions[i]).IsSplitter && !((BKRowDefinition)RowDefinitions[i - 1]).IsSplitter) {
                        RowDefinitions.Insert(i, new BKRowDefinition() { IsSplitter = true });
                        ShiftChildrenDownByOne(i);
                        i += 2;
                    } else {
                        i++;
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds every generated splitter from scratch: horizontal ones in splitter rows,
        /// vertical ones in splitter columns, each placed only in cells no child covers, then
        /// cross-point splitters where they meet, then visibilities through ToggleSplitters.
        /// </summary>
        public void CreateSplitters() {
            if (!IsLoaded) return;
            RemoveAllSplitters();

            int rIndex = -1;
            bool toBeRemoved;

            //First, draw all splitters that are meant to be side by side along a row
            foreach (RowDefinition row in RowDefinitions) {
                rIndex++;
                BKRowDefinition bkRow = row as BKRowDefinition;
                if (bkRow != null && bkRow.IsSplitter) {
                    int cIndex = -1;
                    foreach (ColumnDefinition col in ColumnDefinitions) {
                        cIndex++;
                        toBeRemoved = true;
                        BKColumnDefinition bkCol = col as BKColumnDefinition;
                        if (bkCol != null && !bkCol.IsSplitter) {
                            // Splitters already added in this pass and indicators are excluded, so
                            // only real children count as covering a cell; a child spanning across
                            // the splitter row leaves that cell without a splitter.
                            foreach (UIElement child in Children) if (child != null && !(child is GridSplitter) && !(child is BKSnapAreaIndicator) && !(child is BKDockingAreaIndicator)) {
                                    int childRow = Grid.GetRow(child);
                                    int childRowSpan = Grid.GetRowSpan(child);
                                    int childCol = Grid.GetColumn(child);
                                    int childColSpan = Grid.GetColumnSpan(child);
                                    int childRow2 = childRow + childRowSpan - 1;
                                    int childCol2 = childCol + childColSpan - 1;
                                    if (childRow <= rIndex && childRow2 >= rIndex && childCol <= cIndex && childCol2 >= cIndex) {
                                        toBeRemoved = false;
                                        break;
                                    }
                                }
                            if (toBeRemoved) {
                                BKGridSplitter splitter = new BKGridSplitter() { Orientation = Orientation.Horizontal, ShowsPreview = SplittersShowPreview, IsPanelSplitter = !FadeOutSplitters };
                                if (SplitterContextMenu != null) {
                                    splitter.ContextMenu = this.SplitterContextMenu;
                                }
                                Grid.SetRow(splitter, rIndex);
                                Grid.SetColumn(splitter, cIndex);
                                Children.Add(splitter);
                            }
                        }
                    }
                    // Without column definitions one horizontal splitter per splitter row goes
                    // into column 0 if no child crosses the row.
                    if (ColumnDefinitions.Count == 0) {
                        toBeRemoved = true;
                        foreach (UIElement child in Children) if (child != null && !(child is GridSplitter) && !(child is BKSnapAreaIndicator) && !(child is BKDockingAreaIndicator)) {
                                int childRow = Grid.GetRow(child);
                                int childRowSpan = Grid.GetRowSpan(child);
                                int childRow2 = childRow + childRowSpan - 1;
                                if (childRow <= rIndex && childRow2 >= rIndex) {
                                    toBeRemoved = false;
                                    break;
                                }
                            }
                        if (toBeRemoved) {
                            BKGridSplitter splitter = new BKGridSplitter() { Orientation = Orientation.Horizontal, ShowsPreview = SplittersShowPreview, IsPanelSplitter = !FadeOutSplitters };
                            if (SplitterContextMenu != null) {
                                splitter.ContextMenu = this.SplitterContextMenu;
                            }
                            Grid.SetRow(splitter, rIndex);
                            Grid.SetColumn(splitter, 0);
                            Children.Add(splitter);
                        }
                    }
                }
            }

            //Second, draw all splitters that are meant to be side by side along a column
            int cIndex2 = -1;
            foreach (ColumnDefinition col in ColumnDefinitions) {
                cIndex2++;
                BKColumnDefinition bkCol = col as BKColumnDefinition;
                if (bkCol != null && bkCol.IsSplitter) {
                    rIndex = -1;
                    foreach (RowDefinition row in RowDefinitions) {
                        rIndex++;
                        toBeRemoved = true;
                        BKRowDefinition bkRow = row as BKRowDefinition;
                        if (bkRow != null && !bkRow.IsSplitter) {
                            // Same coverage test for vertical splitters; IsPanelSplitter is set
                            // only for those in row 0.
                            foreach (UIElement child in Children) if (child != null && !(child is GridSplitter) && !(child is BKSnapAreaIndicator) && !(child is BKDockingAreaIndicator)) {
                                    int childRow = Grid.GetRow(child);
                                    int childRowSpan = Grid.GetRowSpan(child);
                                    int childCol = Grid.GetColumn(child);
                                    int childColSpan = Grid.GetColumnSpan(child);
                                    int childRow2 = childRow + childRowSpan - 1;
                                    int childCol2 = childCol + childColSpan - 1;
                                    if (childRow <= rIndex && childRow2 >= rIndex && childCol <= cIndex2 && childCol2 >= cIndex2) {
                                        toBeRemoved = false;
                                        break;
                                    }
                                }
                            if (toBeRemoved) {
                                BKGridSplitter splitter = new BKGridSplitter() { Orientation = Orientation.Vertical, ShowsPreview = SplittersShowPreview };
                                if (rIndex == 0) {
                                    splitter.IsPanelSplitter = true;
                                }
                                Grid.SetRow(splitter, rIndex);
                                Grid.SetColumn(splitter, cIndex2);
                                Children.Add(splitter);
                            }
                        }
                    }
                    if (RowDefinitions.Count == 0) {
                        toBeRemoved = true;
                        foreach (UIElement child in Children) if (child != null && !(child is GridSplitter) && !(child is BKSnapAreaIndicator) && !(child is BKDockingAreaIndicator)) {
                                int childCol = Grid.GetColumn(child);
                                int childColSpan = Grid.GetColumnSpan(child);
                                int childCol2 = childCol + childColSpan - 1;
                                if (childCol <= cIndex2 && childCol2 >= cIndex2) {
                                    toBeRemoved = false;
                                    break;
                                }
                            }
                        if (toBeRemoved) {
                            BKGridSplitter splitter = new BKGridSplitter() { Orientation = Orientation.Vertical, ShowsPreview = SplittersShowPreview };
                            if (rIndex == 0) {
                                splitter.IsPanelSplitter = true;
                            }
                            Grid.SetRow(splitter, 0);
                            Grid.SetColumn(splitter, cIndex2);
                            Children.Add(splitter);
                        }
                    }
                }
            }

            //Third search for adjacent splitters and make it a cross splitter
            if (System.ComponentModel.LicenseManager.UsageMode == LicenseUsageMode.Designtime) return;
            // For each crossing of a splitter row and a splitter column, finds horizontal
            // splitters ending just left or starting just right and vertical ones ending just
            // above or starting just below.
            if (ColumnDefinitions.Count != 0 && RowDefinitions.Count != 0) {
                rIndex = -1;
                foreach (RowDefinition row in RowDefinitions) {
                    rIndex++;
                    BKRowDefinition bkRow = row as BKRowDefinition;
                    if (bkRow != null && bkRow.IsSplitter) {
                        cIndex2 = -1;
                        foreach (ColumnDefinition col in ColumnDefinitions) {
                            cIndex2++;
                            toBeRemoved = true;
                            BKColumnDefinition bkCol = col as BKColumnDefinition;
                            if (bkCol != null && bkCol.IsSplitter) {
                                bool hasAboveBelow = false;
                                bool hasLeftRight = false;
                                BKGridSplitter toTheLeftHorizontalSplitter = null;
                                BKGridSplitter toTheRightHorizontalSplitter = null;
                                BKGridSplitter toTheAboveVerticalSplitter = null;
                                BKGridSplitter toTheBelowVerticalSplitter = null;
                                foreach (UIElement child in Children) {
                                    BKGridSplitter currentSplitter = child as BKGridSplitter;
                                    if (currentSplitter != null) {
                                        int childRow = Grid.GetRow(child);
                                        int childRowSpan = Grid.GetRowSpan(child);
                                        int childCol = Grid.GetColumn(child);
                                        int childColSpan = Grid.GetColumnSpan(child);
                                        int childRow2 = childRow + childRowSpan - 1;
                                        int childCol2 = childCol + childColSpan - 1;
                                        if (currentSplitter.Orientation == Orientation.Horizontal && childRow == rIndex) {
                                            if (childCol2 + 1 == cIndex2) {
                                                toTheLeftHorizontalSplitter = currentSplitter;
                                                hasLeftRight = true;
                                            } else if (childCol - 1 == cIndex2) {
                                                toTheRightHorizontalSplitter = currentSplitter;
                                                hasLeftRight = true;
                                            }
                                        } else if (currentSplitter.Orientation == Orientation.Vertical && childCol == cIndex2) {
                                            if (childRow2 + 1 == rIndex) {
                                                toTheAboveVerticalSplitter = currentSplitter;
                                                hasAboveBelow = true;
                                            } else if (childRow - 1 == rIndex) {
                                                toTheBelowVerticalSplitter = currentSplitter;
                                                hasAboveBelow = true;
                                            }
                                        }
                                    }
                                }
                                // A horizontal and a vertical neighbour together get a cross-point
                                // splitter. Splitters on opposite sides are merged: the left (or
                                // upper) one widens by 2 through its Initial span, covering the
                                // crossing and the far splitter, and the far one is removed.
                                // Example: horizontal splitters at columns 0 and 2 around splitter
                                // column 1 become one splitter at column 0 span 3; later crossings
                                // see it as their left neighbour, so a whole run merges.
                                if (hasLeftRight && hasAboveBelow) {
                                    BKCrossPointGridSplitter crossSplitter = new BKCrossPointGridSplitter();
                                    Children.Add(crossSplitter);
                                    Grid.SetRow(crossSplitter, rIndex);
                                    Grid.SetColumn(crossSplitter, cIndex2);
                                    SetInitialRow(crossSplitter, rIndex);
                                    SetInitialColumn(crossSplitter, cIndex2);
                                    if (toTheLeftHorizontalSplitter != null && toTheRightHorizontalSplitter != null) {
                                        SetInitialColumnSpan(toTheLeftHorizontalSplitter, Grid.GetColumnSpan(toTheLeftHorizontalSplitter) + 2);
                                        Children.Remove(toTheRightHorizontalSplitter);
                                    }
                                    if (toTheAboveVerticalSplitter != null && toTheBelowVerticalSplitter != null) {
                                        SetInitialRowSpan(toTheAboveVerticalSplitter, Grid.GetRowSpan(toTheAboveVerticalSplitter) + 2);
                                        Children.Remove(toTheBelowVerticalSplitter);
                                    }
                                } else if (hasLeftRight && toTheLeftHorizontalSplitter != null && toTheRightHorizontalSplitter != null) {
                                    SetInitialColumnSpan(toTheLeftHorizontalSplitter, Grid.GetColumnSpan(toTheLeftHorizontalSplitter) + 2);
                                    Children.Remove(toTheRightHorizontalSplitter);
                                } else if (hasAboveBelow && toTheAboveVerticalSplitter != null && toTheBelowVerticalSplitter != null) {
                                    SetInitialRowSpan(toTheAboveVerticalSplitter, Grid.GetRowSpan(toTheAboveVerticalSplitter) + 2);
                                    Children.Remove(toTheBelowVerticalSplitter);
                                }
                            }
                        }
                    }
                }
            }
            ToggleSplitters();
        }

        internal void MarkHorizontalShiftSplitters(bool toggle, int draggedSplitterRow, int above, int below) {
        }

        internal void MarkVerticalShiftSplitters(bool toggle, int draggedSplitterColumn, int left, int right) {
        }

        /// <summary>
        /// Iterates backwards so removing a child does not shift the indices still to be visited;
        /// generated and hand-placed GridSplitters are removed alike.
        /// </summary>
        public void RemoveAllSplitters() {
            if (!IsLoaded || System.ComponentModel.LicenseManager.UsageMode == LicenseUsageMode.Designtime) return;
            int childrenCount = Children.Count;
            for (int i = childrenCount - 1; i >= 0; i--) {
                UIElement child = Children[i];
                if (child is GridSplitter || child is BKCrossPointGridSplitter) {
                    Children.Remove(child);
                }
            }
        }

        /// <summary>
        /// After inserting a row at split, children at or below it move down one and children
        /// straddling it grow by one. Example: with split 2, a child at row 2 moves to 3 and a
        /// child at row 0 span 3 becomes span 4.
        /// </summary>
        internal void ShiftChildrenDownByOne(int split) {
            foreach (UIElement child in Children) if (child != null) {
                    int row = GetInitialRow(child);
                    int rowSpan = GetInitialRowSpan(child);
                    if (row >= split) {
                        SetInitialRow(child, row + 1);
                    } else if (row < split && row + rowSpan - 1 >= split) {
                        SetInitialRowSpan(child, rowSpan + 1);
                    }
                }
        }

        /// <summary>
        /// After removing a column at split, the splitter child sitting at that column (the last
        /// one found) is removed after the loop, since Children cannot change during enumeration;
        /// children to the right move left and children spanning past split shrink. Example: with
        /// split 1, a child at column 2 moves to 1 and a child at column 0 span 3 becomes span 2.
        /// </summary>
        internal void ShiftChildrenLeftByOne(int split) {
            UIElement toBeRemoved = null;
            foreach (UIElement child in Children) if (child != null) {
                    int col = GetInitialColumn(child);
                    int colSpan = GetInitialColumnSpan(child);
                    if (col == split && ChildIsSplitter(child)) {
                        toBeRemoved = child;
                    } else if (col > split) {
                        SetInitialColumn(child, col - 1);
                    } else if (col <= split && col + colSpan - 1 > split) {
                        SetInitialColumnSpan(child, colSpan - 1);
                    }
                }
            if (toBeRemoved != null) Children.Remove(toBeRemoved);
        }

        /// <summary>
        /// After inserting a column at split, children at or right of it move right one and
        /// children straddling it grow by one.
        /// </summary>
        internal void ShiftChildrenRightByOne(int split) {
            foreach (UIElement child in Children) if (child != null) {
                    int col = GetInitialColumn(child);
                    int colSpan = GetInitialColumnSpan(child);
                    if (col >= split) {
                        SetInitialColumn(child, col + 1);
                    } else if (col < split && col + colSpan - 1 >= split) {
                        SetInitialColumnSpan(child, colSpan + 1);
                    }
                }
        }

        /// <summary>
        /// Row counterpart of ShiftChildrenLeftByOne.
        /// </summary>
        internal void ShiftChildrenUpByOne(int split) {
            UIElement toBeRemoved = null;
            foreach (UIElement child in Children) if (child != null) {
                    int row = GetInitialRow(child);
                    int rowSpan = GetInitialRowSpan(child);
                    if (row == split && ChildIsSplitter(child)) {
                        toBeRemoved = child;
                    } else if (row > split) {
                        SetInitialRow(child, row - 1);
                    } else if (row <= split && row + rowSpan - 1 > split) {
                        SetInitialRowSpan(child, rowSpan - 1);
                    }
                }
            if (toBeRemoved != null) Children.Remove(toBeRemoved);
        }

        /// <summary>
        /// Converts the definition at index into a content column of rank 1 that is star-sized on
        /// layout.
        /// </summary>
        private void TurnColumnToStarSized(int index) {
            BKColumnDefinition col = ColumnDefinitions[index] as BKColumnDefinition;
            col.IsSplitter = false;
            col.Rank = 1;
            col.InitialUnit = GridUnitType.Star;
        }

        private void TurnRowToStarSized(int index) {
            BKRowDefinition row = RowDefinitions[index] as BKRowDefinition;
            row.IsSplitter = false;
            row.Rank = 1;
            row.InitialUnit = GridUnitType.Star;
        }

        /// <summary>
        /// Marks each definition IsEmpty when no non-splitter child's initial range covers it;
        /// splitter definitions are never marked empty.
        /// </summary>
        internal void UpdateRedundancy() {
            for (int i = 0; i < ColumnDefinitions.Count; i++) {
                ((BKColumnDefinition)ColumnDefinitions[i]).IsEmpty = ColumnIsEmpty(i);
            }
            for (int i = 0; i < RowDefinitions.Count; i++) {
                ((BKRowDefinition)RowDefinitions[i]).IsEmpty = RowIsEmpty(i);
            }
        }

        internal void SetAutoHeight(BKRowDefinition row) {
            row.Height = new GridLength(1, GridUnitType.Auto);
        }

        /// <summary>
        /// Negative heights are clamped to a 0 pixel height; the same rule applies to the other
        /// size setters below.
        /// </summary>
        internal void SetPixelHeight(BKRowDefinition row, double newHeight) {
            row.Height = newHeight >= 0 ? new GridLength(newHeight, GridUnitType.Pixel) : new GridLength(0, GridUnitType.Pixel);
        }

        internal void SetStarHeight(BKRowDefinition row, double newHeight) {
            row.Height = newHeight >= 0 ? new GridLength(newHeight, GridUnitType.Star) : new GridLength(0, GridUnitType.Star);
        }

        internal void SetAutoWidth(BKColumnDefinition column) {
            column.Width = new GridLength(1, GridUnitType.Auto);
        }

        internal void SetPixelWidth(BKColumnDefinition column, double newWidth) {
            column.Width = newWidth >= 0 ? new GridLength(newWidth, GridUnitType.Pixel) : new GridLength(0, GridUnitType.Pixel);
        }

        internal void SetStarWidth(BKColumnDefinition column, double newWidth) {
            column.Width = newWidth >= 0 ? new GridLength(newWidth, GridUnitType.Star) : new GridLength(0, GridUnitType.Star);
        }

        /// <summary>
        /// Returns where the left edges of panels on both sides of a horizontal splitter line up,
        /// starting from a panel below the splitter. If a panel above starts at the same column,
        /// that column is the answer; if a panel above straddles that column, the search continues
        /// from it on the other side. Example: a lower panel at column 2 under an upper panel
        /// spanning 0 to 4 continues with column 0 and returns 0 when a lower panel starts there.
        /// </summary>
        internal int FindFirstCommonColumnForNeighbourAbove(UIElement referencePanel, int splitterRow) {
            int currentStartColumn = GetInitialColumn(referencePanel);
            foreach (UIElement nonSplitter in NonSplitters) {
                if (nonSplitter != null && nonSplitter != referencePanel && !(nonSplitter is BKDockingAreaIndicator)) {
                    int nonSplitterRow = GetInitialRow(nonSplitter);
                    int nonSplitterRowSpan = GetInitialRowSpan(nonSplitter);
                    int nonSplitterStartColumn = GetInitialColumn(nonSplitter);
                    if (nonSplitterRow + nonSplitterRowSpan == splitterRow && nonSplitterStartColumn == currentStartColumn) return currentStartColumn;
                }
            }
            foreach (UIElement nonSplitter in NonSplitters) {
                if (nonSplitter != null && nonSplitter != referencePanel && !(nonSplitter is BKDockingAreaIndicator)) {
                    int nonSplitterRow = GetInitialRow(nonSplitter);
                    int nonSplitterRowSpan = GetInitialRowSpan(nonSplitter);
                    int nonSplitterStartColumn = GetInitialColumn(nonSplitter);
                    int nonSplitterColumnSpan = GetInitialColumnSpan(nonSplitter);
                    if (nonSplitterRow + nonSplitterRowSpan == splitterRow && nonSplitterStartColumn < currentStartColumn && nonSplitterStartColumn + nonSplitterColumnSpan > currentStartColumn) return FindFirstCommonColumnForNeighbourBelow(nonSplitter, splitterRow);
                }
            }
            return currentStartColumn;
        }

        /// <summary>
        /// Counterpart that starts from a panel above the splitter row and checks panels starting
        /// directly below it.
        /// </summary>
        internal int FindFirstCommonColumnForNeighbourBelow(UIElement referencePanel, int splitterRow) {
            int currentStartColumn = GetInitialColumn(referencePanel);
            foreach (UIElement nonSplitter in NonSplitters) {
                if (nonSplitter != null && nonSplitter != referencePanel && !(nonSplitter is BKDockingAreaIndicator)) {
                    int nonSplitterRow = GetInitialRow(nonSplitter);
                    int nonSplitterStartColumn = GetInitialColumn(nonSplitter);
                    if (nonSplitterRow == splitterRow + 1 && nonSplitterStartColumn == currentStartColumn) return currentStartColumn;
                }
            }
            foreach (UIElement nonSplitter in NonSplitters) {
                if (nonSplitter != null && nonSplitter != referencePanel && !(nonSplitter is BKDockingAreaIndicator)) {
                    int nonSplitterRow = GetInitialRow(nonSplitter);
                    int nonSplitterStartColumn = GetInitialColumn(nonSplitter);
                    int nonSplitterColumnSpan = GetInitialColumnSpan(nonSplitter);
                    if (nonSplitterRow == splitterRow + 1 && nonSplitterStartColumn < currentStartColumn && nonSplitterStartColumn + nonSplitterColumnSpan > currentStartColumn) return FindFirstCommonColumnForNeighbourAbove(nonSplitter, splitterRow);
                }
            }
            return currentStartColumn;
        }

        /// <summary>
        /// Like FindFirstCommonColumnForNeighbourAbove but aligns right edges and returns the last
        /// column, inclusive, of the shared segment.
        /// </summary>
        internal int FindLastCommonColumnForNeighbourAbove(UIElement referencePanel, int splitterRow) {
            int currentStartColumn = GetInitialColumn(referencePanel);
            int currentColumnSpan = GetInitialColumnSpan(referencePanel);
            foreach (UIElement nonSplitter in NonSplitters) {
                if (nonSplitter != null && nonSplitter != referencePanel && !(nonSplitter is BKDockingAreaIndicator)) {
                    int nonSplitterRow = GetInitialRow(nonSplitter);
                    int nonSplitterRowSpan = GetInitialRowSpan(nonSplitter);
                    int nonSplitterStartColumn = GetInitialColumn(nonSplitter);
                    int nonSplitterColumnSpan = GetInitialColumnSpan(nonSplitter);
                    if (nonSplitterRow + nonSplitterRowSpan == splitterRow && nonSplitterStartColumn + nonSplitterColumnSpan == currentStartColumn + currentColumnSpan) return currentStartColumn + currentColumnSpan - 1;
                }
            }
            foreach (UIElement nonSplitter in NonSplitters) {
                if (nonSplitter != null && nonSplitter != referencePanel && !(nonSplitter is BKDockingAreaIndicator)) {
                    int nonSplitterRow = GetInitialRow(nonSplitter);
                    int nonSplitterRowSpan = GetInitialRowSpan(nonSplitter);
                    int nonSplitterStartColumn = GetInitialColumn(nonSplitter);
                    int nonSplitterColumnSpan = GetInitialColumnSpan(nonSplitter);
                    if (nonSplitterRow + nonSplitterRowSpan == splitterRow && nonSplitterStartColumn < currentStartColumn + currentColumnSpan && nonSplitterStartColumn + nonSplitterColumnSpan > currentStartColumn + currentColumnSpan) return FindLastCommonColumnForNeighbourBelow(nonSplitter, splitterRow);
                }
            }
            return currentStartColumn + currentColumnSpan - 1;
        }

        /// <summary>
        /// Right-edge alignment starting from a panel above the splitter row.
        /// </summary>
        internal int FindLastCommonColumnForNeighbourBelow(UIElement referencePanel, int splitterRow) {
            int currentStartColumn = GetInitialColumn(referencePanel);
            int currentColumnSpan = GetInitialColumnSpan(referencePanel);
            foreach (UIElement nonSplitter in NonSplitters) {
                if (nonSplitter != null && nonSplitter != referencePanel && !(nonSplitter is BKDockingAreaIndicator)) {
                    int nonSplitterRow = GetInitialRow(nonSplitter);
                    int nonSplitterStartColumn = GetInitialColumn(nonSplitter);
                    int nonSplitterColumnSpan = GetInitialColumnSpan(nonSplitter);
                    if (nonSplitterRow == splitterRow + 1 && nonSplitterStartColumn + nonSplitterColumnSpan == currentStartColumn + currentColumnSpan) return currentStartColumn + currentColumnSpan - 1;
                }
            }
            foreach (UIElement nonSplitter in NonSplitters) {
                if (nonSplitter != null && nonSplitter != referencePanel && !(nonSplitter is BKDockingAreaIndicator)) {
                    int nonSplitterRow = GetInitialRow(nonSplitter);
                    int nonSplitterStartColumn = GetInitialColumn(nonSplitter);
                    int nonSplitterColumnSpan = GetInitialColumnSpan(nonSplitter);
                    if (nonSplitterRow == splitterRow + 1 && nonSplitterStartColumn < currentStartColumn + currentColumnSpan && nonSplitterStartColumn + nonSplitterColumnSpan > currentStartColumn + currentColumnSpan) return FindLastCommonColumnForNeighbourAbove(nonSplitter, splitterRow);
                }
            }
            return currentStartColumn + currentColumnSpan - 1;
        }

        /// <summary>
        /// Vertical-splitter version: finds the first row where top edges of panels left and right
        /// of the splitter column line up, starting from a panel on the right.
        /// </summary>
        internal int FindFirstCommonRowForNeighbourLeft(UIElement referencePanel, int splitterColumn) {
            int currentStartRow = GetInitialRow(referencePanel);
            foreach (UIElement nonSplitter in NonSplitters) {
                if (nonSplitter != null && nonSplitter != referencePanel && !(nonSplitter is BKDockingAreaIndicator)) {
                    int nonSplitterRow = GetInitialRow(nonSplitter);
                    int nonSplitterColumn = GetInitialColumn(nonSplitter);
                    int nonSplitterColumnSpan = GetInitialColumnSpan(nonSplitter);
                    if (nonSplitterColumn + nonSplitterColumnSpan == splitterColumn && nonSplitterRow == currentStartRow) return currentStartRow;
                }
            }
            foreach (UIElement nonSplitter in NonSplitters) {
                if (nonSplitter != null && nonSplitter != referencePanel && !(nonSplitter is BKDockingAreaIndicator)) {
                    int nonSplitterRow = GetInitialRow(nonSplitter);
                    int nonSplitterRowSpan = GetInitialRowSpan(nonSplitter);
                    int nonSplitterColumn = GetInitialColumn(nonSplitter);
                    int nonSplitterColumnSpan = GetInitialColumnSpan(nonSplitter);
                    if (nonSplitterColumn + nonSplitterColumnSpan == splitterColumn && nonSplitterRow < currentStartRow && nonSplitterRow + nonSplitterRowSpan > currentStartRow) return FindFirstCommonRowForNeighbourRight(nonSplitter, splitterColumn);
                }
            }
            return currentStartRow;
        }

        /// <summary>
        /// Starts from a panel on the left of the splitter column and checks panels starting just
        /// right of it.
        /// </summary>
        internal int FindFirstCommonRowForNeighbourRight(UIElement referencePanel, int splitterColumn) {
            int currentStartRow = GetInitialRow(referencePanel);
            foreach (UIElement nonSplitter in NonSplitters) {
                if (nonSplitter != null && nonSplitter != referencePanel && !(nonSplitter is BKDockingAreaIndicator)) {
                    int nonSplitterRow = GetInitialRow(nonSplitter);
                    int nonSplitterColumn = GetInitialColumn(nonSplitter);
                    if (nonSplitterColumn == splitterColumn + 1 && nonSplitterRow == currentStartRow) return currentStartRow;
                }
            }
            foreach (UIElement nonSplitter in NonSplitters) {
                if (nonSplitter != null && nonSplitter != referencePanel && !(nonSplitter is BKDockingAreaIndicator)) {
                    int nonSplitterRow = GetInitialRow(nonSplitter);
                    int nonSplitterRowSpan = GetInitialRowSpan(nonSplitter);
                    int nonSplitterColumn = GetInitialColumn(nonSplitter);
                    if (nonSplitterColumn == splitterColumn + 1 && nonSplitterRow < currentStartRow && nonSplitterRow + nonSplitterRowSpan > currentStartRow) return FindFirstCommonRowForNeighbourLeft(nonSplitter, splitterColumn);
                }
            }
            return currentStartRow;
        }

        /// <summary>
        /// Aligns bottom edges across a vertical splitter and returns the last row, inclusive.
        /// </summary>
        internal int FindLastCommonRowForNeighbourLeft(UIElement referencePanel, int splitterColumn) {
            int currentStartRow = GetInitialRow(referencePanel);
            int currentRowSpan = GetInitialRowSpan(referencePanel);
            foreach (UIElement nonSplitter in NonSplitters) {
                if (nonSplitter != null && nonSplitter != referencePanel && !(nonSplitter is BKDockingAreaIndicator)) {
                    int nonSplitterRow = GetInitialRow(nonSplitter);
                    int nonSplitterRowSpan = GetInitialRowSpan(nonSplitter);
                    int nonSplitterColumn = GetInitialColumn(nonSplitter);
                    int nonSplitterColumnSpan = GetInitialColumnSpan(nonSplitter);
                    if (nonSplitterColumn + nonSplitterColumnSpan == splitterColumn && nonSplitterRow + nonSplitterRowSpan == currentStartRow + currentRowSpan) return currentStartRow + currentRowSpan - 1;
                }
            }
            foreach (UIElement nonSplitter in NonSplitters) {
                if (nonSplitter != null && nonSplitter != referencePanel && !(nonSplitter is BKDockingAreaIndicator)) {
                    int nonSplitterRow = GetInitialRow(nonSplitter);
                    int nonSplitterRowSpan = GetInitialRowSpan(nonSplitter);
                    int nonSplitterColumn = GetInitialColumn(nonSplitter);
                    int nonSplitterColumnSpan = GetInitialColumnSpan(nonSplitter);
                    if (nonSplitterColumn + nonSplitterColumnSpan == splitterColumn && nonSplitterRow < currentStartRow + currentRowSpan && nonSplitterRow + nonSplitterRowSpan > currentStartRow + currentRowSpan) return FindLastCommonRowForNeighbourRight(nonSplitter, splitterColumn);
                }
            }
            return currentStartRow + currentRowSpan - 1;
        }

        /// <summary>
        /// Bottom-edge alignment starting from a panel on the left.
        /// </summary>
        internal int FindLastCommonRowForNeighbourRight(UIElement referencePanel, int splitterColumn) {
            int currentStartRow = GetInitialRow(referencePanel);
            int currentRowSpan = GetInitialRowSpan(referencePanel);
            foreach (UIElement nonSplitter in NonSplitters) {
                if (nonSplitter != null && nonSplitter != referencePanel && !(nonSplitter is BKDockingAreaIndicator)) {
                    int nonSplitterRow = GetInitialRow(nonSplitter);
                    int nonSplitterRowSpan = GetInitialRowSpan(nonSplitter);
                    int nonSplitterColumn = GetInitialColumn(nonSplitter);
                    if (nonSplitterColumn == splitterColumn + 1 && nonSplitterRow + nonSplitterRowSpan == currentStartRow + currentRowSpan) return currentStartRow + currentRowSpan - 1;
                }
            }
            foreach (UIElement nonSplitter in NonSplitters) {
                if (nonSplitter != null && nonSplitter != referencePanel && !(nonSplitter is BKDockingAreaIndicator)) {
                    int nonSplitterRow = GetInitialRow(nonSplitter);
                    int nonSplitterRowSpan = GetInitialRowSpan(nonSplitter);
                    int nonSplitterColumn = GetInitialColumn(nonSplitter);
                    int nonSplitterColumnSpan = GetInitialColumnSpan(nonSplitter);
                    if (nonSplitterColumn == splitterColumn + 1 && nonSplitterRow < currentStartRow + currentRowSpan && nonSplitterRow + nonSplitterRowSpan > currentStartRow + currentRowSpan) return FindLastCommonRowForNeighbourLeft(nonSplitter, splitterColumn);
                }
            }
            return currentStartRow + currentRowSpan - 1;
        }

        /// <summary>
        /// Finds the first panel touching the splitter cell from above or below and starts the
        /// left-edge alignment search from it; with no such panel the splitter's own column is
        /// returned.
        /// </summary>
        internal int GetStartingConstraintColumnAlongHorizontalSplitter(int splitterColumn, int splitterRow) {
            foreach (UIElement panel in NonSplitters) {
                int row = GetInitialRow(panel);
                int rowSpan = GetInitialRowSpan(panel);
                int col = GetInitialColumn(panel);
                int colSpan = GetInitialColumnSpan(panel);
                if (row + rowSpan == splitterRow && col <= splitterColumn && col + colSpan > splitterColumn) return FindFirstCommonColumnForNeighbourBelow(panel, splitterRow);
                if (row == splitterRow + 1 && col <= splitterColumn && col + colSpan > splitterColumn) return FindFirstCommonColumnForNeighbourAbove(panel, splitterRow);
            }
            return splitterColumn;
        }

        /// <summary>
        /// Same starting point as above, resolving the right end of the segment.
        /// </summary>
        internal int GetEndingConstraintColumnAlongHorizontalSplitter(int splitterColumn, int splitterRow) {
            foreach (UIElement panel in NonSplitters) {
                int row = GetInitialRow(panel);
                int rowSpan = GetInitialRowSpan(panel);
                int col = GetInitialColumn(panel);
                int colSpan = GetInitialColumnSpan(panel);
                if (row + rowSpan == splitterRow && col <= splitterColumn && col + colSpan > splitterColumn) return FindLastCommonColumnForNeighbourBelow(panel, splitterRow);
                if (row == splitterRow + 1 && col <= splitterColumn && col + colSpan > splitterColumn) return FindLastCommonColumnForNeighbourAbove(panel, splitterRow);
            }
            return splitterColumn;
        }

        /// <summary>
        /// Finds the first panel touching the splitter cell from left or right and resolves the top
        /// of the row segment along the vertical splitter.
        /// </summary>
        internal int GetStartingConstraintRowAlongVerticalSplitter(int splitterRow, int splitterColumn) {
            foreach (UIElement panel in NonSplitters) {
                int row = GetInitialRow(panel);
                int rowSpan = GetInitialRowSpan(panel);
                int col = GetInitialColumn(panel);
                int colSpan = GetInitialColumnSpan(panel);
                if (col + colSpan == splitterColumn && row <= splitterRow && row + rowSpan > splitterRow) return FindFirstCommonRowForNeighbourRight(panel, splitterColumn);
                if (col == splitterColumn + 1 && row <= splitterRow && row + rowSpan > splitterRow) return FindFirstCommonRowForNeighbourLeft(panel, splitterColumn);
            }
            return splitterRow;
        }

        /// <summary>
        /// Resolves the bottom of the row segment; falls back to the splitter's own row.
        /// </summary>
        internal int GetEndingConstraintRowAlongVerticalSplitter(int splitterRow, int splitterColumn) {
            int panelRow = splitterRow;
            foreach (UIElement panel in NonSplitters) {
                int row = GetInitialRow(panel);
                int rowSpan = GetInitialRowSpan(panel);
                int col = GetInitialColumn(panel);
                int colSpan = GetInitialColumnSpan(panel);
                if (col + colSpan == splitterColumn && row <= splitterRow && row + rowSpan > splitterRow) return FindLastCommonRowForNeighbourRight(panel, splitterColumn);
                if (col == splitterColumn + 1 && row <= splitterRow && row + rowSpan > splitterRow) return FindLastCommonRowForNeighbourLeft(panel, splitterColumn);
            }
            return panelRow;
        }

        /// <summary>
        /// Another splitter in the same column counts as adjacent when one ends exactly where the
        /// other starts or one row before, i.e. across a splitter row. Example: this splitter at
        /// row 4 and another at row 2 span 1 gives 2 + 1 = 3 = 4 - 1, so they are adjacent.
        /// </summary>
        internal bool HasAdjacentVerticalSplitters(UIElement splitter) {
            int splitterRow = Grid.GetRow(splitter);
            int splitterRowSpan = Grid.GetRowSpan(splitter);
            int splitterColumn = Grid.GetColumn(splitter);
            foreach (UIElement sp in Splitters) {
                if (sp != null && sp is GridSplitter && sp != splitter) {
                    int otherSplitterRow = Grid.GetRow(sp);
                    int otherSplitterRowSpan = Grid.GetRowSpan(sp);
                    int otherSplitterColumn = Grid.GetColumn(sp);
                    if (otherSplitterColumn == splitterColumn) {
                        if (otherSplitterRow + otherSplitterRowSpan == splitterRow - 1 || otherSplitterRow + otherSplitterRowSpan == splitterRow ||
                            splitterRow + splitterRowSpan == otherSplitterRow - 1 || splitterRow + splitterRowSpan == otherSplitterRow)
                            return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Column-wise version, comparing splitters in the same row.
        /// </summary>
        internal bool HasAdjacentHorizontalSplitters(UIElement splitter) {
            int splitterRow = Grid.GetRow(splitter);
            int splitterColumn = Grid.GetColumn(splitter);
            int splitterColumnSpan = Grid.GetColumnSpan(splitter);
            foreach (UIElement sp in Splitters) {
                if (sp != null && sp is GridSplitter && sp != splitter) {
                    int otherSplitterRow = Grid.GetRow(sp);
                    int otherSplitterColumn = Grid.GetColumn(sp);
                    int otherSplitterColumnSpan = Grid.GetColumnSpan(sp);
                    if (otherSplitterRow == splitterRow) {
                        if (otherSplitterColumn + otherSplitterColumnSpan == splitterColumn - 1 || otherSplitterColumn + otherSplitterColumnSpan == splitterColumn ||
                            splitterColumn + splitterColumnSpan == otherSplitterColumn - 1 || splitterColumn + splitterColumnSpan == otherSplitterColumn) {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Splitter columns never count as empty; a content column is empty when no non-splitter
        /// child's initial range covers it.
        /// </summary>
        internal bool ColumnIsEmpty(int columnIndex) {
            BKColumnDefinition column = ColumnDefinitions[columnIndex] as BKColumnDefinition;
            if (column != null && column.IsSplitter) return false;
            if (column != null) {
                foreach (UIElement child in NonSplitters) if (child != null && GetInitialColumn(child) <= columnIndex && GetInitialColumn(child) + GetInitialColumnSpan(child) - 1 >= columnIndex) return false;
            }
            return true;
        }

        internal bool RowIsEmpty(int rowIndex) {
            BKRowDefinition row = RowDefinitions[rowIndex] as BKRowDefinition;
            if (row != null && row.IsSplitter) return false;
            if (row != null) {
                foreach (UIElement child in NonSplitters) if (child != null && GetInitialRow(child) <= rowIndex && GetInitialRow(child) + GetInitialRowSpan(child) - 1 >= rowIndex) return false;
            }
            return true;
        }

        /// <summary>
        /// True for a splitter column or when some child starts there with a span of exactly 1.
        /// </summary>
        internal bool HasSingleColumnChild(int columnIndex) {
            BKColumnDefinition currentColumn = ColumnDefinitions[columnIndex] as BKColumnDefinition;
            if (currentColumn != null && currentColumn.IsSplitter) return true;
            if (currentColumn != null) {
                foreach (UIElement child in NonSplitters) if (child != null && GetInitialColumn(child) == columnIndex && GetInitialColumnSpan(child) == 1) return true;
            }
            return false;
        }

        internal bool HasSingleRowChild(int rowIndex) {
            BKRowDefinition currentRow = RowDefinitions[rowIndex] as BKRowDefinition;
            if (currentRow != null && currentRow.IsSplitter) return true;
            if (currentRow != null) {
                foreach (UIElement child in NonSplitters) if (child != null && GetInitialRow(child) == rowIndex && GetInitialRowSpan(child) == 1) return true;
            }
            return false;
        }

        /// <summary>
        /// Any other splitter in the same column counts, whatever its row.
        /// </summary>
        internal bool HasVerticalSplittersInSameColumn(UIElement splitter) {
            int column = Grid.GetColumn(splitter);
            foreach (UIElement child in Splitters) if (child != null && child is GridSplitter && child != splitter)
                    if (Grid.GetColumn(child) == column) return true;
            return false;
        }

        internal bool HasHorizontalSplittersInSameRow(UIElement splitter) {
            int row = Grid.GetRow(splitter);
            foreach (UIElement child in Splitters) if (child != null && child is GridSplitter && child != splitter)
                    if (Grid.GetRow(child) == row) return true;
            return false;
        }

        /// <summary>
        /// Walks the column range adding each content column's PersistedWidth and 1 per splitter,
        /// and returns the first content column that takes the total past half of totalWidth, or
        /// -1. Example: widths 100, splitter, 200 with totalWidth 301 give 100, then 101, then 301
        /// &gt; 150.5, so index 2.
        /// </summary>
        internal int HalfWayColumn(int column, int columnSpan, double totalWidth) {
            double count = 0;
            for (int i = column; i < column + columnSpan; i++) {
                BKColumnDefinition colDef = (BKColumnDefinition)ColumnDefinitions[i];
                if (colDef.IsSplitter) count++;
                else {
                    count += colDef.PersistedWidth;
                    if (count > totalWidth / 2) {
                        return i;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// When the running height comes within BKSizes.SystemHeight of half, picks the splitter
        /// after this row (i + 1) or the one after the next content row (i + 3), whichever leaves
        /// the total closer to half. Example: half at 300, running total 280 and next row 100
        /// compare 20 with 80 and return i + 1.
        /// </summary>
        internal int HalfWayHorizontalSplitter(int row, int rowSpan, double totalHeight) {
            double count = 0;
            for (int i = row; i < row + rowSpan; i++) {
                BKRowDefinition rowDef = (BKRowDefinition)RowDefinitions[i];
                if (!rowDef.IsSplitter) {
                    count += rowDef.PersistedHeight;
                    if (Math.Abs(totalHeight / 2 - count) < BKSizes.SystemHeight) {
                        double nextHeight = ((BKRowDefinition)RowDefinitions[i + 2]).PersistedHeight;
                        return Math.Abs(totalHeight / 2 - count) > Math.Abs(totalHeight / 2 - (count + nextHeight)) ? i + 3 : i + 1;
                    }
                } else {
                    count++;
                }
            }
            return -1;
        }

        /// <summary>
        /// Row version of HalfWayColumn: the first content row that takes the running height past
        /// half, or -1.
        /// </summary>
        internal int HalfWayRow(int row, int rowSpan, double totalHeight) {
            double count = 0;
            for (int i = row; i < row + rowSpan; i++) {
                BKRowDefinition rowDef = (BKRowDefinition)RowDefinitions[i];
                if (rowDef.IsSplitter) count++;
                else {
                    count += rowDef.PersistedHeight;
                    if (count > totalHeight / 2) {
                        return i;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Column version of HalfWayHorizontalSplitter, using a fixed threshold of 32 instead of
        /// BKSizes.SystemHeight.
        /// </summary>
        internal int HalfWayVerticalSplitter(int column, int columnSpan, double totalWidth) {
            double count = 0;
            for (int i = column; i < column + columnSpan; i++) {
                BKColumnDefinition colDef = (BKColumnDefinition)ColumnDefinitions[i];
                if (!colDef.IsSplitter) {
                    count += colDef.PersistedWidth;
                    if (Math.Abs(totalWidth / 2 - count) < 32) {
                        double nextWidth = ((BKColumnDefinition)ColumnDefinitions[i + 2]).PersistedWidth;
                        return Math.Abs(totalWidth / 2 - count) > Math.Abs(totalWidth / 2 - (count + nextWidth)) ? i + 3 : i + 1;
                    }
                } else {
                    count++;
                }
            }
            return -1;
        }

        internal bool ChildIsNotSplitter(UIElement child) {
            return !ChildIsSplitter(child);
        }

        /// <summary>
        /// Cross-point splitters count as splitters, so they never enter NonSplitters.
        /// </summary>
        internal bool ChildIsSplitter(UIElement child) {
            return child is GridSplitter || child is BKCrossPointGridSplitter;
        }

        internal bool ChildIsHorizontalSplitter(UIElement child) {
            return (child != null && child is BKGridSplitter && ((BKGridSplitter)child).Orientation == Orientation.Horizontal);
        }

        internal bool ChildIsVerticalSplitter(UIElement child) {
            return (child != null && child is BKGridSplitter && ((BKGridSplitter)child).Orientation == Orientation.Vertical);
        }

        #region Persisted layout

        /// <summary>
        /// The root tag comes from the runtime type, which SetPersistedLayout checks when reading;
        /// grid attributes are written only when they differ from their defaults, and definitions
        /// are written in grid order.
        /// </summary>
        public XDocument GetPersistedLayout() {
            string gridTag = this is BKGrid ? "BKGrid" : this is BKDisplayGrid ? "BKDisplayGrid" : "BKGridBase";
            XDocument retVal = new XDocument();
            XElement grid = new XElement(gridTag);
            XElement columnDefinitions = new XElement("ColumnDefinitions");
            XElement rowDefinitions = new XElement("RowDefinitions");
            if (!string.IsNullOrEmpty(this.Name)) grid.SetAttributeValue("Name", this.Name);
            if (this.AutoGenerateSplitters) grid.SetAttributeValue("AutoGenerateSplitters", "true");
            if (this.FadeOutSplitters) grid.SetAttributeValue("FadeOutSplitters", "true");
            if (this.SplittersShowPreview) grid.SetAttributeValue("SplittersShowPreview", "true");
            if (UndockHandling != BKUndockHandling.Manual) grid.SetAttributeValue("UndockHandling", UndockHandling.ToString());
            retVal.Add(grid);
            foreach (BKColumnDefinition col in ColumnDefinitions) columnDefinitions.Add(XMLColumnDefinition(col));
            foreach (BKRowDefinition row in RowDefinitions) rowDefinitions.Add(XMLRowDefinition(row));
            grid.Add(columnDefinitions);
            grid.Add(rowDefinitions);
            return retVal;
        }

        /// <summary>
        /// Applies a layout only when the root tag matches this grid's type (BKGrid or
        /// BKDisplayGrid); anything else reads nothing and returns false. Existing definitions are
        /// cleared when the first definition element of that kind is read, so a document without
        /// column elements keeps the current columns. Unknown attributes and values that fail to
        /// parse are skipped.
        /// </summary>
        public bool SetPersistedLayout(XDocument xml) {
            if (xml == null) return false;
            IsParsing = true;
            XElement grid = xml.Root;
            int numberCols = 0;
            int numberRows = 0;
            if (this is BKGrid && grid.Name.ToString() == "BKGrid" || this is BKDisplayGrid && grid.Name.ToString() == "BKDisplayGrid") {
                foreach (XAttribute attr in grid.Attributes()) {
                    switch (attr.Name.ToString()) {
                        case "AutoGenerateSplitters":
                            bool autoGen;
                            if (bool.TryParse(attr.Value, out autoGen)) this.AutoGenerateSplitters = autoGen;
                            break;
                        case "FadeOutSplitters":
                            bool fadeOut;
                            if (bool.TryParse(attr.Value, out fadeOut)) this.FadeOutSplitters = fadeOut;
                            break;
                        case "SplittersShowPreview":
                            bool prev;
                            if (bool.TryParse(attr.Value, out prev)) this.SplittersShowPreview = prev;
                            break;
                        case "UndockHandling":
                            BKUndockHandling undockHandling;
                            if (Enum.TryParse<BKUndockHandling>(attr.Value, out undockHandling)) UndockHandling = undockHandling;
                            break;
                    }
                }
                foreach (XElement element in grid.Elements()) {
                    if (element.Name.ToString() == "ColumnDefinitions") {
                        foreach (XElement colElement in element.Elements()) {
                            if (colElement.Name.ToString() == "ColumnDefinition") {
                                if (numberCols == 0) ColumnDefinitions.Clear();
                                BKColumnDefinition col = new BKColumnDefinition();
                                ColumnDefinitions.Add(col);
                                numberCols++;
                                foreach (XAttribute attr in colElement.Attributes()) {
                                    switch (attr.Name.ToString()) {
                                        case "DefaultMaxWidth":
                                            double defMaxWidth;
                                            if (double.TryParse(attr.Value, out defMaxWidth)) col.DefaultMaxWidth = defMaxWidth;
                                            break;
                                        case "DefaultMinWidth":
                                            double defMinWidth;
                                            if (double.TryParse(attr.Value, out defMinWidth)) col.DefaultMinWidth = defMinWidth;
                                            break;
                                        case "InitialUnit":
                                            GridUnitType unit;
                                            if (Enum.TryParse<GridUnitType>(attr.Value, out unit)) col.InitialUnit = unit;
                                            break;
                                        case "IsExpanded":
                                            // IsExpanded needs to be delayed to when panel is attached to component
                                            bool isExpanded;
                                            if (bool.TryParse(attr.Value, out isExpanded)) {
                                                col.Tag = isExpanded;
                                                col.IsExpanded = isExpanded;
                                            }
                                            break;
                                        case "IsSplitter":
                                            bool isSplit;
                                            if (bool.TryParse(attr.Value, out isSplit)) col.IsSplitter = isSplit;
                                            break;
                                        case "IsVisible":
                                            bool isVis;
                                            if (bool.TryParse(attr.Value, out isVis)) col.IsVisible = isVis;
                                            break;
                                        case "Name":
                                            if (!string.IsNullOrEmpty(attr.Value))
                                                col.Name = attr.Value;
                                            break;
                                        case "PersistedWidth":
                                            double width;
                                            if (double.TryParse(attr.Value, out width)) {
                                                col.PersistedWidth = width;
                                                // Takes effect here only if the column is already
                                                // expanded and shown; GetPersistedLayout writes
                                                // IsExpanded and IsVisible before PersistedWidth, so
                                                // files it produced have that state set by now.
                                                if (col.IsExpanded && col.Show) SetPixelWidth(col, col.PersistedWidth);
                                            }
                                            break;
                                        case "PersistedPercentage":
                                            double percentage;
                                            if (double.TryParse(attr.Value, out percentage)) col.PersistedPercentage = percentage;
                                            break;
                                        case "Rank":
                                            int rank;
                                            if (int.TryParse(attr.Value, out rank)) col.Rank = rank;
                                            break;
                                    }
                                }
                            }
                        }
                    } else if (element.Name.ToString() == "RowDefinitions") {
                        foreach (XElement rowElement in element.Elements()) {
                            if (rowElement.Name.ToString() == "RowDefinition") {
                                if (numberRows == 0) RowDefinitions.Clear();
                                BKRowDefinition row = new BKRowDefinition();
                                RowDefinitions.Add(row);
                                numberRows++;
                                foreach (XAttribute attr in rowElement.Attributes()) {
                                    switch (attr.Name.ToString()) {
                                        case "DefaultMaxHeight":
                                            double defMaxHeight;
                                            if (double.TryParse(attr.Value, out defMaxHeight)) row.DefaultMaxHeight = defMaxHeight;
                                            break;
                                        case "DefaultMinHeight":
                                            double defMinHeight;
                                            if (double.TryParse(attr.Value, out defMinHeight)) row.DefaultMinHeight = defMinHeight;
                                            break;
                                        case "InitialUnit":
                                            GridUnitType unit;
                                            if (Enum.TryParse<GridUnitType>(attr.Value, out unit)) row.InitialUnit = unit;
                                            break;
                                        case "IsExpanded":
                                            // IsExpanded needs to be delayed to when panel is attached to component
                                            bool isExpanded;
                                            if (bool.TryParse(attr.Value, out isExpanded)) {
                                                row.Tag = isExpanded;
                                                row.IsExpanded = isExpanded;
                                            }
                                            break;
                                        case "IsSplitter":
                                            bool isSplit;
                                            if (bool.TryParse(attr.Value, out isSplit)) row.IsSplitter = isSplit;
                                            break;
                                        case "IsVisible":
                                            bool isVis;
                                            if (bool.TryParse(attr.Value, out isVis)) row.IsVisible = isVis;
                                            break;
                                        case "Name":
                                            if (!string.IsNullOrEmpty(attr.Value))
                                                row.Name = attr.Value;
                                            break;
                                        case "PersistedHeight":
                                            double height;
                                            if (double.TryParse(attr.Value, out height)) {
                                                row.PersistedHeight = height;
                                                if (row.IsExpanded && row.Show)
                                                    SetPixelHeight(row, row.PersistedHeight);
                                            }
                                            break;
                                        case "PersistedPercentage":
                                            double percentage;
                                            if (double.TryParse(attr.Value, out percentage)) row.PersistedPercentage = percentage;
                                            break;
                                        case "Rank":
                                            int rank;
                                            if (int.TryParse(attr.Value, out rank)) row.Rank = rank;
                                            break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // A document with no definitions is rejected.
            if (numberCols == 0 && numberRows == 0) return false;

            // Display grids derive star sizes from stored percentages; other grids renumber ranks
            // and fix star units instead.
            if (this is BKDisplayGrid) UpdatePersistedWidthAndHeightOnLoading(); else CleanUpRanking();
            foreach (UIElement child in NonSplitters) {
                BKPanelBase nsPanel = child as BKPanelBase;
                if (nsPanel != null) nsPanel.AutoAssociate();
            }
            // The expansion read from XML is applied again after panels have associated
            // themselves, then the Tag holding it is cleared.
            foreach (BKColumnDefinition col in ColumnDefinitions) {
                if (!col.IsSplitter) {
                    if (col.Tag != null) {
                        col.IsExpanded = (bool)col.Tag;
                        col.Tag = null;
                    }
                }
            }
            foreach (BKRowDefinition row in RowDefinitions) {
                if (!row.IsSplitter) {
                    if (row.Tag != null) {
                        row.IsExpanded = (bool)row.Tag;
                        row.Tag = null;
                    }
                }
            }
            // Any maximized child is released before gap filling and redistribution, since both
            // depend on the maximized range.
            DemaximizeAll();
            if (ColumnDefinitions.Count == 1 || RowDefinitions.Count == 1) UpdateRedundancy(); else {
                bool canFillGaps = InitializeGapMatrix();
                if (canFillGaps) {
                    AssessGapFillers();
                    ResolveFillPriority();
                }
            }
            RedistributeChildren();
            if (AutoGenerateSplitters) CreateSplitters();
            IsParsing = false;
            RaisePersistedLayoutSetEvent();
            return true;
        }

        /// <summary>
        /// Splitter columns keep only Name and IsSplitter. Rank is written only by BKGrid;
        /// InitialUnit only when it is not Pixel; star columns store a whole-number
        /// PersistedPercentage and pixel columns PersistedWidth, while auto columns store neither.
        /// </summary>
        private XElement XMLColumnDefinition(BKColumnDefinition col) {
            XElement xColumnDefinition = new XElement("ColumnDefinition");
            if (!string.IsNullOrEmpty(col.Name)) xColumnDefinition.Add(new XAttribute("Name", col.Name));
            if (col.IsSplitter) xColumnDefinition.Add(new XAttribute("IsSplitter", col.IsSplitter));
            else {
                if (this is BKGrid) xColumnDefinition.Add(new XAttribute("Rank", col.Rank));
                xColumnDefinition.Add(new XAttribute("DefaultMinWidth", col.DefaultMinWidth.ToString()));
                xColumnDefinition.Add(new XAttribute("DefaultMaxWidth", col.DefaultMaxWidth.ToString()));
                xColumnDefinition.Add(new XAttribute("IsExpanded", col.IsExpanded.ToString()));
                if (!col.IsVisible) xColumnDefinition.Add(new XAttribute("IsVisible", "False"));
                if (col.InitialUnit != GridUnitType.Pixel) xColumnDefinition.Add(new XAttribute("InitialUnit", col.InitialUnit));
                if (col.InitialUnit == GridUnitType.Star) xColumnDefinition.Add(new XAttribute("PersistedPercentage", Math.Round(col.PersistedPercentage)));
                if (col.InitialUnit == GridUnitType.Pixel) xColumnDefinition.Add(new XAttribute("PersistedWidth", col.PersistedWidth));
            }
            return xColumnDefinition;
        }

        /// <summary>
        /// Row counterpart of XMLColumnDefinition with heights instead of widths.
        /// </summary>
        private XElement XMLRowDefinition(BKRowDefinition row) {
            XElement rowDefinition = new XElement("RowDefinition");
            if (!string.IsNullOrEmpty(row.Name)) rowDefinition.Add(new XAttribute("Name", row.Name));
            if (row.IsSplitter) rowDefinition.Add(new XAttribute("IsSplitter", row.IsSplitter));
            else {
                if (this is BKGrid) rowDefinition.Add(new XAttribute("Rank", row.Rank));
                rowDefinition.Add(new XAttribute("DefaultMinHeight", row.DefaultMinHeight.ToString()));
                rowDefinition.Add(new XAttribute("DefaultMaxHeight", row.DefaultMaxHeight.ToString()));
                rowDefinition.Add(new XAttribute("IsExpanded", row.IsExpanded.ToString()));
                if (!row.IsVisible) rowDefinition.Add(new XAttribute("IsVisible", "False"));
                if (row.InitialUnit != GridUnitType.Pixel) rowDefinition.Add(new XAttribute("InitialUnit", row.InitialUnit));
                if (row.InitialUnit == GridUnitType.Star) rowDefinition.Add(new XAttribute("PersistedPercentage", Math.Round(row.PersistedPercentage)));
                if (row.InitialUnit == GridUnitType.Pixel) rowDefinition.Add(new XAttribute("PersistedHeight", row.PersistedHeight));
            }
            return rowDefinition;
        }

        internal event PersistedLayoutSetEventHandler PersistedLayoutSetEvent;
        internal delegate void PersistedLayoutSetEventHandler(object sender, EventArgs e);
        /// <summary>
        /// Raised at the end of a successful SetPersistedLayout.
        /// </summary>
        protected virtual void RaisePersistedLayoutSetEvent() {
            PersistedLayoutSetEvent?.Invoke(this, new EventArgs());
        }

        #endregion

        #region Show panels

        /// <summary>
        /// Builds the gap matrix from GapsToFill and reports whether any gap cell can be filled.
        /// The matrix has (Count + 1) / 2 entries per axis, one per content definition: 5 rows laid
        /// out C, S, C, S, C give 3. Matrices of the right size are reused and cleared, otherwise
        /// reallocated.
        /// </summary>
        internal bool InitializeGapMatrix() {
            int minRow = 0;
            int maxRow = RowDefinitions.Count;
            int minCol = 0;
            int maxCol = ColumnDefinitions.Count;
            bool canFillThings = false;
            if (GapMatrix != null && GapMatrix.GetLength(0) == (RowDefinitions.Count + 1) / 2 && GapMatrix.GetLength(1) == (ColumnDefinitions.Count + 1) / 2) {
                for (int r = 0; r < GapMatrix.GetLength(0); r++) {
                    for (int c = 0; c < GapMatrix.GetLength(1); c++) {
                        GapMatrix[r, c] = false;
                        PointerMatrix[r, c] = 0;
                    }
                }
            } else {
                GapMatrix = new bool[(RowDefinitions.Count + 1) / 2, (ColumnDefinitions.Count + 1) / 2];
                PointerMatrix = new int[(RowDefinitions.Count + 1) / 2, (ColumnDefinitions.Count + 1) / 2];
            }
            // Every call starts TemporaryPlacement afresh with all zeros, meaning no overrides,
            // and with at least one row.
            if (NonSplitters.Count == 0) TemporaryPlacement = new int[1, 4]; else TemporaryPlacement = new int[NonSplitters.Count, 4];
            // No gaps or no children: panels may be closed again and nothing is filled.
            if (GapsToFill.Count == 0 || NonSplitters.Count == 0) {
                foreach (UIElement child in NonSplitters) {
                    BKPanelBase panel = child as BKPanelBase;
                    if (panel != null) panel.CanUserClose = true;
                }
                return false;
            } else {
                // Panels cannot be closed while gaps are waiting to be filled.
                foreach (UIElement child in NonSplitters) {
                    BKPanelBase panel = child as BKPanelBase;
                    if (panel != null) panel.CanUserClose = false;
                }
                // A panel maximized in one direction keeps its own rows (Horizontal) or columns
                // (Vertical) out of the fill; a maximize in both directions, or of something that
                // is not a BKPanelBase, stops gap filling altogether.
                if (HasMaximizedChild) {
                    BKPanelBase maxi = MaximizedChild as BKPanelBase;
                    if (maxi != null && maxi.MaximizeDirection != BKPanelMaximizeDirection.Both) {
                        if (maxi.MaximizeDirection == BKPanelMaximizeDirection.Horizontal) {
                            minRow = GetInitialRow(maxi);
                            maxRow = minRow + GetInitialRowSpan(maxi) - 1;
                        } else {
                            minCol = GetInitialColumn(maxi);
                            maxCol = minCol + GetInitialColumnSpan(maxi) - 1;
                        }
                    } else {
                        return false;
                    }
                }
                foreach (BKGridGap gap in GapsToFill) {
                    // Steps by 2 over the gap's grid range so only content cells are marked.
                    // Example: a gap at row 2 span 3, column 0 span 1 marks cells [1, 0] and [2,
                    // 0].
                    for (int r = gap.InitialRow; r < gap.InitialRow + gap.InitialRowSpan; r += 2) {
                        for (int c = gap.InitialColumn; c < gap.InitialColumn + gap.InitialColumnSpan; c += 2) {
                            GapMatrix[r / 2, c / 2] = HasMaximizedChild ? (r < minRow || r > maxRow) || (c < minCol || c > maxCol) : true;
                            if (GapMatrix[r / 2, c / 2]) canFillThings = true;
                        }
                    }
                }
                return canFillThings;
            }
        }

        /// <summary>
        /// Works out how far a child could grow over gap cells from its current footprint, its
        /// temporary placement if it has one, otherwise its Initial range. Whole strips are added
        /// left, right, up and down while every cell in the strip is a gap, and each newly claimed
        /// cell raises FillCounter. A maximized child gets no options.
        /// </summary>
        internal BKChildGapFillOptions AssessChildOptions(UIElement child, int ii) {
            int row, rowSpan, col, colSpan;
            if (TemporaryPlacement[ii, 2] == 0 || TemporaryPlacement[ii, 3] == 0) {
                row = GetInitialRow(child);
                rowSpan = GetInitialRowSpan(child);
                col = GetInitialColumn(child);
                colSpan = GetInitialColumnSpan(child);
            } else {
                row = TemporaryPlacement[ii, 0];
                rowSpan = TemporaryPlacement[ii, 2];
                col = TemporaryPlacement[ii, 1];
                colSpan = TemporaryPlacement[ii, 3];
            }
            int minRow = row;
            int maxRow = row + rowSpan - 1;
            int minCol = col;
            int maxCol = col + colSpan - 1;
            BKChildGapFillOptions options = new BKChildGapFillOptions() { Child = child, MinColumn = minCol, MaxColumn = maxCol, MinRow = minRow, MaxRow = maxRow };
            if (HasMaximizedChild && MaximizedChild == child) return options;
            // Grows left one content column at a time, stopping at the first column strip that
            // contains a non-gap cell.
            for (int c = minCol - 2; c >= 0; c -= 2) {
                if (AreAllCellsInColumnToFill(c / 2, minRow, maxRow)) {
                    options.CanFillHorizontally = true;
                    options.MinColumn = c;
                    for (int r = minRow / 2; r <= maxRow / 2; r++) if (SetCellHelper(r, c / 2, ii)) options.FillCounter++;
                } else {
                    break;
                }
            }
            for (int c = maxCol + 2; c <= ColumnDefinitions.Count; c += 2) {
                if (AreAllCellsInColumnToFill(c / 2, minRow, maxRow)) {
                    options.CanFillHorizontally = true;
                    options.MaxColumn = c;
                    for (int r = minRow / 2; r <= maxRow / 2; r++) if (SetCellHelper(r, c / 2, ii)) options.FillCounter++;
                } else {
                    break;
                }
            }
            // Vertical growth stays within the child's own columns; corners are handled by the
            // range check below.
            for (int r = minRow - 2; r >= 0; r -= 2) {
                if (AreAllCellsInRowToFill(r / 2, minCol, maxCol)) {
                    options.CanFillVertically = true;
                    options.MinRow = r;
                    for (int c = minCol / 2; c <= maxCol / 2; c++) if (SetCellHelper(r / 2, c, ii)) options.FillCounter++;
                } else {
                    break;
                }
            }
            for (int r = maxRow + 2; r <= RowDefinitions.Count; r += 2) {
                if (AreAllCellsInRowToFill(r / 2, minCol, maxCol)) {
                    options.CanFillVertically = true;
                    options.MaxRow = r;
                    for (int c = minCol / 2; c <= maxCol / 2; c++) if (SetCellHelper(r / 2, c, ii)) options.FillCounter++;
                } else {
                    break;
                }
            }
            // When growth is possible both ways, the full rectangle counts only if the horizontal
            // strips are gaps across the extended row range too. Example: a child in cell [0, 0]
            // with gaps at [0, 1], [1, 0] and [1, 1] reaches column 2 and row 2, the corner [1, 1]
            // is a gap, so CanFillRange is set and FillCounter ends at 3.
            if (options.CanFillHorizontally && options.CanFillVertically) {
                bool HCanFillRange = true;
                for (int c = minCol - 2; c >= options.MinColumn; c -= 2) {
                    if (!AreAllCellsInColumnToFill(c / 2, options.MinRow, options.MaxRow)) {
                        HCanFillRange = false;
                        break;
                    }
                }
                if (HCanFillRange) {
                    for (int c = maxCol + 2; c <= options.MaxColumn; c += 2) {
                        if (!AreAllCellsInColumnToFill(c / 2, options.MinRow, options.MaxRow)) {
                            HCanFillRange = false;
                            break;
                        }
                    }
                }
                if (HCanFillRange) {
                    options.CanFillRange = true;
                    for (int c = minCol - 2; c >= options.MinColumn; c -= 2) {
                        for (int r = options.MinRow / 2; r <= options.MaxRow / 2; r++) if (SetCellHelper(r, c / 2, ii)) options.FillCounter++;
                    }
                    for (int c = maxCol + 2; c <= options.MaxColumn; c += 2) {
                        for (int r = options.MinRow / 2; r <= options.MaxRow / 2; r++) if (SetCellHelper(r, c / 2, ii)) options.FillCounter++;
                    }
                }
            }
            return options;
        }

        /// <summary>
        /// Marks the child as a candidate for the gap cell and returns true only the first time, so
        /// FillCounter counts each cell once per child.
        /// </summary>
        private bool SetCellHelper(int rr, int cc, int child) {
            if (!CellHelpers[PointerMatrix[rr, cc]].Candidates[child]) {
                CellHelpers[PointerMatrix[rr, cc]].Candidates[child] = true;
                CellHelpers[PointerMatrix[rr, cc]].Count++;
                return true;
            } else return false;
        }

        /// <summary>
        /// Assigns gap cells to children until none remain. Each round first tries one child that
        /// can cover every remaining gap as a rectangle; if no cell has more than one candidate,
        /// every child takes its full option; otherwise single-candidate cells are given out, or
        /// else the first contested cell goes to its lowest-index candidate, and options are
        /// reassessed from the shrunken matrix.
        /// </summary>
        internal void ResolveFillPriority() {
            int remaining = CellHelpers.Count;
            while (remaining > 0) {
                bool noSingle = false;
                bool noSingleSolution = true;
                if (CoverAllWithSingleChild(remaining)) return;
                // If no cell has two candidates the options cannot conflict, so each child's full
                // option rectangle is written into TemporaryPlacement.
                foreach (BKGridCellHelper cell in CellHelpers) {
                    if (cell.Count > 1) {
                        noSingleSolution = false;
                        break;
                    }
                }
                if (noSingleSolution) {
                    int cIndex = -1;
                    foreach (BKChildGapFillOptions option in FillOptions) {
                        cIndex++;
                        TemporaryPlacement[cIndex, 0] = option.MinRow;
                        TemporaryPlacement[cIndex, 1] = option.MinColumn;
                        TemporaryPlacement[cIndex, 2] = option.MaxRow - option.MinRow + 1;
                        TemporaryPlacement[cIndex, 3] = option.MaxColumn - option.MinColumn + 1;
                    }
                    return;
                }
                // A cell only one child can reach goes to that child; the loop stops after the
                // first assignment that changes a placement, since the matrix has to be
                // reassessed.
                foreach (BKGridCellHelper cell in CellHelpers) {
                    if (cell.Count == 1) {
                        int c = 0;
                        for (; c < NonSplitters.Count; c++) if (cell.Candidates[c]) break;
                        UIElement child = NonSplitters[c];
                        if (ExpandCoverAreaToCell(child, c, cell, ref remaining)) {
                            noSingle = true;
                            break;
                        }
                    }
                }
                if (remaining == 0) return;
                if (noSingle) AssessGapFillers(); else {
                    // No uncontested cell changed anything: the first contested cell goes to its
                    // lowest-index candidate, so earlier children in NonSplitters win ties.
                    foreach (BKGridCellHelper cell in CellHelpers) {
                        if (cell.Count > 1) {
                            int minCandidate = -1;
                            for (int k = 0; k < NonSplitters.Count; k++) {
                                if (cell.Candidates[k]) {
                                    minCandidate = k;
                                    break;
                                }
                            }
                            UIElement child = NonSplitters[minCandidate];
                            if (ExpandCoverAreaToCell(child, minCandidate, cell, ref remaining)) {
                                break;
                            }
                        }
                    }
                    if (remaining > 0) AssessGapFillers(); else return;
                }
            }
        }


        /// <summary>
        /// Grows the candidate's temporary rectangle until it includes the cell, converting the
        /// cell back to grid indices with * 2, then clears every gap cell the new rectangle covers
        /// and lowers the remaining count. Returns false when the existing temporary rectangle
        /// already covers the cell. Example: a child at row 0 span 1 and a cell at matrix row 1
        /// (grid row 2) get span 2 + 1 - 0 = 3, covering rows 0 to 2.
        /// </summary>
        internal bool ExpandCoverAreaToCell(UIElement child, int candidate, BKGridCellHelper cell, ref int remainingToFill) {
            int initialRow, initialCol, rowSpan, colSpan;
            bool needsChanges = true;
            if (TemporaryPlacement[candidate, 2] == 0 && TemporaryPlacement[candidate, 3] == 0) {
                initialRow = GetInitialRow(child);
                initialCol = GetInitialColumn(child);
                rowSpan = GetInitialRowSpan(child);
                colSpan = GetInitialColumnSpan(child);
            } else {
                initialRow = TemporaryPlacement[candidate, 0];
                initialCol = TemporaryPlacement[candidate, 1];
                rowSpan = TemporaryPlacement[candidate, 2];
                colSpan = TemporaryPlacement[candidate, 3];
                if (cell.Row * 2 >= initialRow && cell.Row * 2 < initialRow + rowSpan && cell.Column * 2 >= initialCol && cell.Column * 2 < initialCol + colSpan) needsChanges = false;
            }
            if (needsChanges) {
                int cellRow = cell.Row * 2;
                int cellCol = cell.Column * 2;
                // On each axis the cell may lie before the rectangle (start moves back, span
                // grows), inside it (unchanged) or after it (span extends to the cell).
                if (cellRow < initialRow) {
                    TemporaryPlacement[candidate, 0] = cellRow;
                    TemporaryPlacement[candidate, 2] = initialRow + rowSpan - cellRow;
                } else if (cellRow >= initialRow && cellRow < initialRow + rowSpan) {
                    TemporaryPlacement[candidate, 0] = initialRow;
                    TemporaryPlacement[candidate, 2] = rowSpan;
                } else {
                    TemporaryPlacement[candidate, 0] = initialRow;
                    TemporaryPlacement[candidate, 2] = cellRow + 1 - initialRow;
                }
                if (cellCol < initialCol) {
                    TemporaryPlacement[candidate, 1] = cellCol;
                    TemporaryPlacement[candidate, 3] = initialCol + colSpan - cellCol;
                } else if (cellCol >= initialCol && cellCol < initialCol + colSpan) {
                    TemporaryPlacement[candidate, 1] = initialCol;
                    TemporaryPlacement[candidate, 3] = colSpan;
                } else {
                    TemporaryPlacement[candidate, 1] = initialCol;
                    TemporaryPlacement[candidate, 3] = cellCol + 1 - initialCol;
                }
                for (int r = TemporaryPlacement[candidate, 0]; r < TemporaryPlacement[candidate, 0] + TemporaryPlacement[candidate, 2]; r += 2) {
                    for (int c = TemporaryPlacement[candidate, 1]; c < TemporaryPlacement[candidate, 1] + TemporaryPlacement[candidate, 3]; c += 2) {
                        if (GapMatrix[r / 2, c / 2]) {
                            GapMatrix[r / 2, c / 2] = false;
                            remainingToFill--;
                        }
                    }
                }
                return true;
            } else return false;
        }

        /// <summary>
        /// Succeeds when exactly one option claims as many cells as remain and forms a rectangle:
        /// either the full range or growth along one axis only. achild stops counting at the first
        /// match, so it holds that option's index.
        /// </summary>
        internal bool CoverAllWithSingleChild(int remaining) {
            int count = 0;
            BKChildGapFillOptions foundSingle = null;
            int achild = -1;
            foreach (BKChildGapFillOptions option in FillOptions) {
                if (count < 1) achild++;
                if (option.FillCounter == remaining && (option.CanFillRange || option.CanFillHorizontally != option.CanFillVertically)) {
                    count++;
                    if (count == 1) foundSingle = option;
                }
            }
            if (count == 1 && achild >= 0) {
                TemporaryPlacement[achild, 0] = foundSingle.MinRow;
                TemporaryPlacement[achild, 1] = foundSingle.MinColumn;
                TemporaryPlacement[achild, 2] = foundSingle.MaxRow - foundSingle.MinRow + 1;
                TemporaryPlacement[achild, 3] = foundSingle.MaxColumn - foundSingle.MinColumn + 1;
                return true;
            } else return false;
        }

        /// <summary>
        /// Checks the matrix column over the grid row range, converting each row with / 2.
        /// </summary>
        internal bool AreAllCellsInColumnToFill(int cc, int rowStart, int rowEnd) {
            for (int r = rowStart / 2; r <= rowEnd / 2; r++) if (!GapMatrix[r, cc]) return false;
            return true;
        }

        /// <summary>
        /// Checks the matrix row over the grid column range, converting each column with / 2.
        /// </summary>
        internal bool AreAllCellsInRowToFill(int rr, int columnStart, int columnEnd) {
            for (int c = columnStart / 2; c <= columnEnd / 2; c++) if (!GapMatrix[rr, c]) return false;
            return true;
        }

        /// <summary>
        /// Numbers the gap cells row by row, creating one helper per gap with an empty candidate
        /// flag per NonSplitters entry, sets PointerMatrix to -1 for the rest, then rebuilds
        /// FillOptions in NonSplitters order so each option's index matches its child and its
        /// TemporaryPlacement row.
        /// </summary>
        internal void AssessGapFillers() {
            int count = -1;
            CellHelpers.Clear();
            for (int r = 0; r < GapMatrix.GetLength(0); r++) {
                for (int c = 0; c < GapMatrix.GetLength(1); c++) {
                    if (GapMatrix[r, c]) {
                        count++;
                        PointerMatrix[r, c] = count;
                        CellHelpers.Add(new BKGridCellHelper() { Column = c, Row = r, Candidates = new bool[NonSplitters.Count] });
                    } else {
                        PointerMatrix[r, c] = -1;
                    }
                }
            }
            int i = -1;
            FillOptions.Clear();
            foreach (UIElement child in NonSplitters) {
                i++;
                FillOptions.Add(AssessChildOptions(child, i));
            }
        }

        #endregion

        #endregion
    }
}
