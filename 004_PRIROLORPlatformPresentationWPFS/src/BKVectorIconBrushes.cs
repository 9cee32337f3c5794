using System.Windows;
using System.Windows.Media;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    /// <summary>
    /// Provides access to the "VectorIcon" Brush Resources.
    /// </summary>
    public static class BKVectorIconBrushes
    {
        /// <summary>
        /// Gets a Brush representing the BlackIcon.
        /// </summary>
        public static Brush BlackIcon => KeyToBrush(nameof(BlackIcon));

        /// <summary>
        /// Gets a Brush representing the BlackIcon with 5% Alpha ("Opacity").
        /// </summary>
        public static Brush BlackIconAlpha5 => KeyToBrush(nameof(BlackIconAlpha5));

        /// <summary>
        /// Gets a Brush representing the BlackIcon with 10% Alpha ("Opacity").
        /// </summary>
        public static Brush BlackIconAlpha10 => KeyToBrush(nameof(BlackIconAlpha10));

        /// <summary>
        /// Gets a Brush representing the BlackIcon with 30% Alpha ("Opacity").
        /// </summary>
        public static Brush BlackIconAlpha30 => KeyToBrush(nameof(BlackIconAlpha30));

        /// <summary>
        /// Gets a Brush representing the BlackIcon with 50% Alpha ("Opacity").
        /// </summary>
        public static Brush BlackIconAlpha50 => KeyToBrush(nameof(BlackIconAlpha50));

        /// <summary>
        /// Gets a Brush representing the BlackIcon with 66% Alpha ("Opacity").
        /// </summary>
        public static Brush BlackIconAlpha66 => KeyToBrush(nameof(BlackIconAlpha66));

        /// <summary>
        /// Gets a Brush representing the WhiteIcon.
        /// </summary>
        public static Brush WhiteIcon => KeyToBrush("WhiteIcon");

        /// <summary>
        /// Gets a Brush representing the WhiteIcon with 5% Alpha ("Opacity").
        /// </summary>
        public static Brush WhiteIconAlpha5 => KeyToBrush("WhiteIconAlpha5");

        /// <summary>
        /// Gets a Brush representing the WhiteIcon with 10% Alpha ("Opacity").
        /// </summary>
        public static Brush WhiteIconAlpha10 => KeyToBrush("WhiteIconAlpha10");

        /// <summary>
        /// Gets a Brush representing the WhiteIcon with 30% Alpha ("Opacity").
        /// </summary>
        public static Brush WhiteIconAlpha30 => KeyToBrush("WhiteIconAlpha30");

        /// <summary>
        /// Gets a Brush representing the WhiteIcon with 50% Alpha ("Opacity").
        /// </summary>
        public static Brush WhiteIconAlpha50 => KeyToBrush("WhiteIconAlpha50");

        /// <summary>
        /// Gets a Brush representing the WhiteIcon with 66% Alpha ("Opacity").
        /// </summary>
        public static Brush WhiteIconAlpha66 => KeyToBrush("WhiteIconAlpha66");

        /// <summary>
        /// Convert key to Brush
        /// </summary>
        /// <param name="ShortID"></param>
        /// <returns></returns>
        private static Brush KeyToBrush(string ShortID)
        {
            // The key is this type plus the short ID with "PRIROLOR" in front, e.g.
            // "BlackIconAlpha5" looks up "PRIROLORBlackIconAlpha5". The Black properties pass
            // nameof, so renaming one changes the key it asks for, but the White properties pass
            // fixed strings and do not. Application.Current must exist, and FindResource throws
            // ResourceReferenceKeyNotFoundException when no key matches. So every property here
            // works only inside a running WPF application whose resources include these keys.
            Brush brush = (Brush)Application.Current.FindResource(new ComponentResourceKey(typeof(BKVectorIconBrushes), $"PRIROLOR{ShortID}"));
            // Freeze acts on the instance FindResource returned, not on a copy. Every later user
            // of that resource sees a read-only brush, and a brush that cannot be frozen throws
            // here.
            brush.Freeze();
            return brush;
        }
    }
}
