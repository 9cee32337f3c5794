using System.Windows.Media;
using OxyPlot;

namespace DORRIBEX.Shared.WPF.Helpers
{
    /// <summary>
    /// WPF side of the colour helpers: theme brushes and WPF colours to OxyPlot and System.Drawing
    /// colours (the core's ColorHelper works on System.Drawing colours).
    /// </summary>
    public static class ColorHelper
    {
        /// <summary>Colour of a solid brush; other brushes give transparent.</summary>
        private static Color ToColor(Brush brush) => (brush as SolidColorBrush)?.Color ?? Colors.Transparent;

        public static OxyColor ToOxyColor(this Color color) => OxyColor.FromArgb(color.A, color.R, color.G, color.B);

        public static OxyColor ToOxyColor(this Brush brush) => ToColor(brush).ToOxyColor();

        public static System.Drawing.Color ToDrawingColor(this Color color) => System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);

        public static System.Drawing.Color ToDrawingColor(this Brush brush) => ToColor(brush).ToDrawingColor();

        /// <summary>The brush's colour with the given alpha (0-255).</summary>
        public static Color ChangeAlphaTo(this Brush brush, int alpha)
        {
            var color = ToColor(brush);
            return Color.FromArgb((byte)alpha, color.R, color.G, color.B);
        }
    }
}
