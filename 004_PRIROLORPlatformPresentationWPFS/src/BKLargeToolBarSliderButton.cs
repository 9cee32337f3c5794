/*
 * Extends BKToggleButton with a size, separate icons and labels for the off and on states, and a
 * mode selecting how the button presents itself. All of these are dependency properties with
 * defaults of Large, no icons, empty labels and Label mode. The class never reads them itself, so
 * the styles and templates that bind to them decide what is shown. UsageTrackingName is re-exposed
 * but stored by the base class.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKLargeToolBarSliderButton : BKToggleButton
    {
        #region Public Properties


        /// <summary>
        /// Declared with new but forwarding both get and set to the base member, so access through
        /// either type reaches the same stored value.
        /// </summary>
        public new string UsageTrackingName
        {
            get { return base.UsageTrackingName; }
            set { base.UsageTrackingName = value; }
        }

        public BKToolBarButtonSize Size
        {
            get { return (BKToolBarButtonSize)GetValue(SizeProperty); }
            set { SetValue(SizeProperty, value); }
        }

        /// <summary>
        /// Defaults to null. Nothing here falls back to the other state's icon when one of the two
        /// is left unset.
        /// </summary>
        public ImageSource OffStateIcon
        {
            get { return (ImageSource)GetValue(OffStateIconProperty); }
            set { SetValue(OffStateIconProperty, value); }
        }

        public ImageSource OnStateIcon
        {
            get { return (ImageSource)GetValue(OnStateIconProperty); }
            set { SetValue(OnStateIconProperty, value); }
        }

        /// <summary>
        /// Both labels default to the empty string, not null, so bindings that show them get text
        /// even when unset.
        /// </summary>
        public string OffStateLabel
        {
            get { return (string)GetValue(OffStateLabelProperty); }
            set { SetValue(OffStateLabelProperty, value); }
        }

        public string OnStateLabel
        {
            get { return (string)GetValue(OnStateLabelProperty); }
            set { SetValue(OnStateLabelProperty, value); }
        }

        /// <summary>
        /// Defaults to Label when no value is set.
        /// </summary>
        public BKSliderButtonMode SliderButtonMode
        {
            get { return (BKSliderButtonMode)GetValue(SliderButtonModeProperty); }
            set { SetValue(SliderButtonModeProperty, value); }
        }

        #endregion Public Properties



        #region Dependency Properties

        /// <summary>
        /// With no value set, the size reads as Large.
        /// </summary>
        public static readonly DependencyProperty SizeProperty = DependencyProperty.Register("Size", typeof(BKToolBarButtonSize), typeof(BKLargeToolBarSliderButton),
                                                                                           new PropertyMetadata(BKToolBarButtonSize.Large));

        public static readonly DependencyProperty OffStateIconProperty = DependencyProperty.Register("OffStateIcon", typeof(ImageSource), typeof(BKLargeToolBarSliderButton),
                                                                                           new PropertyMetadata(null));

        public static readonly DependencyProperty OnStateIconProperty = DependencyProperty.Register("OnStateIcon", typeof(ImageSource), typeof(BKLargeToolBarSliderButton),
                                                                                           new PropertyMetadata(null));

        public static readonly DependencyProperty OffStateLabelProperty = DependencyProperty.Register("OffStateLabel", typeof(string), typeof(BKLargeToolBarSliderButton),
                                                                                               new PropertyMetadata(""));

        public static readonly DependencyProperty OnStateLabelProperty = DependencyProperty.Register("OnStateLabel", typeof(string), typeof(BKLargeToolBarSliderButton),
                                                                                               new PropertyMetadata(""));

        public static readonly DependencyProperty SliderButtonModeProperty = DependencyProperty.Register("SliderButtonMode", typeof(BKSliderButtonMode), typeof(BKLargeToolBarSliderButton),
                                                                                               new PropertyMetadata(BKSliderButtonMode.Label));
        #endregion Dependency Properties

        #region Constructors

        static BKLargeToolBarSliderButton()
        {
            // Points style lookup at a style keyed by this type rather than the one the base class
            // would use.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKLargeToolBarSliderButton), new FrameworkPropertyMetadata(typeof(BKLargeToolBarSliderButton)));
        }

        #endregion Constructors
    }
}
