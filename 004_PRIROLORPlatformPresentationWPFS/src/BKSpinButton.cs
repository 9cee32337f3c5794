namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;

    /// <summary>
    /// A custom control extended off of a slider for use in Gems
    /// </summary>
    [TemplatePart(Name = BKSliders.PART_THUMB, Type = typeof(Thumb))]
    [TemplatePart(Name = BKSliders.PART_SPINPLUS, Type = typeof(Button))]
    [TemplatePart(Name = BKSliders.PART_SPINMINUS, Type = typeof(Button))]
    public class BKSpinButton : Slider
    {
        /// <summary>
        /// An occurence to use as a key to the <see cref="RoutedProperty" />
        /// </summary>
        public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.Register("CornerRadius", typeof(CornerRadius), typeof(BKSpinButton), new PropertyMetadata(new CornerRadius(1.0)));

        /// <summary>
        /// Initializes static members of the <see cref="BKSpinButton" /> class
        /// </summary>
        static BKSpinButton()
        {
            // The theme style supplies the thumb and plus/minus spin parts named in the
            // TemplatePart attributes.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKSpinButton), new FrameworkPropertyMetadata(typeof(BKSpinButton)));
        }

        /// <summary>
        /// Called when Value property changes.
        /// </summary>
        /// <param name="d">The dependency object on which the property has been changed.</param>
        /// <param name="baseValue">PropertyChanged args.</param>
        private static void OnValuePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs baseValue)
        {
        }

        /// <summary>
        /// Increase the value by the "large" amount.
        /// </summary>
        protected override void OnIncreaseLarge()
        {
            // A large increase from Maximum wraps round to Minimum. For example, with a 0–10 range
            // and Value 10, the result is 0. Below the maximum the base step clamps at Maximum and
            // does not wrap.
            if (this.Value == this.Maximum)
            {
                // The base call still runs first, so its effects occur before the wrap assignment.
                base.OnIncreaseLarge();
                this.Value = this.Minimum;
            }
            else
            {
                base.OnIncreaseLarge();
            }
        }

        /// <summary>
        /// Decrease the value by the "large" amount.
        /// </summary>
        protected override void OnDecreaseLarge()
        {
            // A large decrease from Minimum wraps round to Maximum. For example, with a 0–10 range
            // and Value 0, the result is 10.
            if (this.Value == this.Minimum)
            {
                base.OnDecreaseLarge();
                this.Value = this.Maximum;
            }
            else
            {
                base.OnDecreaseLarge();
            }
        }

        /// <summary>
        /// Gets or sets the corner radius.
        /// </summary>
        /// <value>The corner radius.</value>
        public CornerRadius CornerRadius
        {
            // The default radius is 1, unlike BKButton's 0.
            get { return (CornerRadius)this.GetValue(CornerRadiusProperty); }
            set { this.SetValue(CornerRadiusProperty, value); }
        }
    }
}
