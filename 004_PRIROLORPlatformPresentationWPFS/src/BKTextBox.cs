#region Using Directives

using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

#endregion


namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    /// <summary>
    /// Extends the original TextBox class with added control properties
    /// </summary>
    public class BKTextBox : TextBox
    {
        #region Internal Dependency Properties

        /// <summary>
        /// This flag is set only by the ValidationErrorHeader change callback and is internal, so
        /// the template can react to it while callers cannot set it directly.
        /// </summary>
        internal static readonly DependencyProperty HasValidationErrorHeaderProperty =
            DependencyProperty.Register("HasValidationErrorHeader", typeof(bool), typeof(BKTextBox),
                                         new FrameworkPropertyMetadata(false));

        #endregion Internal Dependency Properties


        #region Public Dependency Properties

        public static readonly DependencyProperty HintTextProperty = DependencyProperty.Register("HintText", typeof(string), typeof(BKTextBox), new PropertyMetadata(""));

        public static readonly DependencyProperty ReadOnlyRenderModeProperty = DependencyProperty.Register("ReadOnlyRenderMode", typeof(BKTextBoxReadOnlyRenderMode), typeof(BKTextBox),
            new PropertyMetadata(BKTextBoxReadOnlyRenderMode.Background, OnReadOnlyRenderModePropertyChanged));

        public static readonly DependencyProperty UpdateSourceOnKeyProperty = DependencyProperty.Register("UpdateSourceOnKey", typeof(Key), typeof(BKTextBox),
                                                                                                    new FrameworkPropertyMetadata(Key.None));

        public static readonly DependencyProperty UpdateSourceOnLostKeyboardFocusProperty = DependencyProperty.Register("UpdateSourceOnLostKeyboardFocus", typeof(bool),
                                                                                                        typeof(BKTextBox), new FrameworkPropertyMetadata(false));

        public static readonly DependencyProperty ValidationErrorHeaderProperty = DependencyProperty.Register("ValidationErrorHeader", typeof(string), typeof(BKTextBox),
                                                                                                   new FrameworkPropertyMetadata(null, OnValidationErrorHeaderPropertyChanged));

        #endregion Public Dependency Properties

        #region internal Properties

        internal bool HasValidationErrorHeader
        {
            get { return (bool)GetValue(HasValidationErrorHeaderProperty); }
            set { SetValue(HasValidationErrorHeaderProperty, value); ; }
        }

        #endregion Internal Properties


        #region Public Properties

        public string HintText
        {
            get { return (string)GetValue(HintTextProperty); }
            set { SetValue(HintTextProperty, value); }
        }

        /// <summary>
        /// The NoBackground mode also drops the box from tab order; every other mode puts it back.
        /// </summary>
        private static void OnReadOnlyRenderModePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            BKTextBox txt = d as BKTextBox;
            if (txt != null)
            {
                if ((BKTextBoxReadOnlyRenderMode)e.NewValue == BKTextBoxReadOnlyRenderMode.NoBackground)
                    txt.IsTabStop = false;
                else
                    txt.IsTabStop = true;
            }
        }

        public BKTextBoxReadOnlyRenderMode ReadOnlyRenderMode
        {
            get { return (BKTextBoxReadOnlyRenderMode)GetValue(ReadOnlyRenderModeProperty); }
            set { SetValue(ReadOnlyRenderModeProperty, value); }
        }

        public Key UpdateSourceOnKey
        {
            get { return (Key)GetValue(UpdateSourceOnKeyProperty); }
            set { SetValue(UpdateSourceOnKeyProperty, value); }
        }

        public bool UpdateSourceOnLostKeyboardFocus
        {
            get { return (bool)GetValue(UpdateSourceOnLostKeyboardFocusProperty); }
            set { SetValue(UpdateSourceOnLostKeyboardFocusProperty, value); }
        }

        /// <summary>
        /// Null and empty both count as no header, so the flag is true only for a non-empty string.
        /// </summary>
        private static void OnValidationErrorHeaderPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            BKTextBox txt = d as BKTextBox;
            if (txt != null)
            {
                if (string.IsNullOrEmpty((string)e.NewValue))
                    txt.HasValidationErrorHeader = false;
                else
                    txt.HasValidationErrorHeader = true;
            }
        }

        public string ValidationErrorHeader
        {
            get { return (string)GetValue(ValidationErrorHeaderProperty); }
            set { SetValue(ValidationErrorHeaderProperty, value); }
        }

        #endregion Public Properties


        #region Constructors

        public BKTextBox() { }

        static BKTextBox()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKTextBox), new FrameworkPropertyMetadata(typeof(BKTextBox)));
        }

        #endregion Constructors


        #region Protected Methods

        /// <summary>
        /// A source update runs only when a binding exists on Text; an unbound box ignores the
        /// trigger key. With the default Key.None the trigger never matches a real key.
        /// </summary>
        protected override void OnPreviewKeyUp(KeyEventArgs e)
        {
            base.OnPreviewKeyUp(e);

            // If the key that was just pressed was the trigger key specified in the UpdateSourceOnKey property,
            // then push the TextBox's text into the bound source property.  It is important to use PreviewKeyUp here
            // because regular KeyUp events are marked as handled by the TextBox class for Enter key presses.  It is desirable
            // to still attempt to update the source and run validation rules in this case.
            Key key = (Key)GetValue(UpdateSourceOnKeyProperty);
            if (e.Key == key)
            {
                BindingExpression b = GetBindingExpression(TextBox.TextProperty);
                if (b != null)
                    b.UpdateSource();
            }
        }

        // For the sake of the work-around for the focus-selection issue, we need
        // to track when the control got focus due to the mouse button being pressed.
        private bool focusThroughClick = false;

        /// <summary>
        /// Getting focus by mouse is noted here, before focus arrives, so that OnGotKeyboardFocus
        /// can skip SelectAll and keep the caret where the user clicked.
        /// </summary>
        protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseDown(e);

            // Clicks on a box that already has focus leave the flag alone, since no focus change
            // follows to reset it.
            if (!IsKeyboardFocused)
                focusThroughClick = true;
        }

        /// <summary>
        /// The base handler runs first; the source is pushed only when
        /// UpdateSourceOnLostKeyboardFocus is set and Text has a binding.
        /// </summary>
        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnLostKeyboardFocus(e);

            if (!UpdateSourceOnLostKeyboardFocus)
                return;

            // Push the text that is showing in the control into the underlying source property on LostKeyboardFocus
            BindingExpression b = GetBindingExpression(TextBox.TextProperty);
            if (b != null)
                b.UpdateSource();
        }

        /// <summary>
        /// Focus reached by keyboard selects all text. The call is queued at Render priority so it
        /// runs after the TextBox's own focus handling, which would otherwise undo the selection.
        /// </summary>
        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnGotKeyboardFocus(e);

            if (focusThroughClick) 
                focusThroughClick = false;
            else
                // Only invoke the SelectAll method if the TextBox did not get focus via a mouse button press
                this.Dispatcher.BeginInvoke(new System.Action(() => { this.SelectAll(); }), System.Windows.Threading.DispatcherPriority.Render);
        }
        #endregion Protected Methods
    }
}
