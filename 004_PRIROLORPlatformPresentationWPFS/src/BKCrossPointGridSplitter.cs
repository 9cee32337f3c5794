/*
 * Implements a draggable grip that finds its hosting BK grid and turns left-button mouse gestures
 * into DragStarted, DragDelta and DragCompleted routed events. On Loaded it walks up the visual
 * tree to the nearest BKGridBase and stores it in HostingGrid. A left press records the pointer
 * position and captures the mouse. Moves of more than one unit then raise DragStarted once and
 * DragDelta after that, and a left release ends the gesture. The events carry no offsets, so
 * handlers must read positions themselves.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    internal class BKCrossPointGridSplitter : Control
    {
        public static readonly DependencyProperty FadeOutProperty;
        internal static readonly DependencyProperty HostingGridProperty;
        internal static readonly DependencyProperty HostingWindowProperty;
        public static readonly DependencyProperty ShowsPreviewProperty;
        public static readonly DependencyProperty ThemeBackgroundProperty;
        public static readonly RoutedEvent DragCompletedEvent;
        public static readonly RoutedEvent DragDeltaEvent;
        public static readonly RoutedEvent DragStartedEvent;
        /// <summary>
        /// Separates the first qualifying move, which raises DragStarted, from later ones, which
        /// raise DragDelta. Only a left release resets it.
        /// </summary>
        private bool isDragging = false;
        private Point initialMousePosition;
        /// <summary>
        /// The reference point for the movement threshold. It advances only when a move passes the
        /// threshold, so small steps add up: starting from X 10, a move to 10.6 raises nothing, and
        /// a following move to 11.2 raises an event.
        /// </summary>
        private Point previousMousePosition;
        static BKCrossPointGridSplitter()
        {
            FadeOutProperty = DependencyProperty.Register("FadeOut", typeof(bool), typeof(BKCrossPointGridSplitter), new PropertyMetadata(false));
            HostingGridProperty = DependencyProperty.Register(nameof(HostingGrid), typeof(BKGridBase), typeof(BKCrossPointGridSplitter), new PropertyMetadata(null));
            HostingWindowProperty = DependencyProperty.Register(nameof(HostingWindow), typeof(BKWindowBase), typeof(BKCrossPointGridSplitter), new PropertyMetadata(null));
            ShowsPreviewProperty = DependencyProperty.Register(nameof(ShowsPreview), typeof(bool), typeof(BKCrossPointGridSplitter), new PropertyMetadata(false));
            // Shared with BKWindowBase and marked as inheriting, so the splitter can take the
            // brush set on an ancestor.
            ThemeBackgroundProperty = BKWindowBase.ThemeBackgroundProperty.AddOwner(typeof(BKCrossPointGridSplitter), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));
            DragCompletedEvent = EventManager.RegisterRoutedEvent(nameof(DragCompleted), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(BKCrossPointGridSplitter));
            DragDeltaEvent = EventManager.RegisterRoutedEvent(nameof(DragDelta), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(BKCrossPointGridSplitter));
            DragStartedEvent = EventManager.RegisterRoutedEvent(nameof(DragStarted), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(BKCrossPointGridSplitter));
            // Makes this type the default style key, so the control takes its template from a
            // theme style keyed by BKCrossPointGridSplitter.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKCrossPointGridSplitter), new FrameworkPropertyMetadata(typeof(BKCrossPointGridSplitter)));
        }
        /// <summary>
        /// Subscribes to Loaded through WeakEventManager, which finds the event by its name string.
        /// </summary>
        public BKCrossPointGridSplitter() => WeakEventManager<Control, RoutedEventArgs>.AddHandler(this, "Loaded", new EventHandler<RoutedEventArgs>(BKCrossPointGridSplitter_Loaded));
        /// <summary>
        /// Stops at the nearest BKGridBase ancestor. If none is found, HostingGrid keeps its
        /// previous value, which is null at first.
        /// </summary>
        private void BKCrossPointGridSplitter_Loaded(object sender, RoutedEventArgs e)
        {
            for (var parent = VisualTreeHelper.GetParent(this); parent != null; parent = VisualTreeHelper.GetParent(parent))
                if (parent is BKGridBase hostingGrid)
                {
                    HostingGrid = hostingGrid;
                    break;
                }
        }
        protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseDown(e);
            // Capture is taken for the left mouse button only, so movement keeps arriving after the
            // pointer leaves the control.
            if (e.ChangedButton != MouseButton.Left)
                return;
            initialMousePosition = Mouse.GetPosition(this);
            previousMousePosition = initialMousePosition;
            CaptureMouse();
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            var position = Mouse.GetPosition(this);
            // A move counts only while the left button is down and the pointer is more than 1 unit
            // from previousMousePosition on either axis. For example, going from (10,10) to
            // (10.8,11.5) passes on Y.
            if (e.LeftButton == MouseButtonState.Pressed &&
                (position.X > previousMousePosition.X + 1.0 || position.X < previousMousePosition.X - 1.0 || position.Y > previousMousePosition.Y + 1.0 || position.Y < previousMousePosition.Y - 1.0))
            {
                previousMousePosition = position;
                if (isDragging)
                {
                    RaiseEvent(new RoutedEventArgs(DragDeltaEvent, this));
                }
                else
                {
                    isDragging = true;
                    RaiseEvent(new RoutedEventArgs(DragStartedEvent, this));
                }
            }
        }
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            isDragging = false;
            // Raised on every left release that reaches the control, even when no move passed the
            // threshold and DragStarted never fired.
            RaiseEvent(new RoutedEventArgs(DragCompletedEvent, this));
            // Capture is released on a left-button release. A press with another button does not
            // take capture.
            ReleaseMouseCapture();
        }
        public bool FadeOut
        {
            get => (bool)GetValue(FadeOutProperty);
            set => SetValue(FadeOutProperty, value);
        }
        internal BKGridBase HostingGrid
        {
            get => (BKGridBase)GetValue(HostingGridProperty);
            set => SetValue(HostingGridProperty, value);
        }
        internal BKWindowBase HostingWindow
        {
            get => (BKWindowBase)GetValue(HostingWindowProperty);
            set => SetValue(HostingWindowProperty, value);
        }
        public bool ShowsPreview
        {
            get => (bool)GetValue(ShowsPreviewProperty);
            set => SetValue(ShowsPreviewProperty, value);
        }
        public Brush ThemeBackground
        {
            get => (Brush)GetValue(ThemeBackgroundProperty);
            set => SetValue(ThemeBackgroundProperty, value);
        }
        public event RoutedEventHandler DragCompleted
        {
            add => AddHandler(DragCompletedEvent, value);
            remove => RemoveHandler(DragCompletedEvent, value);
        }
        public event RoutedEventHandler DragDelta
        {
            add => AddHandler(DragDeltaEvent, value);
            remove => RemoveHandler(DragDeltaEvent, value);
        }
        public event RoutedEventHandler DragStarted
        {
            add => AddHandler(DragStartedEvent, value);
            remove => RemoveHandler(DragStartedEvent, value);
        }
    }
}
