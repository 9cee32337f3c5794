using System.Linq;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    /// <summary>
    /// Provides event data for Theme change events.
    /// Only one of either Theme Mode or Theme Color is set to a non-default value.
    /// </summary>
    class BKThemeChangedEventArgs
    {
        /// <summary>
        /// Constructor for theme mode changed.
        /// </summary>
        /// <param name="themeMode">New theme mode that was set</param>
        internal BKThemeChangedEventArgs(BKThemeMode themeMode)
        {
            // Only ThemeMode is set here, so ThemeColor keeps its default value. A handler can
            // tell which kind of change happened by checking which property differs from its
            // default.
            ThemeMode = themeMode;
        }

        /// <summary>
        /// Constructor for theme color changed.
        /// </summary>
        /// <param name="themeColor">New theme color that was set</param>
        internal BKThemeChangedEventArgs(BKThemeColor themeColor)
        {
            // Only ThemeColor is set here, so ThemeMode keeps its default value and carries no
            // information for this kind of change.
            ThemeColor = themeColor;
        }

        /// <summary>
        /// Gets the Theme Mode if the change was from theme mode, Default otherwise
        /// </summary>
        internal BKThemeMode ThemeMode { get; }

        /// <summary>
        /// Gets the Theme Color if the change was from theme color, Default otherwise
        /// </summary>
        internal BKThemeColor ThemeColor { get; }
    }
}
