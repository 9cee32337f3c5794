namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Represents a styled list box.
    /// </summary>
    public class BKListBox : ListBox
    {
        /// <summary>
        /// Initializes static members of the <see cref="BKListBox"/> class.
        /// </summary>
        static BKListBox()
        {
            // Selects the style keyed by this type instead of the standard ListBox look.
            DefaultStyleKeyProperty.OverrideMetadata(
                typeof(BKListBox),
                new FrameworkPropertyMetadata(typeof(BKListBox)));
        }
    }
}
