namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    using System.Windows;

    /// <summary>
    /// Class for creating a Toggle Button where ToggleType = Favorite Button
    /// </summary>
    public class BKFavoriteToggleButton : BKToggleButton
    {
        /// <summary>
        /// Initializes static members of the <see cref="BKFavoriteToggleButton" /> class
        /// </summary>
        static BKFavoriteToggleButton()
        {
            // Only the style key differs from BKToggleButton; all toggle behaviour is inherited.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKFavoriteToggleButton), new FrameworkPropertyMetadata(typeof(BKFavoriteToggleButton)));
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BKFavoriteToggleButton"/> class.
        /// Ctor.
        /// </summary>
        public BKFavoriteToggleButton()
            : base()
        {
        }
    }
}
