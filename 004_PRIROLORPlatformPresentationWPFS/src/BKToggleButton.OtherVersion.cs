namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    using System.Windows;
    using System.Windows.Controls.Primitives;

    /// <summary>
    /// A custom control extended off of a toggle button for use in Gems.
    /// </summary>
    public class BKToggleButton : ToggleButton
    {
        /// <summary>
        /// Initializes static members of the <see cref="BKToggleButton" /> class
        /// </summary>
        static BKToggleButton()
        {
            // Derived toggle buttons such as BKFavoriteToggleButton override this key again to get
            // their own style.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKToggleButton), new FrameworkPropertyMetadata(typeof(BKToggleButton)));
        }
    }
}
