/*
 * Implements an expander-based panel that can collapse into a grid row or column, maximize, close,
 * be dragged inside a display grid, and be torn off into its own chromeless window and docked
 * back. Most of its state lives in dependency properties. The template's header, title and button
 * parts are looked up when the template is applied; the mouse handlers use them to record where a
 * press landed and start a drag-and-drop once the pointer has moved far enough. Undocking removes
 * the panel, or the ContentPresenter wrapping it, from its grid, hosts it in a new window and
 * subscribes to grid and window events; each of those handlers ends in DockAgain, which
 * unsubscribes the same events and re-adds the element. On load the panel works out what kind of
 * host it sits in and may bind itself to a grid row or column, whose expanded state then follows
 * the panel's.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace PRIROLOR.Platform.Presentation.WPFStyles {
    /// <summary>
    /// Because the static constructor overrides IsExpanded to default to true, a new panel starts
    /// expanded, and OnIsExpandedPropertyChanged keeps IsCollapsed as its opposite.
    /// </summary>
    public class BKPanelBase : Expander {
        #region Fields

        /// <summary>
        /// Template parts are fetched in OnApplyTemplate with "as", so each stays null when the
        /// template lacks the part or it has another type. Code reading them checks for null first.
        /// partTitle is only read in OnMouseMove after isMouseInTitle was set, which itself
        /// requires a non-null partTitle.
        /// </summary>
        private BKPanelButtonBase partCloseButton;
        private Button partRestoreButton;
        private Button partUndockButton;
        private ContentPresenter partHeader;
        private System.Windows.Shapes.Rectangle partHeaderBackground;
        private Border partTitle;

        /// <summary>
        /// Hit flags for the last press, telling whether pointMouseDown was measured against the
        /// header presenter or the title border. OnMouseUp clears them, and so does IsDragging
        /// turning false.
        /// </summary>
        private bool isMouseInHeader = false;
        private bool isMouseInTitle = false;
        /// <summary>
        /// Set by OnMouseDown when a drag may start. OnMouseMove does nothing while it is false. A
        /// double-click, a mouse-up and the end of a drag clear it.
        /// </summary>
        private bool isPotentialDragDrop = false;
        private bool isDragging = false;
        /// <summary>
        /// Press position in the coordinate space of whichever element was hit, so OnMouseMove must
        /// measure the current position against that same element to get a meaningful distance.
        /// </summary>
        private Point pointMouseDown;
        /// <summary>
        /// Header appearance captured by UndockPanel before it swaps Floating for Merged, and
        /// written back by DockAgain.
        /// </summary>
        private BKPanelHeaderAppearance dockedHeaderAppearance;

        #endregion

        #region Dependency Properties

        /// <summary>
        /// Accepts only null, a BKRowDefinition or a BKColumnDefinition. OnAssociatePropertyChanged
        /// throws for any other value and wires the expanded-state bindings for the two accepted
        /// kinds.
        /// </summary>
        public static readonly DependencyProperty AssociateProperty = DependencyProperty.Register("Associate", typeof(object), typeof(BKPanelBase), new FrameworkPropertyMetadata(null, OnAssociatePropertyChanged));
        /// <summary>
        /// Read on load: when true and the panel sits directly in a main window whose main toolbar
        /// height is not zero, the header appearance is switched to Floating.
        /// </summary>
        public static readonly DependencyProperty AutoAppearanceProperty = DependencyProperty.Register("AutoAppearance", typeof(bool), typeof(BKPanelBase), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public static readonly DependencyProperty CanUserRelocateProperty = DependencyProperty.Register("CanUserRelocate", typeof(bool), typeof(BKPanelBase), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public static readonly DependencyProperty CanCloseProperty = DependencyProperty.Register("CanClose", typeof(bool), typeof(BKPanelBase), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        /// <summary>
        /// Changing this after load re-runs AssociateColumnOrRow, which may bind or unbind
        /// Associate.
        /// </summary>
        public static readonly DependencyProperty CanCollapseProperty = DependencyProperty.Register("CanCollapse", typeof(bool), typeof(BKPanelBase), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnCanCollapsePropertyChanged));
        public static readonly DependencyProperty CanMaximizeProperty = DependencyProperty.Register("CanMaximize", typeof(bool), typeof(BKPanelBase), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public static readonly DependencyProperty CanUndockProperty = DependencyProperty.Register("CanUndock", typeof(bool), typeof(BKPanelBase), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public static readonly DependencyProperty CollapsedTitleProperty = DependencyProperty.Register("CollapsedTitle", typeof(string), typeof(BKPanelBase), new FrameworkPropertyMetadata(""));
        public static readonly DependencyProperty CanUserCloseProperty = DependencyProperty.Register("CanUserClose", typeof(bool), typeof(BKPanelBase), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public static readonly DependencyProperty CanUserUndockProperty = DependencyProperty.Register("CanUserUndock", typeof(bool), typeof(BKPanelBase), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public static readonly DependencyProperty HasFlexibleHeaderProperty = DependencyProperty.Register("HasFlexibleHeader", typeof(bool), typeof(BKPanelBase), new PropertyMetadata(false));
        internal static readonly DependencyProperty HasTitleProperty = DependencyProperty.Register("HasTitle", typeof(bool), typeof(BKPanelBase), new PropertyMetadata(false));
        /// <summary>
        /// Registered as attached and inheriting, so a value set on a container reaches nested
        /// panels through the tree. Each change of a panel's effective value raises
        /// HeaderAppearanceChanged on that panel.
        /// </summary>
        public static readonly DependencyProperty HeaderAppearanceProperty = DependencyProperty.RegisterAttached("HeaderAppearance", typeof(BKPanelHeaderAppearance), typeof(BKPanelBase), new FrameworkPropertyMetadata(BKPanelHeaderAppearance.Distinguished, FrameworkPropertyMetadataOptions.Inherits | FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnHeaderAppearancePropertyChanged));
        /// <summary>
        /// The default brush is looked up once, when the type is initialised. Without a current
        /// Application the default is null, and it is also null when no "SidePanelBackground"
        /// resource can be found at that moment.
        /// </summary>
        public static readonly DependencyProperty HeaderBackgroundProperty = DependencyProperty.Register("HeaderBackground", typeof(Brush), typeof(BKPanelBase), new PropertyMetadata(Application.Current?.TryFindResource("SidePanelBackground")));
        public static readonly DependencyProperty HideContentWhileMainMenuIsOpenProperty = DependencyProperty.Register("HideContentWhileMainMenuIsOpen", typeof(bool), typeof(BKPanelBase), new PropertyMetadata(false));
        internal static readonly DependencyProperty HideHeaderContentOnCollappseProperty = DependencyProperty.Register("HideHeaderContentOnCollappse", typeof(bool), typeof(BKPanelBase), new PropertyMetadata(true));
        /// <summary>
        /// Defaults to Window; the Loaded handler switches it to Panel or MainWindow depending on
        /// the nearest host found in the visual tree.
        /// </summary>
        internal static readonly DependencyProperty HostProperty = DependencyProperty.Register("Host", typeof(BKTabControlHost), typeof(BKPanelBase), new PropertyMetadata(BKTabControlHost.Window));
        internal static readonly DependencyProperty HostingWindowProperty = DependencyProperty.Register("HostingWindow", typeof(BKWindowBase), typeof(BKPanelBase), new PropertyMetadata(null));
        /// <summary>
        /// Window hosting the panel while it is torn off. UndockPanel sets it and DockAgain clears
        /// it. The host event handlers use it both as the window to act on and to ignore events
        /// from any other window.
        /// </summary>
        internal static readonly DependencyProperty HostWhileTornOffProperty = DependencyProperty.Register("HostWhileTornOff", typeof(BKWindowBase), typeof(BKPanelBase), new PropertyMetadata(null));
        public static readonly DependencyProperty IsClosingProperty = DependencyProperty.Register("IsClosing", typeof(bool), typeof(BKPanelBase), new PropertyMetadata(false));
        public static readonly DependencyProperty IsCollapsedProperty = DependencyProperty.Register("IsCollapsed", typeof(bool), typeof(BKPanelBase), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public static readonly DependencyProperty IsCollapsibleProperty = DependencyProperty.Register("IsCollapsible", typeof(bool), typeof(BKPanelBase), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public static readonly DependencyProperty IsDockedProperty = DependencyProperty.Register("IsDocked", typeof(bool), typeof(BKPanelBase), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public static readonly DependencyProperty IsDockingProperty = DependencyProperty.Register("IsDocking", typeof(bool), typeof(BKPanelBase), new FrameworkPropertyMetadata(false));
        /// <summary>
        /// Its change callback clears the press and drag flags once dragging ends, so the next
        /// mouse move cannot restart a drag from a stale press.
        /// </summary>
        internal static readonly DependencyProperty IsDraggingProperty = DependencyProperty.Register("IsDragging", typeof(bool), typeof(BKPanelBase), new PropertyMetadata(false, OnIsDraggingPropertyChanged));
        public static readonly DependencyProperty IsInvertedProperty = DependencyProperty.Register("IsInverted", typeof(bool), typeof(BKPanelBase), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        internal static readonly DependencyProperty IsKeyboardFocusWithinThisPanelProperty = DependencyProperty.Register("IsKeyboardFocusWithinThisPanel", typeof(bool), typeof(BKPanelBase), new PropertyMetadata(false));
        public static readonly DependencyProperty IsSidePanelProperty = DependencyProperty.Register("IsSidePanel", typeof(bool), typeof(BKPanelBase), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public static readonly DependencyProperty IsUndockingProperty = DependencyProperty.Register("IsUndocking", typeof(bool), typeof(BKPanelBase), new FrameworkPropertyMetadata(false));
        public static readonly DependencyProperty MenuProperty = DependencyProperty.Register("Menu", typeof(BKPanelMenu), typeof(BKPanelBase), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public static readonly DependencyProperty MinWidthToShowTitleInMenuProperty = DependencyProperty.Register("MinWidthToShowTitleInMenu", typeof(double), typeof(BKPanelBase), new PropertyMetadata(0.0));
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register("Title", typeof(string), typeof(BKPanelBase), new FrameworkPropertyMetadata("", OnTitlePropertyChanged));
        /// <summary>
        /// Torn-off size and position. A width or height of 0 means not known yet, and UndockPanel
        /// fills it from the docked ActualWidth or ActualHeight. A negative left or top, such as
        /// the default -1, makes UndockPanel centre the window on its screen.
        /// </summary>
        public static readonly DependencyProperty PersistedTornOffHeightProperty = DependencyProperty.Register("PersistedTornOffHeight", typeof(double), typeof(BKPanelBase), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnPersistedTornOffHeightPropertyChanged));
        public static readonly DependencyProperty PersistedTornOffLeftProperty = DependencyProperty.Register("PersistedTornOffLeft", typeof(double), typeof(BKPanelBase), new FrameworkPropertyMetadata(-1.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public static readonly DependencyProperty PersistedTornOffTopProperty = DependencyProperty.Register("PersistedTornOffTop", typeof(double), typeof(BKPanelBase), new FrameworkPropertyMetadata(-1.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public static readonly DependencyProperty PersistedTornOffScreenProperty = DependencyProperty.Register("PersistedTornOffScreen", typeof(BKScreen), typeof(BKPanelBase), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public static readonly DependencyProperty PersistedTornOffWidthProperty = DependencyProperty.Register("PersistedTornOffWidth", typeof(double), typeof(BKPanelBase), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnPersistedTornOffWidthPropertyChanged));
        public static readonly DependencyProperty PersistedHeightProperty = DependencyProperty.Register("PersistedHeight", typeof(double), typeof(BKPanelBase), new FrameworkPropertyMetadata(250.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public static readonly DependencyProperty PersistedWidthProperty = DependencyProperty.Register("PersistedWidth", typeof(double), typeof(BKPanelBase), new FrameworkPropertyMetadata(250.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public static readonly DependencyProperty ShowPropertiesProperty = DependencyProperty.Register("ShowProperties", typeof(bool), typeof(BKPanelBase), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public static readonly DependencyProperty CollapseDirectionProperty = DependencyProperty.Register("CollapseDirection", typeof(Orientation), typeof(BKPanelBase), new FrameworkPropertyMetadata(Orientation.Vertical));
        public static readonly DependencyProperty DockOnHostGoingInvisibleProperty = DependencyProperty.Register("DockOnHostGoingInvisible", typeof(bool), typeof(BKPanelBase), new FrameworkPropertyMetadata(true));
        public static readonly DependencyProperty BlockWhileHostIsUnaccessibleProperty = DependencyProperty.Register("BlockWhileHostIsUnaccessible", typeof(bool), typeof(BKPanelBase), new FrameworkPropertyMetadata(true));
        public static readonly DependencyProperty MaximizeDirectionProperty = DependencyProperty.Register("MaximizeDirection", typeof(BKPanelMaximizeDirection), typeof(BKPanelBase), new FrameworkPropertyMetadata(BKPanelMaximizeDirection.Both));
        public static readonly DependencyProperty IsMaximizedProperty = DependencyProperty.Register("IsMaximized", typeof(bool), typeof(BKPanelBase), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnIsMaximizedPropertyChanged));
        /// <summary>
        /// Shares BKGridBase's property and inherits, so a grid's setting reaches the panels inside
        /// it. With UserControlled, the undock button only raises the Undock event and does not
        /// tear the panel off.
        /// </summary>
        public static readonly DependencyProperty UndockHandlingProperty = BKGridBase.UndockHandlingProperty.AddOwner(typeof(BKPanelBase), new FrameworkPropertyMetadata(BKUndockHandling.Manual, FrameworkPropertyMetadataOptions.Inherits));
        public static readonly DependencyProperty HideAllWhileMaximizedInOneDirectionProperty = DependencyProperty.Register("HideAllWhileMaximizedInOneDirection", typeof(bool), typeof(BKPanelBase), new PropertyMetadata(false, null));
        /// <summary>
        /// These three share the owning window types' properties and inherit, so a panel picks up
        /// the value set on its window unless the value is set locally.
        /// </summary>
        public static readonly DependencyProperty ThemeBackgroundProperty = BKWindowBase.ThemeBackgroundProperty.AddOwner(typeof(BKPanelBase), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));
        public static readonly DependencyProperty VerticalTextRunDirectionProperty = BKWindowBase.VerticalTextRunDirectionProperty.AddOwner(typeof(BKPanelBase), new FrameworkPropertyMetadata(BKVerticalTextRunDirection.TopToBottom, FrameworkPropertyMetadataOptions.Inherits | FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public static readonly DependencyProperty IsMainMenuOpenProperty = BKMainWindow.IsMainMenuOpenProperty.AddOwner(typeof(BKPanelBase), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

        #endregion

        #region Events

        /// <summary>
        /// All six events bubble, so a containing grid or window can handle them for every panel
        /// below it. Close comes from the close button, Undock from the undock button before any
        /// automatic tear-off, and Dock from DockAgain. Maximized and Restored come from
        /// IsMaximized changes, and HeaderAppearanceChanged from header appearance changes.
        /// </summary>
        public event RoutedEventHandler Close {
            add { AddHandler(CloseEvent, value); }
            remove { RemoveHandler(CloseEvent, value); }
        }
        public static readonly RoutedEvent CloseEvent = EventManager.RegisterRoutedEvent("Close", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(BKPanelBase));

        public event RoutedEventHandler Dock {
            add { AddHandler(DockEvent, value); }
            remove { RemoveHandler(DockEvent, value); }
        }
        public static readonly RoutedEvent DockEvent = EventManager.RegisterRoutedEvent("Dock", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(BKPanelBase));

        public event RoutedEventHandler Maximized {
            add { AddHandler(MaximizedEvent, value); }
            remove { RemoveHandler(MaximizedEvent, value); }
        }
        public static readonly RoutedEvent MaximizedEvent = EventManager.RegisterRoutedEvent("Maximized", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(BKPanelBase));

        public event RoutedEventHandler HeaderAppearanceChanged {
            add { AddHandler(HeaderAppearanceChangedEvent, value); }
            remove { RemoveHandler(HeaderAppearanceChangedEvent, value); }
        }
        public static readonly RoutedEvent HeaderAppearanceChangedEvent = EventManager.RegisterRoutedEvent("HeaderAppearanceChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(BKPanelBase));

        public event RoutedEventHandler Restored {
            add { AddHandler(RestoredEvent, value); }
            remove { RemoveHandler(RestoredEvent, value); }
        }
        public static readonly RoutedEvent RestoredEvent = EventManager.RegisterRoutedEvent("Restored", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(BKPanelBase));

        public event RoutedEventHandler Undock {
            add { AddHandler(UndockEvent, value); }
            remove { RemoveHandler(UndockEvent, value); }
        }
        public static readonly RoutedEvent UndockEvent = EventManager.RegisterRoutedEvent("Undock", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(BKPanelBase));

        #endregion

        #region Constructors

        /// <summary>
        /// Subscribes through WeakEventManager, which resolves the event by its name string, so the
        /// names must match the CLR events MouseDown and Loaded exactly.
        /// </summary>
        public BKPanelBase() {
            WeakEventManager<BKPanelBase, MouseButtonEventArgs>.AddHandler(this, "MouseDown", BKPanelBase_MouseDown);
            WeakEventManager<BKPanelBase, RoutedEventArgs>.AddHandler(this, "Loaded", BKPanelBase_Loaded);
        }

        /// <summary>
        /// Focusable is forced on so that BKPanelBase_MouseDown can move keyboard focus to the
        /// panel. IsExpanded defaults to expanded and binds two-way, and its callback keeps
        /// IsCollapsed in sync. The default style key lets the theme's BKPanelBase style apply.
        /// </summary>
        static BKPanelBase() {
            FocusableProperty.OverrideMetadata(typeof(BKPanelBase), new FrameworkPropertyMetadata(true));
            IsExpandedProperty.OverrideMetadata(typeof(BKPanelBase), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnIsExpandedPropertyChanged));
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKPanelBase), new FrameworkPropertyMetadata(typeof(BKPanelBase)));
        }

        #endregion

        #region Overrides

        /// <summary>
        /// Re-reads every template part each time a template is applied and hooks the three
        /// buttons' Click events through WeakEventManager; a missing part stays null and gets no
        /// handler.
        /// </summary>
        public override void OnApplyTemplate() {
            base.OnApplyTemplate();
            partCloseButton = GetTemplateChild("PART_CloseButton") as BKPanelButtonBase;
            partRestoreButton = GetTemplateChild("PART_RestoreButton") as Button;
            partUndockButton = GetTemplateChild("PART_UndockButton") as Button;
            partHeader = GetTemplateChild("PART_Header") as ContentPresenter;
            partHeaderBackground = GetTemplateChild("PART_HeaderBackground") as System.Windows.Shapes.Rectangle;
            partTitle = GetTemplateChild("PART_TitleBorder") as Border;

            if (partCloseButton != null) WeakEventManager<Button, RoutedEventArgs>.AddHandler(partCloseButton, "Click", Part_CloseButton_Click);
            if (partRestoreButton != null) WeakEventManager<Button, RoutedEventArgs>.AddHandler(partRestoreButton, "Click", Part_RestoreButton_Click);
            if (partUndockButton != null) WeakEventManager<Button, RoutedEventArgs>.AddHandler(partUndockButton, "Click", Part_UndockButton_Click);
        }

        #endregion

        #region Properties

        public object Associate {
            get { return GetValue(AssociateProperty); }
            set { SetValue(AssociateProperty, value); }
        }
        /// <summary>
        /// Moves the two bindings from the old definition to the new one. For a row the panel
        /// collapses vertically, for a column horizontally. In both cases the definition's
        /// IsExpanded is bound two-way to the panel's IsExpanded, and the panel's IsCollapsible is
        /// bound to the definition's IsCollapsible. Example: after associating RowDefinitions[1],
        /// collapsing the panel sets that row's IsExpanded to false as well.
        /// </summary>
        private static void OnAssociatePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            var panel = d as BKPanelBase;

            // Break the current Binding 
            if (e.OldValue != null && e.OldValue is BKRowDefinition) {
                // Clearing the definition's binding detaches the old row or column. Clearing the
                // panel's IsCollapsible binding lets that property fall back to its default or
                // style value.
                BindingOperations.ClearBinding((BKRowDefinition)e.OldValue, BKRowDefinition.IsExpandedProperty);
                BindingOperations.ClearBinding(panel, IsCollapsibleProperty);
            } else if (e.OldValue != null && e.OldValue is BKColumnDefinition) {
                BindingOperations.ClearBinding((BKColumnDefinition)e.OldValue, BKColumnDefinition.IsExpandedProperty);
                BindingOperations.ClearBinding(panel, IsCollapsibleProperty);
            }

            // Create new Binding to the new value (if any)
            if (e.NewValue is BKRowDefinition) {
                panel.CollapseDirection = Orientation.Vertical;
                
                // The binding targets the definition and uses the panel as source, two-way, so
                // whichever side changes IsExpanded, the other follows.
                Binding myBinding = new Binding {
                    Source = panel,
                    Path = new PropertyPath("IsExpanded"),
                    Mode = BindingMode.TwoWay
                };
                ((BKRowDefinition)e.NewValue).SetBinding(BKRowDefinition.IsExpandedProperty, myBinding);

                // Here the direction is reversed: the definition is the source and the panel's
                // IsCollapsible is the target.
                Binding myBinding2 = new Binding {
                    Source = (BKRowDefinition)e.NewValue,
                    Path = new PropertyPath("IsCollapsible")
                };
                panel.SetBinding(IsCollapsibleProperty, myBinding2);
            } else if (e.NewValue is BKColumnDefinition) {
                panel.CollapseDirection = Orientation.Horizontal;

                Binding myBinding = new Binding {
                    Source = panel,
                    Path = new PropertyPath("IsExpanded"),
                    Mode = BindingMode.TwoWay
                };
                ((BKColumnDefinition)e.NewValue).SetBinding(BKColumnDefinition.IsExpandedProperty, myBinding);

                Binding myBinding2 = new Binding {
                    Source = (BKColumnDefinition)e.NewValue,
                    Path = new PropertyPath("IsCollapsible")
                };
                panel.SetBinding(IsCollapsibleProperty, myBinding2);
            } else if (e.NewValue != null) throw new Exception("The associate of a BKPanelBase can only be of type null, BKColumnDefinition or BKRowDefinition.");
        }

        public bool AutoAppearance {
            get { return (bool) GetValue(AutoAppearanceProperty); }
            set { SetValue(AutoAppearanceProperty, value); }
        }

        public bool CanUserRelocate {
            get { return (bool)GetValue(CanUserRelocateProperty); }
            set { SetValue(CanUserRelocateProperty, value); }
        }

        public bool CanClose {
            get { return (bool) GetValue(CanCloseProperty); }
            set { SetValue(CanCloseProperty, value); }
        }
        
        public bool CanCollapse {
            get { return (bool) GetValue(CanCollapseProperty); }
            set { SetValue(CanCollapseProperty, value); }
        }
        /// <summary>
        /// Only acts once loaded, because the Loaded handler performs the first association itself.
        /// </summary>
        private static void OnCanCollapsePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            var panel = d as BKPanelBase;
            if (panel != null && panel.IsLoaded) {
                panel.AssociateColumnOrRow();
            }
        }

        public bool CanMaximize {
            get { return (bool) GetValue(CanMaximizeProperty); }
            set { SetValue(CanMaximizeProperty, value); }
        }

        public bool CanUndock {
            get { return (bool) GetValue(CanUndockProperty); }
            set { SetValue(CanUndockProperty, value); }
        }

        public string CollapsedTitle {
            get { return (string) GetValue(CollapsedTitleProperty); }
            set { SetValue(CollapsedTitleProperty, value); }
        }

        public bool CanUserClose {
            get { return (bool)GetValue(CanUserCloseProperty); }
            internal set { SetValue(CanUserCloseProperty, value); }
        }

        public bool CanUserUndock {
            get { return (bool) GetValue(CanUserUndockProperty); }
            internal set { SetValue(CanUserUndockProperty, value); }
        }

        public bool HasFlexibleHeader {
            get { return (bool) GetValue(HasFlexibleHeaderProperty); }
	        set { SetValue(HasFlexibleHeaderProperty, value); }
        }

        internal bool HasTitle {
            get { return (bool) GetValue(HasTitleProperty); }
	        set { SetValue(HasTitleProperty, value); }
        }

        /// <summary>
        /// Because the property inherits, a single change on an ancestor can raise this event on
        /// many panels, each with itself as the source.
        /// </summary>
        private static void OnHeaderAppearancePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            var panelBase = d as BKPanelBase;
            if (panelBase != null) {
                panelBase.RaiseEvent(new RoutedEventArgs(HeaderAppearanceChangedEvent, panelBase));
            }
        }

        /// <summary>
        /// Static accessors for the attached form, usable on any DependencyObject, so a container
        /// can set the appearance for the panels below it.
        /// </summary>
        public static BKPanelHeaderAppearance GetHeaderAppearance(DependencyObject target) { return (BKPanelHeaderAppearance)target.GetValue(HeaderAppearanceProperty); }
        public static void SetHeaderAppearance(DependencyObject target, BKPanelHeaderAppearance value) { target.SetValue(HeaderAppearanceProperty, value); }
        public BKPanelHeaderAppearance HeaderAppearance {
            get { return (BKPanelHeaderAppearance) GetValue(HeaderAppearanceProperty); }
            set { SetValue(HeaderAppearanceProperty, value); }
        }

        public Brush HeaderBackground {
            get { return (Brush) GetValue(HeaderBackgroundProperty); }
            set { SetValue(HeaderBackgroundProperty, value); }
        }

        public bool HideContentWhileMainMenuIsOpen {
            get { return (bool)GetValue(HideContentWhileMainMenuIsOpenProperty); }
	        set { SetValue(HideContentWhileMainMenuIsOpenProperty, value); }
        }

        internal bool HideHeaderContentOnCollappse {
            get { return (bool) GetValue(HideHeaderContentOnCollappseProperty); }
            set { SetValue(HideHeaderContentOnCollappseProperty, value); }
        }

        internal BKTabControlHost Host {
            get { return (BKTabControlHost) GetValue(HostProperty); }
            set { SetValue(HostProperty, value); }
        }

        internal BKWindowBase HostingWindow {
            get { return (BKWindowBase) GetValue(HostingWindowProperty); }
            set { SetValue(HostingWindowProperty, value); }
        }

        internal BKWindowBase HostWhileTornOff {
            get { return (BKWindowBase) GetValue(HostWhileTornOffProperty); }
            set { SetValue(HostWhileTornOffProperty, value); }
        }

        /// <summary>
        /// The close button handler sets this to true before raising Close.
        /// </summary>
        public bool IsClosing {
            get { return (bool)GetValue(IsClosingProperty); }
	        internal set { SetValue(IsClosingProperty, value); }
        }

        public bool IsCollapsed {
            get { return (bool) GetValue(IsCollapsedProperty); }
	        set { SetValue(IsCollapsedProperty, value); }
        }

        public bool IsCollapsible {
            get { return (bool) GetValue(IsCollapsibleProperty); }
            set { SetValue(IsCollapsibleProperty, value); }
        }

        /// <summary>
        /// True while the panel sits in its grid. UndockPanel sets it to false after showing the
        /// window and DockAgain sets it back to true. While it is false, OnRenderSizeChanged and
        /// the torn-off size callbacks resize the hosting window.
        /// </summary>
        public bool IsDocked {
            get { return (bool) GetValue(IsDockedProperty); }
            set { SetValue(IsDockedProperty, value); }
        }

        /// <summary>
        /// Set by DockAgain. DockedHost_Unloaded in a nested torn-off panel reads it on its
        /// enclosing panel and clears it, so a grid unloaded while that panel docks back does not
        /// make the nested panel dock too.
        /// </summary>
        public bool IsDocking {
            get { return (bool) GetValue(IsDockingProperty); }
            internal set { SetValue(IsDockingProperty, value); }
        }
        
        /// <summary>
        /// Setting it to false from any caller also clears the pending press state through its
        /// change callback.
        /// </summary>
        public bool IsDragging {
            get { return (bool) GetValue(IsDraggingProperty); }
            set { SetValue(IsDraggingProperty, value); }
        }
        private static void OnIsDraggingPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            var panelBase = d as BKPanelBase;
            if (panelBase != null && !(bool) e.NewValue) {
                panelBase.isPotentialDragDrop = false;
                panelBase.isMouseInHeader = false;
                panelBase.isMouseInTitle = false;
            }
        }

	    /// <summary>
	    /// Keeps IsCollapsed equal to the negation of IsExpanded. The link runs one way only,
	    /// because IsCollapsed has no callback: setting IsCollapsed alone leaves IsExpanded
	    /// untouched.
	    /// </summary>
	    private static void OnIsExpandedPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            var panel = d as BKPanelBase;
            if (panel != null) panel.IsCollapsed = !(bool) e.NewValue;
        }

        public bool IsInverted {
            get { return (bool) GetValue(IsInvertedProperty); }
            set { SetValue(IsInvertedProperty, value); }
        }

        internal bool IsKeyboardFocusWithinThisPanel {
            get { return (bool) GetValue(IsKeyboardFocusWithinThisPanelProperty); }
            set { SetValue(IsKeyboardFocusWithinThisPanelProperty, value); }
        }

        public bool IsSidePanel {
            get { return (bool) GetValue(IsSidePanelProperty); }
            set { SetValue(IsSidePanelProperty, value); }
        }

        /// <summary>
        /// UndockPanel holds this true from removing the element until the new window is shown.
        /// Nested torn-off panels check it in DockedHost_Unloaded, so the unload caused by this
        /// panel leaving its grid does not dock them back.
        /// </summary>
        public bool IsUndocking {
            get { return (bool) GetValue(IsUndockingProperty); }
            internal set { SetValue(IsUndockingProperty, value); }
        }

        public BKPanelMenu Menu {
            get { return (BKPanelMenu) GetValue(MenuProperty); }
            set { SetValue(MenuProperty, value); }
        }

        public double MinWidthToShowTitleInMenu {
            get { return (double) GetValue(MinWidthToShowTitleInMenuProperty); }
            set { SetValue(MinWidthToShowTitleInMenuProperty, value); }
        }

        public string Title {
            get { return (string) GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }
        /// <summary>
        /// HasTitle follows whether the title is non-empty: "" gives false and any other string
        /// gives true; a null title leaves HasTitle as it was.
        /// </summary>
        private static void OnTitlePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            var panel = (BKPanelBase)d;
            var newTitle = (string) e.NewValue;
            if (panel != null && newTitle != null) panel.HasTitle = newTitle.Length != 0;
        }

        /// <summary>
        /// Applies a new torn-off height to the hosting window while the panel is undocked and the
        /// window is not maximized. It adds 2, the same margin UndockPanel uses when sizing the
        /// window. Example: a height of 300 makes the window 302 high. Negative values and changes
        /// made while docked are ignored.
        /// </summary>
        private static void OnPersistedTornOffHeightPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            var panel = d as BKPanelBase;
            if (panel != null) {
                object newValue = e.NewValue;
                if (newValue is double) {
                    var height = (double) newValue;
                    if (height >= 0 && !panel.IsDocked) {
                        var w = panel.HostWhileTornOff;
                        if (w != null && w.WindowState != WindowState.Maximized) w.Height = height + 2;
                    }
                }
            }
        }
        public double PersistedTornOffHeight {
            get { return (double) GetValue(PersistedTornOffHeightProperty); }
            set { SetValue(PersistedTornOffHeightProperty, value); }
        }

        public double PersistedTornOffLeft {
            get { return (double) GetValue(PersistedTornOffLeftProperty); }
            set { SetValue(PersistedTornOffLeftProperty, value); }
        }

        public double PersistedTornOffTop {
            get { return (double) GetValue(PersistedTornOffTopProperty); }
            set { SetValue(PersistedTornOffTopProperty, value); }
        }

        public BKScreen PersistedTornOffScreen {
            get { return (BKScreen) GetValue(PersistedTornOffScreenProperty); }
            set { SetValue(PersistedTornOffScreenProperty, value); }
        }

        /// <summary>
        /// Width counterpart of the height callback, with the same docked, maximized and
        /// negative-value conditions: a width of 400 gives a window 402 wide.
        /// </summary>
        private static void OnPersistedTornOffWidthPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            var panel = d as BKPanelBase;
            if (panel != null) {
                object newValue = e.NewValue;
                if (newValue is double) {
                    var width = (double) newValue;
                    if (width >= 0 && !panel.IsDocked) {
                        var w = panel.HostWhileTornOff;
                        if (w != null && w.WindowState != WindowState.Maximized) w.Width = width + 2;
                    }
                }
            }
        }
        public double PersistedTornOffWidth {
            get { return (double) GetValue(PersistedTornOffWidthProperty); }
            set { SetValue(PersistedTornOffWidthProperty, value); }
        }

        public double PersistedHeight {
            get { return (double) GetValue(PersistedHeightProperty); }
            set { SetValue(PersistedHeightProperty, value); }
        }

        public double PersistedWidth {
            get { return (double) GetValue(PersistedWidthProperty); }
            set { SetValue(PersistedWidthProperty, value); }
        }

        public bool ShowProperties {
            get { return (bool) GetValue(ShowPropertiesProperty); }
            set { SetValue(ShowPropertiesProperty, value); }
        }

        public Orientation CollapseDirection {
            get { return (Orientation) GetValue(CollapseDirectionProperty); }
            set { SetValue(CollapseDirectionProperty, value); }
        }

        public bool DockOnHostGoingInvisible {
            get { return (bool) GetValue(DockOnHostGoingInvisibleProperty); }
            set { SetValue(DockOnHostGoingInvisibleProperty, value); }
        }

        public bool BlockWhileHostIsUnaccessible {
            get { return (bool) GetValue(BlockWhileHostIsUnaccessibleProperty); }
            set { SetValue(BlockWhileHostIsUnaccessibleProperty, value); }
        }

        public BKPanelMaximizeDirection MaximizeDirection {
            get { return (BKPanelMaximizeDirection) GetValue(MaximizeDirectionProperty); }
            set { SetValue(MaximizeDirectionProperty, value); }
        }

        /// <summary>
        /// Raises Maximized when the new value is true and Restored when it is false. As a
        /// property-changed callback it only runs on an actual change, so setting the same value
        /// twice raises nothing.
        /// </summary>
        private static void OnIsMaximizedPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            var panel = d as BKPanelBase;
            var isMaximized = (bool) e.NewValue;
            if (panel != null && isMaximized) {
                panel.RaiseEvent(new RoutedEventArgs(MaximizedEvent, panel));
            } else if (panel != null) {
                panel.RaiseEvent(new RoutedEventArgs(RestoredEvent, panel));
            }
        }

        public bool IsMaximized {
            get { return (bool) GetValue(IsMaximizedProperty); }
            set { SetValue(IsMaximizedProperty, value); }
        }

        public BKUndockHandling UndockHandling {
            get { return (BKUndockHandling) GetValue(UndockHandlingProperty); }
            set { SetValue(UndockHandlingProperty, value); }
        }

        public bool HideAllWhileMaximizedInOneDirection {
            get { return (bool) GetValue(HideAllWhileMaximizedInOneDirectionProperty); }
	        set { SetValue(HideAllWhileMaximizedInOneDirectionProperty, value); }
        }

        public Brush ThemeBackground {
            get { return (Brush) GetValue(ThemeBackgroundProperty); }
            set { SetValue(ThemeBackgroundProperty, value); }
        }

        public BKVerticalTextRunDirection VerticalTextRunDirection
        {
            get { return (BKVerticalTextRunDirection) GetValue(VerticalTextRunDirectionProperty); }
            set { SetValue(VerticalTextRunDirectionProperty, value); }
        }

        public bool IsMainMenuOpen {
            get { return (bool) GetValue(IsMainMenuOpenProperty); }
            internal set { SetValue(IsMainMenuOpenProperty, value); }
        }

        #endregion

        #region Events Handling

        /// <summary>
        /// Tests the click against the header and the title separately, reusing pointMouseDown as
        /// scratch for both. It reacts only when the click was in the title, or in the header with
        /// the header background rectangle as event source. It also clears the drag flags so the
        /// press of the double-click cannot begin a drag.
        /// </summary>
        protected override void OnMouseDoubleClick(MouseButtonEventArgs e) {
            base.OnMouseDoubleClick(e);
            if (!CanMaximize) return;

            isMouseInHeader = false;
            isMouseInTitle = false;
            if (partHeader != null) {
                pointMouseDown = Mouse.GetPosition(partHeader);
                var bounds = new Rect(0, 0, partHeader.ActualWidth, partHeader.ActualHeight);
                if (bounds.Contains(pointMouseDown)) isMouseInHeader = true;
            }
            if (partTitle != null) {
                pointMouseDown = Mouse.GetPosition(partTitle);
                var bounds = new Rect(0, 0, partTitle.ActualWidth, partTitle.ActualHeight);
                if (bounds.Contains(pointMouseDown)) isMouseInTitle = true;
            }

            // Only react when the double-clicking was done on the background (or title), not
            // on some Button in the header.
            if (isMouseInTitle || (isMouseInHeader && partHeaderBackground != null && e.Source == partHeaderBackground)) {
                isMouseInHeader = false;
                isMouseInTitle = false;
                isPotentialDragDrop = false;

                // A collapsed panel gets expanded first
                if (!IsExpanded)
                    IsExpanded = true;
                // An expanded panel toggles between maximized and restored
                else
                    IsMaximized = !IsMaximized;
            }
        }

        // We override the OnMouseDown to look whether the mouse is down inside the title area and
        // there aren't any keyboard modifiers also pressed. If so we start a potential
        // Drag and Drop
        protected override void OnMouseDown(MouseButtonEventArgs e) {
            // Every press first forgets the previous hit, so a press outside both areas never
            // leaves an old flag set.
            base.OnMouseDown(e);
            isMouseInHeader = false;
            isMouseInTitle = false;

            // Only allow left-mouse-button and exclude the Keyboard buttons, like CTRL+C etc
            if (partHeader != null && e.LeftButton == MouseButtonState.Pressed && !Keyboard.IsKeyDown(Key.LeftCtrl) && !Keyboard.IsKeyDown(Key.RightCtrl) && !Keyboard.IsKeyDown(Key.LeftAlt) && !Keyboard.IsKeyDown(Key.RightAlt) && !Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift)) {
                // DnD is only started if mouse is inside header bounds or if title bounds
                pointMouseDown = Mouse.GetPosition(partHeader);
                // The header is tested first, and the title only when the press fell outside the
                // header, so pointMouseDown ends up relative to the element that was hit.
                var bounds = new Rect(0, 0, partHeader.ActualWidth, partHeader.ActualHeight);
                if (bounds.Contains(pointMouseDown)) {
                    isMouseInHeader = true;
                } else if (partTitle != null) {
                    pointMouseDown = Mouse.GetPosition(partTitle);
                    bounds = new Rect(0, 0, partTitle.ActualWidth, partTitle.ActualHeight);
                    if (bounds.Contains(pointMouseDown)) {
                        isMouseInTitle = true;
                    }
                }

                // A drag is armed only when the panel's logical parent is a BKDisplayGrid that
                // allows some rearrangement and has no gaps waiting to be filled. Example: the
                // same press on a panel inside a BKGrid, or in a display grid whose
                // RearrangmentOptions is None, leaves it false.
                isPotentialDragDrop = Parent is BKDisplayGrid grid
                    && grid.RearrangmentOptions != BKRearrangmentOptions.None
                    && grid.GapsToFill.Count == 0
                    && (isMouseInHeader || isMouseInTitle);
            } else {
                // Other mouse buttons, a press with Ctrl, Alt or Shift held, or a missing header
                // part disarm the drag.
                isPotentialDragDrop = false;
            }
        }

        /// <summary>
        /// Releasing the button disarms a pending drag and clears the hit flags.
        /// </summary>
        protected override void OnMouseUp(MouseButtonEventArgs e) {
            base.OnMouseUp(e);
            isMouseInHeader = false;
            isMouseInTitle = false;
            isPotentialDragDrop = false;
        }

        /// <summary>
        /// Measures movement against the element used in OnMouseDown. A drag starts only when
        /// either axis exceeds the system's minimum drag distance, the left button is still down
        /// with no modifier held, and the panel is not maximized. Example: pressed at (10,5) in the
        /// header and now at (13,5), the distances are 3 and 0, so a drag starts only if 3 exceeds
        /// MinimumHorizontalDragDistance.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);
            if (partHeader == null || !isPotentialDragDrop) return;

            // Determine exact mouse position
            var pointMouseMove = new Point();
            if (isMouseInHeader) pointMouseMove = Mouse.GetPosition(partHeader);
            else if (isMouseInTitle) pointMouseMove = Mouse.GetPosition(partTitle);

            // Determine the x and y distance of the current mouse position
            var distanceX = Math.Abs(pointMouseMove.X - pointMouseDown.X);
            var distanceY = Math.Abs(pointMouseMove.Y - pointMouseDown.Y);

            // Only start DnD operation when a minimum distance has been dragged in either direction,
            // also take only left mouse button and exclude Keyboard modifiers
            if (!isDragging && !IsMaximized && e.LeftButton == MouseButtonState.Pressed && !Keyboard.IsKeyDown(Key.LeftCtrl) && !Keyboard.IsKeyDown(Key.RightCtrl) && !Keyboard.IsKeyDown(Key.LeftAlt) && !Keyboard.IsKeyDown(Key.RightAlt) && !Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift)
                && (distanceX > SystemParameters.MinimumHorizontalDragDistance || distanceY > SystemParameters.MinimumVerticalDragDistance)) {
                // The panel itself is the payload, keyed by its type, so a drop target retrieves
                // it with GetData(typeof(BKPanelBase)).
                var dataObject = new DataObject();
                dataObject.SetData(typeof(BKPanelBase), this);
                
                // Check if the data recognized by the target?
                if (dataObject != null && dataObject.GetDataPresent(typeof(BKPanelBase))) {
                    // IsDragging is set before DoDragDrop because that call runs a modal loop and
                    // only returns once the drop or cancel has happened.
                    IsDragging = true;

                    DragDrop.DoDragDrop(this, dataObject, DragDropEffects.Copy | DragDropEffects.Move);
                }
            }
        }

        /// <summary>
        /// Ends the panel's dragging state when Escape is pressed, or when no mouse button or
        /// modifier is held any more. It also asks the parent display grid, if there is one, to
        /// hide its docking preview. Whether the drag drops or cancels is left to the default drag
        /// handling, as e.Action is not changed here.
        /// </summary>
        protected override void OnQueryContinueDrag(QueryContinueDragEventArgs e) {
            base.OnQueryContinueDrag(e);
            var grid = Parent as BKDisplayGrid;
            if (e.EscapePressed) {
                IsDragging = false;
                if (grid != null) grid.HideDockingAreaPreview(true);
            } else if (e.KeyStates == DragDropKeyStates.None) {
                IsDragging = false;
                if (grid != null) grid.HideDockingAreaPreview(true);
            }
        }

        #endregion

        #region Event Handler

        /// <summary>
        /// Walks up the visual tree to the nearest BKPanelBase or BKWindowBase. Inside a BKPanel,
        /// Host becomes Panel and the walk continues to the enclosing window. Directly inside a
        /// window, that window becomes HostingWindow, and a BKMainWindow also sets Host to
        /// MainWindow. In any other case Host keeps its current value. Afterwards a collapsible
        /// panel with no associate tries AutoAssociate.
        /// </summary>
        private void BKPanelBase_Loaded(object sender, RoutedEventArgs e) {
            DependencyObject myParent = VisualTreeHelper.GetParent(this);
            while (myParent != null && !(myParent is BKPanelBase) && !(myParent is BKWindowBase)) myParent = VisualTreeHelper.GetParent(myParent);
            if (myParent is BKPanel) {
                Host = BKTabControlHost.Panel;
                while (myParent != null && !(myParent is BKWindowBase)) myParent = VisualTreeHelper.GetParent(myParent);
                var hostWindow = myParent as BKWindowBase;
                if (hostWindow != null) HostingWindow = hostWindow;
            } else if (myParent is BKWindowBase) {
                HostingWindow = (BKWindowBase) myParent;

                var myParentAsMainWindow = myParent as BKMainWindow;
                if (myParentAsMainWindow != null) {
                    Host = BKTabControlHost.MainWindow;

                    // Requires both AutoAppearance and a main toolbar height other than 0.
                    if (myParentAsMainWindow.MainToolBarHeight != 0 && AutoAppearance) HeaderAppearance = BKPanelHeaderAppearance.Floating;
                }
            }

            // Try to associate with the grid's columns/rows
            if (Associate == null && CanCollapse) AutoAssociate();
        }

        /// <summary>
        /// While the panel is torn off, each change of its rendered size is stored in the torn-off
        /// size properties, whose callbacks then size the hosting window with the 2-unit margin.
        /// </summary>
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo) {
            base.OnRenderSizeChanged(sizeInfo);
            if (IsLoaded && !IsDocked) {
                if (sizeInfo.HeightChanged) PersistedTornOffHeight = sizeInfo.NewSize.Height;
                if (sizeInfo.WidthChanged) PersistedTornOffWidth = sizeInfo.NewSize.Width;
            }
        }


        /// <summary>
        /// Moves keyboard focus to the panel on a press unless focus is already somewhere inside
        /// it, so a focused child keeps focus. Handled is left false so the press still reaches the
        /// other handlers.
        /// </summary>
        private void BKPanelBase_MouseDown(object sender, MouseButtonEventArgs e) {
            if (!IsKeyboardFocusWithin) Keyboard.Focus(this);
            e.Handled = false;
        }

        /// <summary>
        /// Demaximizes before flagging the close, so a maximized panel raises Restored before
        /// Close. The Close event carries the clicked element as its source. The panel is not
        /// removed here; removing it is left to Close handlers.
        /// </summary>
        private void Part_CloseButton_Click(object sender, RoutedEventArgs e) {
            IsMaximized = false;
            IsClosing = true;
            RaiseEvent(new RoutedEventArgs(CloseEvent, e.Source));
        }

        /// <summary>
        /// Restoring only expands the panel; the maximized state is left as it is.
        /// </summary>
        private void Part_RestoreButton_Click(object sender, RoutedEventArgs e) {
            IsExpanded = true;
        }

        /// <summary>
        /// Undock is raised first in every case. Unless UndockHandling is UserControlled, the panel
        /// then leaves the maximized state and tears itself off through UndockPanel.
        /// </summary>
        private void Part_UndockButton_Click(object sender, RoutedEventArgs e) {
            RaiseEvent(new RoutedEventArgs(UndockEvent, e.Source));
            if (UndockHandling != BKUndockHandling.UserControlled) {
                if (IsMaximized) IsMaximized = false;
                UndockPanel();
            }
        }

        /// <summary>
        /// Blocks the torn-off window while the host's content is inaccessible: a new value of
        /// false sets IsBlocked to true, and true clears it. Nothing happens when
        /// BlockWhileHostIsUnaccessible is off.
        /// </summary>
        private void DockedHost_IsContentAccessibleChanged(object sender, DependencyPropertyChangedEventArgs e) {
            if (e.NewValue is bool canAccess && BlockWhileHostIsUnaccessible) HostWhileTornOff.IsBlocked = !canAccess;
        }

        /// <summary>
        /// With DockOnHostGoingInvisible on, a host grid turning invisible docks the panel back and
        /// closes its window, and the grid becoming visible again shows the window. Nothing happens
        /// when the option is off.
        /// </summary>
        private void DockedHost_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) {
            if (e.NewValue is bool isVisible) {
                if (DockOnHostGoingInvisible) {
                    if (!isVisible) {
                        BKGridBase grid = BKGridBase.GetHostWhenDocked(this);
                        BKWindowBase window = HostWhileTornOff;
                        if (window != null) DockAgain(grid, window, true);
                    } else {
                        if (isVisible) HostWhileTornOff.Show(); else HostWhileTornOff.Hide();
                    }
                }
            }
        }

        /// <summary>
        /// Runs when the host grid unloads while the panel is torn off. A nested tear-off is
        /// skipped when its enclosing panel is undocking or docking back; in the docking case the
        /// flag is consumed here. Otherwise, if the unloaded grid is the panel's own host grid, the
        /// panel docks back and its window closes.
        /// </summary>
        private void DockedHost_Unloaded(object sender, RoutedEventArgs e) {
            // When the panel is docked the host Grid reference isn't existent. So we have to
            // first find again, and if existant we dock the panel back to that Grid
            BKGridBase myHostGrid = BKGridBase.GetHostWhenDocked(this);
            if (myHostGrid == null && VisualTreeHelper.GetParent(this) is ContentPresenter contentPresenter) {
                var grid = BKGridBase.GetHostWhenDocked(contentPresenter);
                if (grid != null) myHostGrid = grid;
            }
            if (myHostGrid != null) {
                DependencyObject parent = VisualTreeHelper.GetParent(myHostGrid);
                while (parent != null && !(parent is BKPanelBase)) parent = VisualTreeHelper.GetParent(parent);

                // If the grid has been moved out of the current BKPanelBase into
                // a new BKPanelBase, we don't dock the panel. Otherwise there
                // will be two BKPanelBases sharing one grid at the same time.
                if (parent is BKPanelBase parentPanel) {
                    if (parentPanel.IsUndocking) return;
                    if (parentPanel.IsDocking) {
                        parentPanel.IsDocking = false;
                        return;
                    }
                }

                // If the grid is the same grid as it was grabbed from, dock again
                var grid = sender as BKGridBase;
                if (grid != null && grid == myHostGrid) {
                    BKWindowBase myHostWindow = HostWhileTornOff;
                    if (myHostWindow != null) DockAgain(grid, myHostWindow, true);
                }
            }
        }

        /// <summary>
        /// The user closing the torn-off window docks the panel back. closeWindow is false because
        /// the window is already closing.
        /// </summary>
        private void HostWindow_Closing(object sender, CancelEventArgs e) {
            BKGridBase myHostGrid = BKGridBase.GetHostWhenDocked(this);
            if (sender is BKWindowBase myHostWindow) DockAgain(myHostGrid, myHostWindow, false);
        }

        /// <summary>
        /// When the panel's own host grid applies a persisted layout, the panel docks back and its
        /// window closes; events from any other grid are ignored.
        /// </summary>
        private void DockedHost_ChangedLayout(object sender, EventArgs e) {
            BKGridBase myHostGrid = BKGridBase.GetHostWhenDocked(this);

            if (sender is BKGridBase grid && grid == myHostGrid) {
                BKWindowBase myHostWindow = HostWhileTornOff;
                if (myHostWindow != null) DockAgain(grid, myHostWindow, true);
            }
        }

        /// <summary>
        /// The window's persisted left, top and screen are copied to the panel's torn-off
        /// properties, which bind two-way by default. Events from any window other than the current
        /// torn-off host are ignored.
        /// </summary>
        private void Window_PersistedLeftChanged(object sender) {
            if (sender is BKWindowBase w && w == HostWhileTornOff) PersistedTornOffLeft = w.PersistedLeft;
        }

        private void Window_PersistedTopChanged(object sender) {
            if (sender is BKWindowBase w && w == HostWhileTornOff) PersistedTornOffTop = w.PersistedTop;
        }

        private void Window_PersistedScreenChanged(object sender) {
            if (sender is BKWindowBase window && window == HostWhileTornOff) PersistedTornOffScreen = window.PersistedScreen;
        }

        #endregion

        /// <summary>
        /// Stricter association, used when CanCollapse changes after load. The grid must be a
        /// BKGrid or a display grid that users cannot rearrange, and the panel must fill the whole
        /// width or height of the grid. Example: in a 3-column grid, a panel at column 0 with
        /// column span 3, row 2 and row span 1 is bound to RowDefinitions[2]. A panel at row 0
        /// spanning every row with column span 1 is bound to its column.
        /// </summary>
        private void AssociateColumnOrRow() {
            if (Associate == null && CanCollapse) {
                // Find proper column or row
                if (Parent is BKGridBase grid && (grid is BKGrid || !((BKDisplayGrid)grid).CanUserRearrange)) {
                    var panelColumn = BKGridBase.GetInitialColumn(this);
                    var panelColumnSpan = BKGridBase.GetInitialColumnSpan(this);
                    var panelRow = BKGridBase.GetInitialRow(this);
                    var panelRowSpan = BKGridBase.GetInitialRowSpan(this);
                    if (panelColumn == 0 && panelColumnSpan == grid.ColumnDefinitions.Count && panelRowSpan == 1) {
                        // Prefer collapsing in vertical direction if panel spans all columns and has a row-span of 1
                        var myBinding = new Binding {
                            Source = grid.RowDefinitions[panelRow],
                            Mode = BindingMode.OneWay
                        };
                        // A binding without a Path yields the source object itself, so Associate
                        // becomes the definition and OnAssociatePropertyChanged wires the
                        // expanded-state bindings.
                        SetBinding(AssociateProperty, myBinding);
                    } else if (panelRow == 0 && panelRowSpan == grid.RowDefinitions.Count && panelColumnSpan == 1) {
                        // Prefer collapsing in horizontal direction if panel spans all rows and has a column-span of 1
                        var myBinding = new Binding {
                            Source = grid.ColumnDefinitions[panelColumn],
                            Mode = BindingMode.OneWay
                        };
                        SetBinding(AssociateProperty, myBinding);
                    }
                }
            } else if (Associate == null && !CanCollapse) {
                // With CanCollapse off and no associate, any binding on Associate is removed.
                BindingOperations.ClearBinding(this, AssociateProperty);
            }
        }

        /// <summary>
        /// Looser association, used on load. Whether another non-splitter child shares the panel's
        /// row or column is decided from the unclamped indices. The indices are then clamped into
        /// range, so row 5 in a 3-row grid becomes row 2. The method gives up when the grid has no
        /// rows or no columns.
        /// </summary>
        internal void AutoAssociate() {
            // Try to associate with the grid's columns/rows
            if (Parent is BKGridBase grid) {
                var panelColumn = BKGridBase.GetInitialColumn(this);
                var panelColumnSpan = BKGridBase.GetInitialColumnSpan(this);
                var panelRow = BKGridBase.GetInitialRow(this);
                var panelRowSpan = BKGridBase.GetInitialRowSpan(this);
                var onlyItemInColumn = IsOnlyItemInColumn(panelColumn, grid);
                var onlyItemInRow = IsOnlyItemInRow(panelRow, grid);

                // Making sure we're using valid rows
                if (grid.RowDefinitions.Count == 0) return;

                if (panelRow < 0) panelRow = 0;
                if (panelRow >= grid.RowDefinitions.Count) panelRow = grid.RowDefinitions.Count - 1;

                // Making sure we're using valid columns
                if (grid.ColumnDefinitions.Count == 0) return;

                if (panelColumn < 0) panelColumn = 0;
                if (panelColumn >= grid.ColumnDefinitions.Count) panelColumn = grid.ColumnDefinitions.Count - 1;

                object associate = null;
                // Example: a 1x1 panel in column 1 that shares its column with another span-1
                // child but is alone in its row is bound to its row; if a span-1 child shares its
                // row as well, no association is made.
                if (panelColumnSpan == 1 && panelRowSpan == 1) {
                    // 1x1 - check if there are more than this panel in a column/row in the direction of col/row
                    if (onlyItemInColumn && onlyItemInRow) associate = grid.ColumnDefinitions[panelColumn]; // Just pick a column
                    else if (onlyItemInColumn) associate = grid.ColumnDefinitions[panelColumn];
                    else if (onlyItemInRow) associate = grid.RowDefinitions[panelRow];
                } else if (panelColumnSpan == 1 && onlyItemInColumn) {
                    // Span 1 column (and e.g. 2 rows), no other item in column
                    associate = grid.ColumnDefinitions[panelColumn];
                } else if (panelRowSpan == 1 && onlyItemInRow) {
                    // Span 1 row (and e.g. 2 columns), no other item in row
                    associate = grid.RowDefinitions[panelRow];
                }

                // When no case matched, Associate is left unchanged.
                if (associate != null) {
                    var binding = new Binding {
                        Source = associate,
                        Mode = BindingMode.OneWay
                    };
                    SetBinding(AssociateProperty, binding);
                }
            }
        }

        /// <summary>
        /// Sets IsDocking and picks the element to re-add: the panel itself, or the wrapping
        /// ContentPresenter when only the presenter carries the host grid. The element is restored
        /// only when both a grid and a window exist. IsDocked, the saved header appearance and the
        /// Dock event are applied even when no grid was found.
        /// </summary>
        private void DockAgain(BKGridBase hostGrid, BKWindowBase hostWindow, bool closeWindow) {
            // Somehow, myBKPanelBase.Children.Remove(this) doesn't work. Panel gets removed, but it seems
            // we reach the size limit somewhere here. So instead, we let our BKTabControlHost floating
            // window remove the panel and close the window afterwards.
            UIElement panelToAdd = null;
            IsDocking = true;
            if (hostGrid != null) {
                panelToAdd = this;
            } else if (VisualTreeHelper.GetParent(this) is ContentPresenter contentPresenter) {
                var grid = BKGridBase.GetHostWhenDocked(contentPresenter);
                if (grid != null) {
                    hostGrid = grid;
                    panelToAdd = contentPresenter;
                }
            }

            // Every handler is removed before the window closes, so the Closing handler cannot
            // re-enter DockAgain. The removals mirror the subscriptions made in UndockPanel one
            // for one; adding or dropping one on either side needs the same change on the other.
            if (hostGrid != null && hostWindow != null) {
                hostGrid.DemaximizeAll();
                HostWhileTornOff = null;
                hostGrid.Unloaded -= DockedHost_Unloaded;
                hostGrid.IsVisibleChanged -= DockedHost_IsVisibleChanged;
                hostGrid.IsContentAccessibleChangedEvent -= DockedHost_IsContentAccessibleChanged;
                hostGrid.PersistedLayoutSetEvent -= DockedHost_ChangedLayout;
                hostWindow.Closing -= HostWindow_Closing;
                hostWindow.PersistedLeftChangedEvent -= Window_PersistedLeftChanged;
                hostWindow.PersistedTopChangedEvent -= Window_PersistedTopChanged;
                hostWindow.PersistedScreenChangedEvent -= Window_PersistedScreenChanged;
                // The element must be detached from the window first, because a WPF element can
                // have only one parent, and adding it to the grid while it is still window content
                // throws.
                hostWindow.Content = null;
                if (closeWindow) hostWindow.Close();
                // The element is appended to the grid's children, and the splitters are rebuilt
                // afterwards.
                hostGrid.Children.Add(panelToAdd);
                hostGrid.CreateSplitters();
            }
            IsDocked = true;
            HeaderAppearance = dockedHeaderAppearance;
            RaiseEvent(new RoutedEventArgs(DockEvent, this));
        }

        /// <summary>
        /// Counts only other non-splitter children that start on the same row and span exactly one
        /// row. Example: a child at row 1 with row span 2 does not stop the panel at row 1 from
        /// being the only item in that row.
        /// </summary>
        private bool IsOnlyItemInRow(int myrow, BKGridBase grid) {
            foreach (UIElement ui in grid.NonSplitters) {
                if (ui == this) continue; // Skip myself
                var uiRow = BKGridBase.GetInitialRow(ui);
                var uiRowSpan = BKGridBase.GetInitialRowSpan(ui);
                if (uiRow == myrow && uiRowSpan == 1) return false;
            }
            return true;
        }

        /// <summary>
        /// Column counterpart with the same rule: a child spanning several columns is ignored even
        /// when it starts in the same column.
        /// </summary>
        private bool IsOnlyItemInColumn(int mycolumn, BKGridBase grid) {
            foreach (UIElement panel in grid.NonSplitters) {
                if (panel == this) continue; // Don't care about myself
                var panelcolumn = BKGridBase.GetInitialColumn(panel);
                var panelcolumnSpan = BKGridBase.GetInitialColumnSpan(panel);
                if (panelcolumn == mycolumn && panelcolumnSpan == 1) return false;
            }
            return true;
        }

        /// <summary>
        /// Finds the host grid and the element to move. If neither the panel nor its wrapping
        /// ContentPresenter has a docked host grid, nothing happens. Otherwise the element is
        /// removed from the grid under IsUndocking and hosted in a new owned window, sized and
        /// placed from the torn-off properties. The panel then subscribes to the grid and window
        /// events that later lead to DockAgain.
        /// </summary>
        private void UndockPanel() {
            UIElement panelToAdd = null;
            // Find grid either from directly assigned panel (this), ...
            BKGridBase grid = BKGridBase.GetHostWhenDocked(this);
            if (grid != null) {
                panelToAdd = this;
            }
                // or from panel inside ContentPresenter within panel
                // (a Panel can be a single Content-object, not a list of Content, so it has to be wrapped)
            else if (VisualTreeHelper.GetParent(this) is ContentPresenter contentPresenter) {
                var gridInContentPresenter = BKGridBase.GetHostWhenDocked(contentPresenter);
                if (gridInContentPresenter != null) {
                    grid = gridInContentPresenter;
                    panelToAdd = contentPresenter;
                } else return; // Normally not a problem, grid-less panel are used as placeholders for splitters
            } else return; // Normally not a problem, grid-less panel are used as placeholders for splitters

            // Remember the current header appearance before overwriting it
            dockedHeaderAppearance = HeaderAppearance;

            IsUndocking = true;
            grid.Children.Remove(panelToAdd);

            // Configure the created window
            double left = PersistedTornOffLeft;
            double top = PersistedTornOffTop;

            // Some height hast to exist, otherwise the window will be too small
            if (PersistedTornOffHeight == 0) PersistedTornOffHeight = ActualHeight;
            // These setters run their change callbacks while IsDocked is still true, so they
            // change no window size.
            if (PersistedTornOffWidth == 0) PersistedTornOffWidth = ActualWidth;

            // A Floating header becomes Merged inside the torn-off window; DockAgain restores the
            // saved appearance.
            if (dockedHeaderAppearance == BKPanelHeaderAppearance.Floating) HeaderAppearance = BKPanelHeaderAppearance.Merged;

            // The window is 2 units larger than the panel in each direction, matching the size
            // callbacks. Example: a 250 by 300 panel gets a 252 by 302 window.
            var window = new BKChromelessWindow {
                Content = panelToAdd,
                Owner = Application.Current.MainWindow,
                ResizeMode = ResizeMode.CanResize,
                Width = PersistedTornOffWidth + 2,
                Height = PersistedTornOffHeight + 2,
                IsTearOffHost = true, // Important!
                ShowWindowButtons = BKWindowButtonVisibility.Always
            };
            // Set the screen the window should be displayed on. Strictly store
            // the screen as a whole, as if an aspect like width/height is different
            // we cannot use it.
            if (PersistedTornOffScreen != null) {
                // The stored screen is reused only when a connected screen has the same device
                // name and the same pixel width and height. Example: the same device name at a
                // different resolution falls through to the fallback below.
                foreach (BKScreen screen in BKScreen.AllScreens()) {
                    if (screen.DeviceName == PersistedTornOffScreen.DeviceName &&
                        screen.DeviceBounds.Width == PersistedTornOffScreen.DeviceBounds.Width &&
                        screen.DeviceBounds.Height == PersistedTornOffScreen.DeviceBounds.Height) {
                        window.PersistedScreen = PersistedTornOffScreen;
                        break;
                    }
                }
            }

            // ... if the screen hasn't been found, use the screen of the mainwindow
            if (window.PersistedScreen == null) {
                // The fallback walks from the grid up to its window and uses that window's current
                // screen, or the primary screen when no window is found.
                DependencyObject parent = VisualTreeHelper.GetParent(grid);
                while (parent != null && !(parent is BKWindowBase)) parent = VisualTreeHelper.GetParent(parent);
                var window2 = parent as BKWindowBase;
                if (window2 != null) window.PersistedScreen = window2.CurrentScreen;
                else window.PersistedScreen = BKScreen.Primary;
            }

            // If left/top has been set before, position the window so that its content is on the same place on the screen
            if (left >= 0) window.PersistedLeft = left;
            else window.PersistedLeft = (window.PersistedScreen.WorkingArea.Width - window.Width) / 2;

            // The same rule applies vertically. Example: a working height of 1040 and a window
            // height of 302 give (1040 - 302) / 2 = 369.
            if (top >= 0) window.PersistedTop = top;
            else window.PersistedTop = (window.PersistedScreen.WorkingArea.Height - window.Height) / 2;

            // Set before subscribing and showing, so the window event handlers, which compare
            // sender with HostWhileTornOff, accept events from this window.
            HostWhileTornOff = window;

            // These eight subscriptions are undone one for one in DockAgain.
            grid.Unloaded += DockedHost_Unloaded;
            grid.PersistedLayoutSetEvent += DockedHost_ChangedLayout;
            grid.IsVisibleChanged += DockedHost_IsVisibleChanged;
            grid.IsContentAccessibleChangedEvent += DockedHost_IsContentAccessibleChanged;
            window.Closing += HostWindow_Closing;
            window.PersistedLeftChangedEvent += Window_PersistedLeftChanged;
            window.PersistedTopChangedEvent += Window_PersistedTopChanged;
            window.PersistedScreenChangedEvent += Window_PersistedScreenChanged;
            window.Show();
            // IsDocked turns false only after Show; from then on OnRenderSizeChanged passes size
            // changes on to the window.
            IsDocked = false;

            IsUndocking = false;

            // Queued on the dispatcher at Render priority, so it runs after this method and the
            // window's Show call have returned.
            Dispatcher.BeginInvoke(new Action(
                delegate {
                    // Move the window in front of the main window, but behind any other future opening
                    // windows. The created window is always in front of the main window, even it gets
                    // created behind the main window. We have to circumvent this happening by messing
                    // around with the Topmost state.
                    window.Topmost = true;
                    window.Topmost = false;
                }), DispatcherPriority.Render);
        }
    }
}
