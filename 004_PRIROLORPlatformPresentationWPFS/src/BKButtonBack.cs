namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    using System.Windows;

    /// <summary>
    /// A button extended off of a button for use in Gems.
    /// </summary>
    public class BKButtonBack : BKButton
    {
        /// <summary>
        /// Initializes static members of the <see cref="BKButtonBack" /> class.
        /// </summary>
        static BKButtonBack()
        {
            // The back button gets its own default style, distinct from BKButton's, while keeping
            // its tracking and visibility behaviour.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKButtonBack), new FrameworkPropertyMetadata(typeof(BKButtonBack)));
        }
    }
}
