using System.Windows;
using System.Windows.Controls;

namespace PRIROLOR.Platform.Presentation.WPFStyles {
    /// <summary>
    /// Provides a centralized set of sizing values that can be used for consisten rendering with
    /// bound to the Blue Styles for WPF.
    /// </summary>
    public class BKFontSizes {
        /// <summary>
        /// Gets the Font Size for the Window Title.
        /// </summary>
        public static double WindowTitleFontSize => 14;

        /// <summary>
        /// Gets the Font Size for Tab Headers.
        /// </summary>
        public static double TabHeaderFontSize => 13;

        /// <summary>
        /// Gets the Size for the Default Font in applications.
        /// </summary>
        public static double BodyFontSize => 13;
    }
}
