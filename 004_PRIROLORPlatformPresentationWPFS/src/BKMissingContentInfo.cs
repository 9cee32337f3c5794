namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;

    /// <summary>
    /// Represents info displayed for missing content, such as content that is not found.
    /// </summary>
    public class BKMissingContentInfo : Label
    {
        /// <summary>
        /// Identifies the Icon dependency property.
        /// </summary>
        public static readonly DependencyProperty IconProperty;

        /// <summary>
        /// Identifies the IsInverted dependency property.
        /// </summary>
        public static readonly DependencyProperty IsInvertedProperty;

        /// <summary>
        /// Initializes static members of the <see cref="BKMissingContentInfo"/> class.
        /// </summary>
        static BKMissingContentInfo()
        {
            // The icon defaults to null, so the template must tolerate a missing image.
            IconProperty = DependencyProperty.Register("Icon", typeof(ImageSource), typeof(BKMissingContentInfo), new PropertyMetadata(null));
            // The default of false means not inverted; the style decides what inverted looks like.
            IsInvertedProperty = DependencyProperty.Register("IsInverted", typeof(bool), typeof(BKMissingContentInfo), new PropertyMetadata(false));

            // The style key override keeps Label's default look from being applied in place of
            // this control's own style.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKMissingContentInfo),
                new FrameworkPropertyMetadata(typeof(BKMissingContentInfo)));
        }

        /// <summary>
        /// Gets or sets the icon.
        /// </summary>
        public ImageSource Icon
        {
            get
            {
                return (ImageSource)this.GetValue(IconProperty);
            }

            set
            {
                this.SetValue(IconProperty, value);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this is inverted.
        /// </summary>
        public bool IsInverted
        {
            get
            {
                return (bool)this.GetValue(IsInvertedProperty);
            }

            set
            {
                this.SetValue(IsInvertedProperty, value);
            }
        }
    }
}
