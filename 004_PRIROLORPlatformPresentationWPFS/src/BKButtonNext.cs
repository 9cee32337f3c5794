namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    using System.Windows;

    /// <summary>
    /// Class for creating a NextButton.
    /// </summary>
    public class BKButtonNext : BKButton
    {
        /// <summary>
        /// Initializes static members of the <see cref="BKButtonNext" /> class
        /// </summary>
        static BKButtonNext()
        {
            // The next button is keyed to its own theme style; its behaviour is inherited
            // unchanged from BKButton.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKButtonNext), new FrameworkPropertyMetadata(typeof(BKButtonNext)));
        }
    }
}
