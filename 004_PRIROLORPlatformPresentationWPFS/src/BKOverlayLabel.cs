namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Represents the label used for overlay messages.
    /// </summary>
    public class BKOverlayLabel : Label
    {
        /// <summary>
        /// Initializes static members of the <see cref="BKOverlayLabel"/> class.
        /// </summary>
        static BKOverlayLabel()
        {
            // Without this override the overlay label would use the plain Label style.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKOverlayLabel),
                new FrameworkPropertyMetadata(typeof(BKOverlayLabel)));
        }
    }
}
