using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PRIROLOR.Platform.Presentation.WPFStyles {
    /// <summary>
    /// Provides a centralized set of <see cref="FontFamily"/> values that can be used for consisten rendering with
    /// bound to the Blue Styles for WPF.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <h2>Recommended Font Usage</h2>
    /// The following fonts are recommended for their intended purposes:
    /// <para>**Brand Title** - Excluded from usage in applications except for purposes of marketing
    /// products and services. Use "<see cref="BKFonts.BrandTitle"/>" if using or referencing.</para>
    /// <para>**Using Brand UI** - Excluded from usage in applications. Use "<see cref="BKFonts.BrandUI"/>" if using or referencing.</para>
    /// <para>**Window Title Font** - Used in titlebars and application chrome. This is considered
    /// a decorative font. Use "<see cref="BKFonts.BrandUI"/>" if using or referencing.</para>
    /// <para>**Tab Header Font** - Used in tab headers and application chrome. This is considered
    /// a decorative font. Use "<see cref="BKFonts.BrandUI"/>" if using or referencing.</para>
    /// <para>**Large Application UI Font** - Use in all user-interactable UI elements that you wish to
    /// standout as an actionable item, such as buttons, hyperlinks, and tables. Use
    /// "<see cref="BKFonts.BrandUI"/>" if using or referencing.</para>
    /// <para>**Application Body Font** - Use in most labels, inline text, and other UI that draws attention
    /// to itself through text. Use "<see cref="BKFonts.BodyUI"/>" if using or referencing.</para>
    /// </para>
    /// </remarks>
    public class BKFonts {

        /// <summary>
        /// Gets the brand font (excluded from applications)
        /// </summary>
        public static FontFamily BrandTitle => (FontFamily)Application.Current.FindResource(new ComponentResourceKey(typeof(BKFonts), nameof(SinewsSansPro)));

        /// <summary>
        /// Gets the UI font (excluded from applications)
        /// </summary>
        public static FontFamily BrandUI => (FontFamily)Application.Current.FindResource(new ComponentResourceKey(typeof(BKFonts), nameof(SinewsSansUI)));

        /// <summary>
        /// Gets the application body font
        /// </summary>
        public static FontFamily BodyUI => (FontFamily)Application.Current.FindResource(new ComponentResourceKey(typeof(BKFonts), "SegoeUI"));

        # region Font Assets: Source

        /// <summary>
        /// Gets the Sinews Sans Pro font
        /// </summary>
        public static FontFamily SinewsSansPro => (FontFamily)Application.Current.FindResource(new ComponentResourceKey(typeof(BKFonts), nameof(SinewsSansPro)));

        /// <summary>
        /// Gets the Sinews Sans UI font
        /// </summary>
        public static FontFamily SinewsSansUI => (FontFamily)Application.Current.FindResource(new ComponentResourceKey(typeof(BKFonts), nameof(SinewsSansUI)));

        #endregion
    }
}
