/*
 * Extends the WPF Popup with delayed opening and closing, closing on click, and tracking of a
 * placement target whose window moves. Setting IsOpenDelayed drives IsOpen through two
 * DispatcherTimers, using ShowDelay and HideDelay in milliseconds. Each time IsOpen becomes true,
 * the read-only Actual* properties reset to the requested values, and FindAndUpdateOwner finds the
 * target's window and attaches handlers to it and to the target. Those handlers call
 * MovePopupWithTarget, which repositions the popup. It then lets DetermineActualPlacement flip the
 * actual placement and alignments when the popup would not fit on the target's screen.
 */
using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using Windows = System.Windows;
using Point = System.Windows.Point;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKPopup : Popup
    {
        #region Consturctors

        public BKPopup() : base() { }

        /// <summary>
        /// Registers every property. The read-only ones default to Left placement, Top vertical and
        /// Right horizontal alignment, and are written only through their internal keys.
        /// CloseOnClick defaults to off, FollowPlacementTarget to on, both delays to zero and Owner
        /// to null. IsOpenDelayed binds two way by default.
        /// </summary>
        static BKPopup()
        {
            ActualHorizontalAlignmentPropertyKey = DependencyProperty.RegisterReadOnly("ActualHorizontalAlignment", typeof(HorizontalAlignment), typeof(BKPopup), new PropertyMetadata(HorizontalAlignment.Right));
            ActualHorizontalAlignmentProperty = ActualHorizontalAlignmentPropertyKey.DependencyProperty;

            ActualPlacementPropertyKey = DependencyProperty.RegisterReadOnly("ActualPlacement", typeof(PlacementMode), typeof(BKPopup), new PropertyMetadata(PlacementMode.Left));
            ActualPlacementProperty = ActualPlacementPropertyKey.DependencyProperty;

            ActualVerticalAlignmentPropertyKey = DependencyProperty.RegisterReadOnly("ActualVerticalAlignment", typeof(VerticalAlignment), typeof(BKPopup), new PropertyMetadata(VerticalAlignment.Top));
            ActualVerticalAlignmentProperty = ActualVerticalAlignmentPropertyKey.DependencyProperty;

            CloseOnClickProperty = DependencyProperty.Register("CloseOnClick", typeof(bool), typeof(BKPopup), new PropertyMetadata(false));

            FollowPlacementTargetProperty = DependencyProperty.Register("FollowPlacementTarget", typeof(bool), typeof(BKPopup), new PropertyMetadata(true));

            HideDelayProperty = DependencyProperty.Register("HideDelay", typeof(int), typeof(BKPopup), new PropertyMetadata(0));

            IsOpenDelayedProperty = DependencyProperty.Register("IsOpenDelayed", typeof(bool), typeof(BKPopup), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnIsOpenDelayedPropertyChanged));

            OwnerProperty = DependencyProperty.Register("Owner", typeof(Window), typeof(BKPopup), new PropertyMetadata(null));

            ShowDelayProperty = DependencyProperty.Register("ShowDelay", typeof(int), typeof(BKPopup), new PropertyMetadata(0));


            // Points the default style key at BKPopup, so WPF looks up a theme style for this type
            // rather than the one for Popup.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKPopup), new FrameworkPropertyMetadata(typeof(BKPopup)));

        }

        #endregion Constructors

        #region Fields

        /// <summary>
        /// True while Closing and LocationChanged on Owner, and LayoutUpdated and IsVisibleChanged
        /// on PlacementTarget, are attached. The attach paths check it so that handlers are not
        /// added twice.
        /// </summary>
        private bool subscribedToOwnerMove = false;
        /// <summary>
        /// The last screen position of the target seen by MovePopupWithTarget. It starts at the
        /// origin, so the first check repositions the popup unless the target sits exactly at
        /// (0,0).
        /// </summary>
        private Point bufferedTargetPosition = new Point(0, 0);
        /// <summary>
        /// Reused for every delayed open or close. The Tick handler is attached when a delay starts
        /// and removed when the timer fires or the delay is cancelled.
        /// </summary>
        private readonly DispatcherTimer CloseTimer = new DispatcherTimer();
        private readonly DispatcherTimer OpenTimer = new DispatcherTimer();

        /// <summary>
        /// Set when a click closes the popup, so the next false of IsOpenDelayed is consumed
        /// without starting a hide delay. A true value clears it.
        /// </summary>
        private bool closeByClick = false;
        /// <summary>
        /// Record whether a delay is pending, so a later change of IsOpenDelayed can cancel it
        /// instead of starting another.
        /// </summary>
        private bool closeTimerActive = false;
        private bool openTimerActive = false;

        #endregion Fields

        #region Private methods

        /// <summary>
        /// Detaches all four handlers and clears PlacementTarget. The handlers come off the target
        /// before it is cleared, because they are removed from that object. Does nothing when no
        /// handlers are attached.
        /// </summary>
        private void Unsubscribe()
        {
            if (subscribedToOwnerMove)
            {
                Owner.Closing -= Owner_Closing;
                Owner.LocationChanged -= Owner_LocationChanged;
                this.PlacementTarget.LayoutUpdated -= Owner_LocationChanged;
                this.PlacementTarget.IsVisibleChanged -= PlacementTarget_Disappearing;
                PlacementTarget = null;
                subscribedToOwnerMove = false;
            }
        }

        ~BKPopup()
        {
            this.Unsubscribe();
        }

        #endregion

        #region Properties
        #region Read-only properties

        public HorizontalAlignment ActualHorizontalAlignment
        {
            get { return (HorizontalAlignment)GetValue(ActualHorizontalAlignmentProperty); }
        }

        internal static readonly DependencyPropertyKey ActualHorizontalAlignmentPropertyKey;

        public static readonly DependencyProperty ActualHorizontalAlignmentProperty;

        public PlacementMode ActualPlacement
        {
            get { return (PlacementMode)GetValue(ActualPlacementProperty); }
        }

        internal static readonly DependencyPropertyKey ActualPlacementPropertyKey;

        public static readonly DependencyProperty ActualPlacementProperty;

        public VerticalAlignment ActualVerticalAlignment
        {
            get { return (VerticalAlignment)GetValue(ActualVerticalAlignmentProperty); }
        }

        internal static readonly DependencyPropertyKey ActualVerticalAlignmentPropertyKey;

        public static readonly DependencyProperty ActualVerticalAlignmentProperty;

        #endregion

        #region Read/write properties

        public bool CloseOnClick
        {
            get { return (bool)GetValue(CloseOnClickProperty); }
            set { SetValue(CloseOnClickProperty, value); }
        }

        public static readonly DependencyProperty CloseOnClickProperty;

        public bool FollowPlacementTarget
        {
            get { return (bool)GetValue(FollowPlacementTargetProperty); }
            set { SetValue(FollowPlacementTargetProperty, value); }
        }

        public static readonly DependencyProperty FollowPlacementTargetProperty;

        public int HideDelay
        {
            get { return (int)GetValue(HideDelayProperty); }
            set { SetValue(HideDelayProperty, value); }
        }

        public static readonly DependencyProperty HideDelayProperty;

        /// <summary>
        /// Turns IsOpenDelayed changes into IsOpen changes. True cancels a pending close of an open
        /// popup, or opens a closed one, after ShowDelay ms when that is positive. False is skipped
        /// once after a click close, cancels a pending open, or closes an open popup, after
        /// HideDelay ms when that is positive.
        /// </summary>
        private static void OnIsOpenDelayedPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            BKPopup x = d as BKPopup;
            bool inValue = (bool)e.NewValue;
            // Changes made while the popup is not loaded have no effect on IsOpen.
            if (x != null && x.IsLoaded)
            {
                if (inValue)
                {
                    x.closeByClick = false;
                    // An open popup that is waiting to close stays open: the hide timer is stopped
                    // and its handler detached.
                    if (x.IsOpen && x.closeTimerActive)
                    {
                        x.CloseTimer.Stop();
                        x.CloseTimer.Tick -= x.CloseTimer_Tick;
                        x.closeTimerActive = false;
                    }
                    else if (!x.IsOpen)
                    {
                        // Example: ShowDelay 400 starts a 400 ms timer. Setting IsOpenDelayed back
                        // to false within that time cancels it, and the popup never opens. Zero or
                        // a negative value opens the popup at once.
                        if (x.ShowDelay > 0)
                        {
                            x.OpenTimer.Interval = new TimeSpan(0, 0, 0, 0, x.ShowDelay);
                            x.OpenTimer.Tick += x.OpenTimer_Tick;
                            x.OpenTimer.Start();
                            x.openTimerActive = true;
                        }
                        else
                        {
                            x.IsOpen = true;
                        }
                    }
                }
                else
                {
                    // The click has already closed the popup, so this false only clears the flag
                    // and no hide timer starts.
                    if (x.closeByClick)
                    {
                        x.closeByClick = false;
                    }
                    else if (!x.IsOpen && x.openTimerActive)
                    {
                        // The popup is still closed and an opening is pending; stopping the timer
                        // means it never opens.
                        x.OpenTimer.Stop();
                        x.OpenTimer.Tick -= x.OpenTimer_Tick;
                        x.closeTimerActive = false;
                    }
                    else if (x.IsOpen)
                    {
                        // Example: HideDelay 250 keeps the popup open for 250 ms after
                        // IsOpenDelayed turns false, unless it turns true again first.
                        if (x.HideDelay > 0 && !x.closeByClick)
                        {
                            x.CloseTimer.Interval = new TimeSpan(0, 0, 0, 0, x.HideDelay);
                            x.CloseTimer.Tick += x.CloseTimer_Tick;
                            x.CloseTimer.Start();
                            x.closeTimerActive = true;
                        }
                        else
                        {
                            x.IsOpen = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Asks for the popup to be shown or hidden with the configured delays, whereas IsOpen acts
        /// at once.
        /// </summary>
        public bool IsOpenDelayed
        {
            get { return (bool)GetValue(IsOpenDelayedProperty); }
            set { SetValue(IsOpenDelayedProperty, value); }
        }

        public static readonly DependencyProperty IsOpenDelayedProperty;

        /// <summary>
        /// The window whose movement the popup follows. FindAndUpdateOwner fills it when empty and
        /// replaces it with the target's own window when the two differ.
        /// </summary>
        public Window Owner
        {
            get { return (Window)GetValue(OwnerProperty); }
            set { SetValue(OwnerProperty, value); }
        }

        public static readonly DependencyProperty OwnerProperty;

        public int ShowDelay
        {
            get { return (int)GetValue(ShowDelayProperty); }
            set { SetValue(ShowDelayProperty, value); }
        }

        public static readonly DependencyProperty ShowDelayProperty;

        #endregion

        #endregion

        #region Public methods

        /// <summary>
        /// On each open, the actual values restart from the requested Placement and alignments and
        /// the owner subscriptions are refreshed. When PlacementTarget changes, the handlers leave
        /// the old target and go to the new one, at once if the popup is open, else on the next open.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            if (e.Property == IsOpenProperty)
            {
                if ((bool)e.NewValue)
                {
                    SetValue(BKPopup.ActualPlacementPropertyKey, Placement);
                    SetValue(BKPopup.ActualHorizontalAlignmentPropertyKey, HorizontalAlignment);
                    SetValue(BKPopup.ActualVerticalAlignmentPropertyKey, VerticalAlignment);

                    FindAndUpdateOwner();
                }
            }
            else if (e.Property == PlacementTargetProperty && subscribedToOwnerMove && e.OldValue is UIElement oldTarget)
            {
                // The handlers are removed from oldTarget because PlacementTarget already holds
                // the new value at this point.
                Owner.Closing -= Owner_Closing;
                Owner.LocationChanged -= Owner_LocationChanged;
                oldTarget.LayoutUpdated -= Owner_LocationChanged;
                oldTarget.IsVisibleChanged -= PlacementTarget_Disappearing;
                subscribedToOwnerMove = false;
                if (IsOpen)
                    FindAndUpdateOwner();
            }
        }

        /// <summary>
        /// With CloseOnClick on and IsOpenDelayed true, a left button release that reaches the
        /// popup closes it while IsOpenDelayed stays true. closeByClick turns the later false of
        /// IsOpenDelayed into a no-op.
        /// </summary>
        protected override void OnMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (CloseOnClick && IsOpenDelayed)
            {
                closeByClick = true;
                IsOpen = false;
            }
        }

        /// <summary>
        /// Chooses ActualPlacement and one actual alignment from the requested Placement and the
        /// space left on the target's screen, using the popup child's RenderSize. It returns
        /// without change when the target is missing, hidden or not a FrameworkElement, when the
        /// popup is not loaded, or when Owner is null.
        /// </summary>
        private void DetermineActualPlacement()
        {
            if (this.PlacementTarget == null || !this.PlacementTarget.IsVisible || !this.IsLoaded || Owner == null)
                return;
            FrameworkElement FrameworkElement = this.PlacementTarget as FrameworkElement;

            if (FrameworkElement == null)
                return;

            // Both origins are in screen coordinates, so they can be compared with the screen
            // bounds from Windows Forms.
            Point targetPoint = FrameworkElement.PointToScreen(new Point(0, 0));
            Point popupPoint = this.PointToScreen(new Point(0, 0));
            System.Drawing.Point tempP = new System.Drawing.Point((int)targetPoint.X, (int)targetPoint.Y); // outscope point to determine current screen for multiscreen setup
            double TargetW = FrameworkElement.ActualWidth;
            double TargetH = FrameworkElement.ActualHeight;

            // The screen that contains the target's top-left corner decides the available space.
            System.Drawing.Rectangle screenRectangle = Forms.Screen.FromPoint(tempP).Bounds;
            double S_W = screenRectangle.Width;
            double S_H = screenRectangle.Height;
            double S_Left = (double)screenRectangle.Left;
            double S_Top = (double)screenRectangle.Top;

            // Shifting to screen-relative coordinates puts the screen's left and top edges at 0,
            // so distances can be compared with the child's size directly.
            targetPoint.X -= S_Left;
            targetPoint.Y -= S_Top;
            popupPoint.X -= S_Left;
            popupPoint.Y -= S_Top;

            // Example for Left, on a 1920-wide screen with a 200-wide child: a target at X 100 has
            // less than 200 to its left, so ActualPlacement becomes Right. A target at X 1800 that
            // is 80 wide leaves 40 on its right, so it stays Left.
            switch (this.Placement)
            {
                case PlacementMode.Left:
                    //if not enough space on left, but enough on screen, change to right
                    if (targetPoint.X < this.Child.RenderSize.Width)
                    {
                        this.SetValue(BKPopup.ActualPlacementPropertyKey, PlacementMode.Right);
                    }
                    //if not enough space on right, but enough on screen, change to left
                    else if ((S_W - (targetPoint.X + TargetW)) <= this.Child.RenderSize.Width)
                    {
                        this.SetValue(BKPopup.ActualPlacementPropertyKey, PlacementMode.Left);
                    }
                    else if (targetPoint.X >= this.Child.RenderSize.Width && targetPoint.X < popupPoint.X)
                    {
                        this.SetValue(BKPopup.ActualPlacementPropertyKey, PlacementMode.Right);
                    }
                    break;

                // Right mirrors Left. Too little room to the right of the target turns it Left.
                // Too little room to the left keeps it Right. A target lying right of the popup's
                // current origin, with room to its left, turns it Left.
                case PlacementMode.Right:
                    if ((S_W - (targetPoint.X + TargetW)) <= this.Child.RenderSize.Width)
                    {
                        this.SetValue(BKPopup.ActualPlacementPropertyKey, PlacementMode.Left);
                    }

                    else if (targetPoint.X < this.Child.RenderSize.Width)
                    {
                        this.SetValue(BKPopup.ActualPlacementPropertyKey, PlacementMode.Right);
                    }
                    else if (targetPoint.X > this.Child.RenderSize.Width && targetPoint.X > popupPoint.X)
                    {
                        this.SetValue(BKPopup.ActualPlacementPropertyKey, PlacementMode.Left);
                    }
                    break;

                // Example for Top, on a 1080-high screen with a 150-high child: a target at Y 100
                // has less than 150 above it, so ActualPlacement becomes Bottom.
                case PlacementMode.Top:
                    if (targetPoint.Y < this.Child.RenderSize.Height)
                    {
                        this.SetValue(BKPopup.ActualPlacementPropertyKey, PlacementMode.Bottom);
                    }
                    else if ((S_H - (targetPoint.Y + TargetH)) <= this.Child.RenderSize.Height)
                    {
                        this.SetValue(BKPopup.ActualPlacementPropertyKey, PlacementMode.Top);
                    }
                    else if (targetPoint.Y >= this.Child.RenderSize.Height && targetPoint.Y < popupPoint.Y)
                    {
                        this.SetValue(BKPopup.ActualPlacementPropertyKey, PlacementMode.Bottom);
                    }
                    break;

                // Example for Bottom: a target at Y 950 that is 40 high leaves 1080 - 990 = 90
                // below it. That is at most 150, so ActualPlacement becomes Top.
                case PlacementMode.Bottom:
                    if ((S_H - (targetPoint.Y + TargetH)) <= this.Child.RenderSize.Height)
                    {
                        this.SetValue(BKPopup.ActualPlacementPropertyKey, PlacementMode.Top);
                    }

                    else if (targetPoint.Y < this.Child.RenderSize.Height)
                    {
                        this.SetValue(BKPopup.ActualPlacementPropertyKey, PlacementMode.Bottom);
                    }
                    else if (targetPoint.Y > this.Child.RenderSize.Height && targetPoint.Y > popupPoint.Y)
                    {
                        this.SetValue(BKPopup.ActualPlacementPropertyKey, PlacementMode.Top);
                    }
                    break;

                // Any other placement, such as Mouse, Center or Absolute, is reported as Custom.
                default:
                    this.SetValue(BKPopup.ActualPlacementPropertyKey, PlacementMode.Custom);
                    break;
            }

            // Left and Right set only the vertical alignment; Top and Bottom set only the
            // horizontal one; other placements leave both unchanged. Example: Left with the target
            // at Y 1000 on a 1080-high screen leaves 80 below the target's top. That is under a
            // 150-high child, so ActualVerticalAlignment becomes Bottom.
            switch (this.Placement)
            {
                case PlacementMode.Right:
                case PlacementMode.Left:
                    if ((S_H - targetPoint.Y) < this.Child.RenderSize.Height)
                        this.SetValue(BKPopup.ActualVerticalAlignmentPropertyKey, VerticalAlignment.Bottom);
                    else
                        this.SetValue(BKPopup.ActualVerticalAlignmentPropertyKey, VerticalAlignment.Top);
                    break;
                case PlacementMode.Bottom:
                case PlacementMode.Top:
                    if ((S_W - targetPoint.X) < this.Child.RenderSize.Width)
                        this.SetValue(BKPopup.ActualHorizontalAlignmentPropertyKey, HorizontalAlignment.Right);
                    else
                        this.SetValue(BKPopup.ActualHorizontalAlignmentPropertyKey, HorizontalAlignment.Left);
                    break;
            }

        }

        /// <summary>
        /// Makes Owner the window that contains PlacementTarget and attaches the move, close and
        /// visibility handlers. If no Window is found among the target's visual ancestors, Owner
        /// and the handlers stay as they are.
        /// </summary>
        private void FindAndUpdateOwner()
        {
            if (this.PlacementTarget == null)
            {
                if (this.subscribedToOwnerMove)
                {
                    Owner.LocationChanged -= Owner_LocationChanged;
                    this.PlacementTarget.LayoutUpdated -= Owner_LocationChanged;
                    this.PlacementTarget.IsVisibleChanged -= PlacementTarget_Disappearing;
                    Owner = null;
                    this.subscribedToOwnerMove = false;
                }
                return;
            }

            DependencyObject tempParent = VisualTreeHelper.GetParent(this.PlacementTarget);
            while (!(tempParent is Window) && tempParent != null)
                tempParent = VisualTreeHelper.GetParent(tempParent);

            // The target now sits in a different window from Owner, so the handlers leave the old
            // owner and target and move to the new window. Example: a popup whose Owner is the
            // main window, but whose target is inside a dialog, switches Owner to the dialog.
            if (tempParent != null && Owner != null && Owner != (tempParent as Window))
            {
                if (subscribedToOwnerMove)
                {
                    Owner.Closing -= Owner_Closing;
                    Owner.LocationChanged -= Owner_LocationChanged;
                    this.PlacementTarget.LayoutUpdated -= Owner_LocationChanged;
                    this.PlacementTarget.IsVisibleChanged -= PlacementTarget_Disappearing;
                }
                Owner = tempParent as Window;
                Owner.Closing += Owner_Closing;
                Owner.LocationChanged += Owner_LocationChanged;
                this.PlacementTarget.LayoutUpdated += Owner_LocationChanged;
                this.PlacementTarget.IsVisibleChanged += PlacementTarget_Disappearing;
                this.subscribedToOwnerMove = true;
            }
            else if (tempParent != null && Owner != null)
            {
                // The target's window is already Owner, so the handlers are attached only if they
                // are not attached yet, and a reopen does not add them twice.
                if (!this.subscribedToOwnerMove)
                {
                    Owner.Closing += Owner_Closing;
                    Owner.LocationChanged += Owner_LocationChanged;
                    this.PlacementTarget.LayoutUpdated += Owner_LocationChanged;
                    this.PlacementTarget.IsVisibleChanged += PlacementTarget_Disappearing;
                    this.subscribedToOwnerMove = true;
                }
            }
            else if (tempParent != null)
            {
                // There is no Owner yet, so the target's window becomes it.
                Owner = tempParent as Window;
                Owner.Closing += Owner_Closing;
                Owner.LocationChanged += Owner_LocationChanged;
                this.PlacementTarget.LayoutUpdated += Owner_LocationChanged;
                this.PlacementTarget.IsVisibleChanged += PlacementTarget_Disappearing;
                this.subscribedToOwnerMove = true;
            }

        } // FindAndUpdateOwner

        /// <summary>
        /// Runs on owner moves and target layout passes. When the target's screen position has
        /// changed, it repositions the popup and re-evaluates the actual placement. Does nothing
        /// while the popup is unloaded, the target is hidden or missing, or FollowPlacementTarget
        /// is off.
        /// </summary>
        private void MovePopupWithTarget()
        {
            if (this.IsLoaded && this.PlacementTarget != null && this.PlacementTarget.IsVisible && this.FollowPlacementTarget)
            {
                FrameworkElement FrameworkElement;
                try
                {
                    FrameworkElement = this.PlacementTarget as FrameworkElement;
                    if (FrameworkElement == null)
                        return;
                    Point ManipulationPoint = FrameworkElement.PointToScreen(new Point(0, 0));

                    // LayoutUpdated fires on many layout passes. Comparing with the buffered
                    // position skips the work when the target has not moved.
                    if (ManipulationPoint != this.bufferedTargetPosition)
                    {
                        this.bufferedTargetPosition = ManipulationPoint;
                        // Raising and then lowering HorizontalOffset leaves its value unchanged,
                        // but makes the popup recompute its position relative to the moved target.
                        this.HorizontalOffset++;
                        this.HorizontalOffset--;

                        DetermineActualPlacement();

                    }
                }
                catch (InvalidOperationException exe)
                {
                    // PointToScreen throws InvalidOperationException when the target is not
                    // connected to a presentation source. The message is stored in Tag and the
                    // popup lets go of the target; the next catch handles any other error the same
                    // way.
                    Tag = exe.Message;
                    this.Unsubscribe();
                    PlacementTarget = null;
                }
                catch (Exception exe)
                {
                    Tag = exe.Message;
                    this.Unsubscribe();
                    PlacementTarget = null;
                }
            }
        }

        #endregion Public methods

        #region Event handlers

        /// <summary>
        /// Also attached to the target's LayoutUpdated, so both window moves and target layout
        /// changes lead here. Nothing follows the target while the owner is minimized.
        /// </summary>
        private void Owner_LocationChanged(object sender, EventArgs e)
        {
            if (Owner.WindowState != WindowState.Minimized)
                this.MovePopupWithTarget();
        }

        /// <summary>
        /// When the owner window starts closing, all handlers and the target are released.
        /// </summary>
        private void Owner_Closing(object sender, EventArgs e)
        {
            this.Unsubscribe();
        }

        /// <summary>
        /// Hides the popup through Visibility whenever the target's IsVisible changes, in either
        /// direction.
        /// </summary>
        private void PlacementTarget_Disappearing(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {

            }
            Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Stops the timer and detaches its handler before opening, so that a later delay does not
        /// run this handler twice.
        /// </summary>
        private void OpenTimer_Tick(object sender, EventArgs e)
        {
            OpenTimer.Stop();
            OpenTimer.Tick -= OpenTimer_Tick;
            IsOpen = true;
        }

        /// <summary>
        /// The hide delay follows the same pattern: stop the timer, detach the handler, then close.
        /// </summary>
        private void CloseTimer_Tick(object sender, EventArgs e)
        {
            CloseTimer.Stop();
            CloseTimer.Tick -= CloseTimer_Tick;
            IsOpen = false;
        }
        #endregion Events
    }
}
