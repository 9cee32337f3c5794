using System.Windows.Media;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    /// <summary>
    /// Returns the correct background alternsating gradient colors to render
    /// proper colors for given named theme colors.
    /// </summary>
    public class BKThemeColorBrushes
    {
        /// <summary>
        /// Gets a SolidColorBrush representing the Default theme color
        /// </summary>
        public static Brush Default => CreateBrush(Color.FromRgb(178, 199, 191));

        /// <summary>
        /// Gets a SolidColorBrush representing the Coral theme color
        /// </summary>
        public static Brush Coral => CreateBrush(Color.FromRgb(205, 90, 43));

        /// <summary>
        /// Gets a SolidColorBrush representing the DarkBlue theme color
        /// </summary>
        public static Brush DarkBlue => CreateBrush(Color.FromRgb(11, 75, 115));

        /// <summary>
        /// Gets a SolidColorBrush representing the DarkTeal theme color
        /// </summary>
        public static Brush DarkTeal => CreateBrush(Color.FromRgb(66, 102, 99));

        /// <summary>
        /// Gets a SolidColorBrush representing the Green theme color
        /// </summary>
        public static Brush Green => CreateBrush(Color.FromRgb(127, 161, 49));

        /// <summary>
        /// Create a frozen brush.
        /// </summary>
        private static Brush CreateBrush(Color clr)
        {
            // Each property read builds a new brush. Two reads of the same property give separate
            // instances with the same colour, so callers should not compare theme brushes by
            // reference.
            Brush brush = new SolidColorBrush(clr);
            // A frozen brush is read-only and can be shared across threads. Changing its Color
            // afterwards throws InvalidOperationException, so callers wanting a modified colour
            // must Clone it first.
            brush.Freeze();
            return brush;
        }
    }
}
