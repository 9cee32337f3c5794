namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    using System.Windows;

    /// <summary>
    /// Represents a text block displayed inside a list box.
    /// </summary>
    public class BKListBoxTextBlock : BKTextBlock
    {
        /// <summary>
        /// Initializes static members of the <see cref="BKListBoxTextBlock"/> class.
        /// </summary>
        static BKListBoxTextBlock()
        {
            // The style key lets list text have its own style separate from the base text block's.
            DefaultStyleKeyProperty.OverrideMetadata(
                typeof(BKListBoxTextBlock),
                new FrameworkPropertyMetadata(typeof(BKListBoxTextBlock)));
        }
    }
}
