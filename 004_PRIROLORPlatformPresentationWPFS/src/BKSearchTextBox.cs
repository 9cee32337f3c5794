/*
 * Extends BKTextBox with a bubbling Search routed event, a clear button taken from the template,
 * and a HasText flag and watermark text for the template. A DispatcherTimer owned by each instance
 * delays Search. In Instant mode each text change restarts the timer, so Search fires once typing
 * pauses for SearchEventTimeDelay. In the other mode the first change starts the timer, and later
 * changes do not push it back. Return stops the timer and raises Search at once, and Escape
 * empties the text in Instant mode. The tick handler stops the timer before raising, so each start
 * yields at most one Search.
 */
#region Using Directives

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;

#endregion Using Directives

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    /// <summary>
    /// A text box control with a Search trigger event, and a watersign
    /// </summary>
    public class BKSearchTextBox : BKTextBox
    {
        #region Dependency Properties

        public static readonly DependencyProperty HasTextProperty = DependencyProperty.Register("HasText", typeof(bool), typeof(BKSearchTextBox),
            new PropertyMetadata(false));

        public static readonly DependencyProperty WatersignProperty = DependencyProperty.Register("Watersign", typeof(string), typeof(BKSearchTextBox),
            new PropertyMetadata("Search"));

        public static readonly DependencyProperty ClearToolTipProperty = DependencyProperty.Register("ClearToolTip", typeof(string), typeof(BKSearchTextBox),
            new PropertyMetadata(null));

        public static readonly DependencyProperty SearchModeProperty = DependencyProperty.Register("SearchMode", typeof(BKTextBoxSearchMode), typeof(BKSearchTextBox),
            new PropertyMetadata(BKTextBoxSearchMode.Instant));

        /// <summary>
        /// The default delay is 500 milliseconds. Changing it goes through
        /// OnSearchEventTimeDelayChanged, which copies the new value onto the timer.
        /// </summary>
        public static readonly DependencyProperty SearchEventTimeDelayProperty = DependencyProperty.Register("SearchEventTimeDelay", typeof(Duration), typeof(BKSearchTextBox),
            new FrameworkPropertyMetadata(new Duration(TimeSpan.FromMilliseconds(500)), OnSearchEventTimeDelayChanged));

        public static readonly RoutedEvent SearchEvent =
            EventManager.RegisterRoutedEvent("Search", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(BKSearchTextBox));

        #endregion Dependency Properties

        #region Private Fields

        private DispatcherTimer searchEventDelayTimer = null;
        private Button part_ClearButton;

        #endregion Private Fields

        #region Constructors

        /// <summary>
        /// The interval is copied from the property here because the change callback runs only when
        /// a value is set, not for the 500 ms default.
        /// </summary>
        public BKSearchTextBox()
        {
            searchEventDelayTimer = new DispatcherTimer();
            searchEventDelayTimer.Interval = SearchEventTimeDelay.TimeSpan;
            // Subscribing through WeakEventManager means the Tick subscription alone does not keep
            // this control reachable.
            WeakEventManager<DispatcherTimer, EventArgs>.AddHandler(searchEventDelayTimer, "Tick", OnSeachEventDelayTimerTick);
        }

        static BKSearchTextBox()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKSearchTextBox), new FrameworkPropertyMetadata(typeof(BKSearchTextBox)));
        }

        #endregion Constructors

        #region Protected methods

        /// <summary>
        /// If the template has no Button named PART_ClearButton, the control still works but offers
        /// no clear action.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Wire up the Clear button
            part_ClearButton = GetTemplateChild("PART_ClearButton") as Button;
            if (part_ClearButton != null)
                WeakEventManager<Button, RoutedEventArgs>.AddHandler(part_ClearButton, "Click", Part_ClearButton_Click);
        }

        /// <summary>
        /// Assigning an empty string raises OnTextChanged when the text was non-empty. That clears
        /// HasText and starts the delay timer, so a Search for the empty text follows after the
        /// delay.
        /// </summary>
        private void Part_ClearButton_Click(object sender, RoutedEventArgs e)
        {
            this.Text = "";
        }

        #endregion Protected methods

        #region Protected Properties

        public bool HasText
        {
            get { return (bool)GetValue(HasTextProperty); }
            set { SetValue(HasTextProperty, value); }
        }

        public string Watersign
        {
            get { return (string)GetValue(WatersignProperty); }
            set { SetValue(WatersignProperty, value); }
        }

        public string ClearToolTip
        {
            get { return (string)GetValue(ClearToolTipProperty); }
            set { SetValue(ClearToolTipProperty, value); }
        }

        public BKTextBoxSearchMode SearchMode
        {
            get { return (BKTextBoxSearchMode)GetValue(SearchModeProperty); }
            set { SetValue(SearchModeProperty, value); }
        }

        /// <summary>
        /// Stopping the timer after changing its interval cancels any pending delayed Search. The
        /// next text change or Return key starts over under the new delay.
        /// </summary>
        private static void OnSearchEventTimeDelayChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            BKSearchTextBox ctrl = d as BKSearchTextBox;
            if (ctrl != null)
            {
                ctrl.searchEventDelayTimer.Interval = ((Duration)e.NewValue).TimeSpan;
                ctrl.searchEventDelayTimer.Stop();
            }
        }

        public Duration SearchEventTimeDelay
        {
            get { return (Duration)GetValue(SearchEventTimeDelayProperty); }
            set { SetValue(SearchEventTimeDelayProperty, value); }
        }

        #endregion Protected Properties

        #region Public Events

        public event RoutedEventHandler Search
        {
            add { AddHandler(SearchEvent, value); }
            remove { RemoveHandler(SearchEvent, value); }
        }

        #endregion Public Events

        #region Protected Methods

        protected override void OnTextChanged(System.Windows.Controls.TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            // HasText is recomputed on every change, so it stays false only while Text is empty.
            HasText = (Text.Length > 0);
            // Example with a 500 ms delay and changes at 0, 300 and 600 ms. Instant mode restarts
            // the countdown each time, so Search fires once, at 1100 ms. The other branch starts
            // the timer only when idle, so Search fires at 500 ms, and the change at 600 ms starts
            // a second countdown that fires at 1100 ms.
            if (this.SearchMode == BKTextBoxSearchMode.Instant)
            {
                searchEventDelayTimer.Stop();
                searchEventDelayTimer.Start();
            }
            else if (!searchEventDelayTimer.IsEnabled)
            {
                searchEventDelayTimer.Start();
            }
        }

        /// <summary>
        /// Escape and Return are consumed here without calling base.OnKeyDown. Escape outside
        /// Instant mode falls through to the base handling.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Escape && SearchMode == BKTextBoxSearchMode.Instant)
            {
                Text = "";
            }
            else if (e.Key == Key.Return || e.Key == Key.Return)
            {
                // Stopping first prevents a pending delayed Search from firing again right after
                // this immediate one.
                searchEventDelayTimer.Stop();
                RaiseSearchEvent();
            }
            else
            {
                base.OnKeyDown(e);
            }
        }

        /// <summary>
        /// Stopping before raising makes each timer start yield a single Search, because a
        /// DispatcherTimer otherwise keeps ticking at its interval.
        /// </summary>
        private void OnSeachEventDelayTimerTick(object o, EventArgs e)
        {
            searchEventDelayTimer.Stop();
            RaiseSearchEvent();
        }

        /// <summary>
        /// The event args carry no text, so Search handlers read the control's Text themselves. The
        /// event bubbles up from this control.
        /// </summary>
        private void RaiseSearchEvent()
        {
            RoutedEventArgs Args = new RoutedEventArgs(SearchEvent);
            RaiseEvent(Args);
        }

        #endregion Protected Methods
    }
}
