/*
 * Text box that adds a ClearButtonVisibility setting and registers its own default style key, so a
 * theme style keyed by this type is looked up and can read the setting for its clear button.
 */
using System.Windows;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKClearableTextBox : BKTextBox
    {
        /// <summary>
        /// Defaults to OnHover, so the clear button follows hover state unless a style or binding
        /// sets another mode.
        /// </summary>
        public static readonly DependencyProperty ClearButtonVisibilityProperty = DependencyProperty.Register("ClearButtonVisibility", typeof(BKInteractiveElementVisibility), typeof(BKClearableTextBox),
            new PropertyMetadata(BKInteractiveElementVisibility.OnHover));

        #region Constructors
        static BKClearableTextBox()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKClearableTextBox), new FrameworkPropertyMetadata(typeof(BKClearableTextBox)));
        }
        #endregion Constructors

        #region Public methods
        public BKInteractiveElementVisibility ClearButtonVisibility
        {
            get { return (BKInteractiveElementVisibility)GetValue(ClearButtonVisibilityProperty); }
            set { SetValue(ClearButtonVisibilityProperty, value); }
        }
        #endregion Public methods
    }
}
