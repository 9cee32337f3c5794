namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Represents the animation used to indicate a user should wait until the program has completed its process.
    /// </summary>
    public class BKWaitAnimation : Label
    {
        /// <summary>
        /// Initializes static members of the <see cref="BKWaitAnimation"/> class.
        /// </summary>
        static BKWaitAnimation()
        {
            // The animation itself lives in the style keyed by this type; the class only supplies
            // that key.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKWaitAnimation),
               new FrameworkPropertyMetadata(typeof(BKWaitAnimation)));
        }
    }
}
