/*
 * A large toolbar toggle button that adds a size, an icon tint, a toggled border brush, gesture
 * text and an optional reversed check cycle to BKToggleButton. Each extra setting is a dependency
 * property with a default, so styles and bindings can drive it. OnToggle is the only change in
 * behaviour: on each click it reads InvertCheckStateOrder before choosing the next IsChecked
 * value.
 */
using System.Windows;
using System.Windows.Media;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKLargeToolBarToggleButton : BKToggleButton
    {
        /// <summary>
        /// Redeclares the base member on this type and forwards both get and set to
        /// BKToggleButton's UsageTrackingName without storing anything itself.
        /// </summary>
        public string UsageTrackingName
        {
            get { return base.UsageTrackingName; }
            set { base.UsageTrackingName = value; }
        }

        public static readonly DependencyProperty SizeProperty =
            DependencyProperty.Register("Size", typeof(BKToolBarButtonSize), typeof(BKLargeToolBarToggleButton), new PropertyMetadata(BKToolBarButtonSize.Large));
 
        public static readonly DependencyProperty TintIconProperty =
            DependencyProperty.Register("TintIcon", typeof(bool), typeof(BKLargeToolBarToggleButton), new PropertyMetadata(false));

        public static readonly DependencyProperty IconTintColorProperty =
            DependencyProperty.Register("IconTintColor", typeof(Color), typeof(BKLargeToolBarToggleButton), new PropertyMetadata(BKColors.LogoBlue));

        /// <summary>
        /// The default brush is looked up once, when the type is initialised, from the current
        /// application's resources; if Application.Current is null at that moment the default is
        /// null, and if the resource is absent or not a Brush the default is null.
        /// </summary>
        public static readonly DependencyProperty ToggledBorderProperty = 
            DependencyProperty.Register("ToggledBorder", typeof(Brush), typeof(BKLargeToolBarToggleButton), new PropertyMetadata(Application.Current != null ? Application.Current.TryFindResource("ToggledButtonBorder") as Brush : null));
 
        static BKLargeToolBarToggleButton()
    {
            // Registers this type as the default style key, so a style keyed to
            // BKLargeToolBarToggleButton is used instead of the base button's style.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKLargeToolBarToggleButton), new FrameworkPropertyMetadata(typeof(BKLargeToolBarToggleButton)));
 
        }
 
        public BKToolBarButtonSize Size
        {
            get { return (BKToolBarButtonSize)GetValue(SizeProperty); }
            set { SetValue(SizeProperty, value); }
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
 
        public Brush ToggledBorder
        {
            get { return (Brush)GetValue(ToggledBorderProperty); }
            set { SetValue(ToggledBorderProperty, value); }
        }

        public static readonly DependencyProperty InvertCheckStateOrderProperty =
   DependencyProperty.Register("InvertCheckStateOrder", typeof(bool), typeof(BKLargeToolBarToggleButton), new UIPropertyMetadata(false));

        public bool InvertCheckStateOrder
        {
            get { return (bool)GetValue(InvertCheckStateOrderProperty); }
            set { SetValue(InvertCheckStateOrderProperty, value); }
        }

        public static readonly DependencyProperty InputGestureTextProperty = DependencyProperty.Register("InputGestureText", typeof(string), typeof(BKLargeToolBarToggleButton), new PropertyMetadata(""));

        public string InputGestureText
        {
            get { return (string)GetValue(InputGestureTextProperty); }
            set { SetValue(InputGestureTextProperty, value); }
        }

        /// <summary>
        /// The inverted order runs backwards through ToggleButton's usual false, true, null cycle:
        /// true goes to false, false goes to null when IsThreeState is set and to true otherwise,
        /// and null goes to true. With IsThreeState on, the sequence is true, false, null, true;
        /// with it off the button simply alternates.
        /// </summary>
        protected override void OnToggle()
        {
            if (InvertCheckStateOrder)
            {
                if (IsChecked == true)
                {
                    IsChecked = false;
                }
                else if (IsChecked == false)
                {
                    // The cast to bool? gives both branches of the conditional the same type.
                    // Without three states, false leads straight back to true.
                    IsChecked = IsThreeState ? null : (bool?)true;
                }
                else
                {
                    IsChecked = true;
                }
            }
            else
            {
                // With the flag off, the normal toggle cycle applies, including any OnToggle
                // behaviour in BKToggleButton.
                base.OnToggle();
            }
        }

    }
}
