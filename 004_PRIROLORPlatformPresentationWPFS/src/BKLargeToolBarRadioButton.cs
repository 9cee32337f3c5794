/*
 * Provides a toolbar radio button with the same size, icon, tint and shortcut-text properties as
 * the large toolbar button, plus two brushes for the checked look. Icon changes drive HasIcon
 * through a change callback. The toggled brushes take their defaults from application resources
 * looked up once, when the dependency property fields are initialised. Checking and grouping come
 * from RadioButton; this class adds no click handling or usage tracking.
 */
#region Using Directives

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

#endregion Using Directives

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKLargeToolBarRadioButton : RadioButton
    {
        #region Public Properties

        public BKToolBarButtonSize Size
        {
            get { return (BKToolBarButtonSize)GetValue(SizeProperty); }
            set { SetValue(SizeProperty, value); }
        }

        public ImageSource Icon
        {
            get { return (ImageSource)GetValue(IconProperty); }
            set { SetValue(IconProperty, value); }
        }

        /// <summary>
        /// Any non-null icon sets HasIcon true and a null icon sets it false, so templates can
        /// switch on HasIcon alone.
        /// </summary>
        private static void OnIconPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            BKLargeToolBarRadioButton btn = d as BKLargeToolBarRadioButton;
            if (btn != null)
                btn.HasIcon = (e.NewValue != null);
        }

        public bool HasIcon
        {
            get { return (bool)GetValue(HasIconProperty); }
            set { SetValue(HasIconProperty, value); }
        }

        public bool TintIcon
        {
            get { return (bool)GetValue(TintIconProperty); }
            set { SetValue(TintIconProperty, value); }
        }

        public Color IconTintColor
        {
            get { return (Color)GetValue(IconTintColorProperty); }
            set { SetValue(IconTintColorProperty, value); }
        }

        /// <summary>
        /// Only stored here; nothing in this class applies the brush, so it takes effect only where
        /// the style or template binds to it.
        /// </summary>
        public Brush ToggledBackground
        {
            get { return (Brush)GetValue(ToggledBackgroundProperty); }
            set { SetValue(ToggledBackgroundProperty, value); }
        }

        public Brush ToggledBorder
        {
            get { return (Brush)GetValue(ToggledBorderProperty); }
            set { SetValue(ToggledBorderProperty, value); }
        }

        public string InputGestureText
        {
            get { return (string)GetValue(InputGestureTextProperty); }
            set { SetValue(InputGestureTextProperty, value); }
        }

        #endregion Public Properties



        #region Dependency Properties

        /// <summary>
        /// With no value set, the size reads as Large.
        /// </summary>
        public static readonly DependencyProperty SizeProperty = DependencyProperty.Register("Size", typeof(BKToolBarButtonSize), typeof(BKLargeToolBarRadioButton),
                                                                                           new PropertyMetadata(BKToolBarButtonSize.Large));

        public static readonly DependencyProperty IconProperty = DependencyProperty.Register("Icon", typeof(ImageSource), typeof(BKLargeToolBarRadioButton),
            new PropertyMetadata(null, OnIconPropertyChanged));

        public static readonly DependencyProperty HasIconProperty = DependencyProperty.Register("HasIcon", typeof(bool), typeof(BKLargeToolBarRadioButton),
                                                                                    new PropertyMetadata(false));

        public static readonly DependencyProperty TintIconProperty = DependencyProperty.Register("TintIcon", typeof(bool), typeof(BKLargeToolBarRadioButton),
                                                                                           new PropertyMetadata(false));

        /// <summary>
        /// The default tint is the BKColors.LogoBlue value captured at registration.
        /// </summary>
        public static readonly DependencyProperty IconTintColorProperty = DependencyProperty.Register("IconTintColor", typeof(Color), typeof(BKLargeToolBarRadioButton),
                                                                                             new PropertyMetadata(BKColors.LogoBlue));

        /// <summary>
        /// The default is resolved from the ToggledButtonBackground resource once, when the static
        /// fields run. It becomes null if no Application exists yet or the key is not found.
        /// Resources added or replaced later do not change this default. A resource under that key
        /// that is not a Brush makes the cast throw during type initialisation.
        /// </summary>
        public static readonly DependencyProperty ToggledBackgroundProperty = DependencyProperty.Register("ToggledBackground", typeof(Brush), typeof(BKLargeToolBarRadioButton),
                                                                                             new PropertyMetadata(Application.Current != null ? (Brush)Application.Current.TryFindResource("ToggledButtonBackground") : null));

        /// <summary>
        /// Resolved once in the same way as the background default, from the ToggledButtonBorder
        /// resource, and null when there is no Application or no such key.
        /// </summary>
        public static readonly DependencyProperty ToggledBorderProperty = DependencyProperty.Register("ToggledBorder", typeof(Brush), typeof(BKLargeToolBarRadioButton),
                                                                                           new PropertyMetadata(Application.Current != null ? (Brush)Application.Current.TryFindResource("ToggledButtonBorder") : null));

        public static readonly DependencyProperty InputGestureTextProperty = DependencyProperty.Register("InputGestureText", typeof(string), typeof(BKLargeToolBarRadioButton),
                                                                                               new PropertyMetadata(""));
        #endregion Dependency Properties

        #region Constructors

        static BKLargeToolBarRadioButton()
        {
            // Redirects style lookup from RadioButton's style to one keyed by this type.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKLargeToolBarRadioButton), new FrameworkPropertyMetadata(typeof(BKLargeToolBarRadioButton)));
        }

        #endregion Constructors
    }
}
