using System.Windows;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    /// <summary>
    /// Isolated class to handle default sizes in PRIROLOR.Presentation.
    /// </summary>
    public static class BKSizes
    {
        /// <summary>
        /// Gets a <see cref="double"/> value representing the height of a currently used Floating controls row.
        /// </summary>
        public static double FloatingHeight
        {
            // For example, with the defaults this is 32 - 2 = 30.
            get { return BKApp.AppSettings.ThemeDimensionBase - BKApp.AppSettings.ThemeGapSize; }
        }

        /// <summary>
        /// Gets a <see cref="double"/> value representing the width of a currently used Floating controls column.
        /// </summary>
        public static double FloatingWidth
        {
            get { return BKApp.AppSettings.ThemeDimensionBase - BKApp.AppSettings.ThemeGapSize; }
        }

        /// <summary>
        /// Gets a <see cref="double"/> value representing the height of a currently used System controls row.
        /// </summary>
        public static double SystemHeight
        {
            get { return BKApp.AppSettings.ThemeDimensionBase; }
        }

        /// <summary>
        /// Gets a <see cref="double"/> value representing the width of a currently used System controls column.
        /// </summary>
        public static double SystemWidth
        {
            get { return BKApp.AppSettings.ThemeDimensionBase; }
        }

        /// <summary>
        /// Gets a <see cref="double"/> value representing the gap used in all presentations controls.
        /// </summary>
        public static double SystemGap
        {
            get { return BKApp.AppSettings.ThemeGapSize; }
        }
        /// <summary>
        /// Gets the <see cref="GridLength"/> representing a Floating column.
        /// </summary>
        public static GridLength FloatingColumnWidth
        {
            get { return new GridLength(BKSizes.FloatingWidth); }
        }

        /// <summary>
        /// Gets the <see cref="GridLength"/> representing a Floating row.
        /// </summary>
        public static GridLength FloatingRowHeight
        {
            get { return new GridLength(BKSizes.FloatingHeight); }
        }

        /// <summary>
        /// Gets the <see cref="CornerRadius"/> to use for the Inner corner radii of the stylized splitter.
        /// </summary>
        public static CornerRadius SplitterInnerRadius
        {
            get
            {
                // Odd whole splitter gaps use half-pixel radii so the shape stays centred.
                // Fractional gaps fall to the default.
                switch (BKApp.AppSettings.ThemeSplitterGapSize % 2)
                {
                    case 0: return new CornerRadius(11);
                    case 1: return new CornerRadius(11.5);
                    default: return new CornerRadius(11);
                }
            }
        }

        /// <summary>
        /// Gets a <see cref="double"/> representing the diameter of a stylized splitter.
        /// </summary>
        public static double SplitterDetectDiameter
        {
            get
            {
                switch (BKApp.AppSettings.ThemeSplitterGapSize % 2)
                {
                    // For odd whole gaps, each diameter is one larger than for even gaps, so an
                    // odd gap fits centred.
                    case 0: return 12;
                    case 1: return 13;
                    default: return 12;
                }
            }
        }

        /// <summary>
        /// Gets the <see cref="CornerRadius"/> to use for the InnerDetect corner radii of the stylized splitter.
        /// </summary>
        public static CornerRadius SplitterInnerDetectRadius
        {
            get
            {
                switch (BKApp.AppSettings.ThemeSplitterGapSize % 2)
                {
                    case 0: return new CornerRadius(5);
                    case 1: return new CornerRadius(5.5);
                    default: return new CornerRadius(5);
                }
            }
        }

        /// <summary>
        /// Gets a <see cref="double"/> representing the InnerDiameter of a stylized splitter.
        /// </summary>
        public static double SplitterInnerDiameter
        {
            get
            {
                // This is returned as stored, fractions included.
                return BKApp.AppSettings.ThemeSplitterGapSize;
            }
        }

        /// <summary>
        /// Gets the <see cref="CornerRadius"/> to use for the OuterDetect corner radii of the stylized splitter.
        /// </summary>
        public static CornerRadius SplitterOuterDetectRadius
        {
            get
            {
                switch (BKApp.AppSettings.ThemeSplitterGapSize % 2)
                {
                    case 0: return new CornerRadius(6);
                    case 1: return new CornerRadius(6.5);
                    default: return new CornerRadius(6);
                }
            }
        }

        /// <summary>
        /// Gets a <see cref="double"/> representing the OuterDiameter of a stylized splitter.
        /// </summary>
        public static double SplitterOuterDiameter
        {
            get
            {
                switch (BKApp.AppSettings.ThemeSplitterGapSize % 2)
                {
                    // The outer diameter is twice SplitterOuterRadius: 24 = 2 × 12 and 25 = 2 ×
                    // 12.5.
                    case 0: return 24;
                    case 1: return 25;
                    default: return 24;
                }
            }
        }

        /// <summary>
        /// Gets a <see cref="double"/> representing the HEIGHT of a stylized splitter.
        /// </summary>
        public static double SplitterOverallHeight
        {
            get
            {
                switch (BKApp.AppSettings.ThemeSplitterGapSize % 2)
                {
                    // Odd gaps use 9 so that (9 - gap) / 2 in BKMargins is a whole number.
                    case 0: return 8;
                    case 1: return 9;
                    default: return 8;
                }
            }
        }

        /// <summary>
        /// Gets the <see cref="CornerRadius"/> to use for the Outer corner radii of the stylized splitter.
        /// </summary>
        public static CornerRadius SplitterOuterRadius
        {
            get
            {
                switch (BKApp.AppSettings.ThemeSplitterGapSize % 2)
                {
                    case 0: return new CornerRadius(12);
                    case 1: return new CornerRadius(12.5);
                    default: return new CornerRadius(12);
                }
            }
        }

        /// <summary>
        /// Gets a <see cref="double"/> representing the WIDTH of a stylized splitter.
        /// </summary>
        public static double SplitterOverallWidth
        {
            get
            {
                switch (BKApp.AppSettings.ThemeSplitterGapSize % 2)
                {
                    case 0: return 8;
                    case 1: return 9;
                    default: return 8;
                }
            }
        }

        /// <summary>
        /// Gets the <see cref="double"/> width of a splitters Gap.
        /// </summary>
        public static double SplitterVisibleGap
        {
            get
            {
                return BKApp.AppSettings.ThemeSplitterGapSize;
            }
        }

        /// <summary>
        /// Gets the <see cref="GridLength"/> representing a System column.
        /// </summary>
        public static GridLength SystemColumnWidth
        {
            get { return new GridLength(BKSizes.SystemWidth); }
        }

        /// <summary>
        /// Gets the <see cref="GridLength"/> representing a System row.
        /// </summary>
        public static GridLength SystemRowHeight
        {
            get { return new GridLength(BKSizes.SystemHeight); }
        }

        /// <summary>
        /// Gets the <see cref="GridLength"/> for grid gaps.
        /// </summary>
        public static GridLength SystemGridGap
        {
            get { return new GridLength(BKSizes.SystemGap); }
        }
    }
}
