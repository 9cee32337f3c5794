using System.Windows;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    /// <summary>
    /// Isolated class to handle default margins in PRIROLOR.Presentation.
    /// </summary>
    public static class BKMargins
    {
        /// <summary>
        /// Gets a <see cref="Thickness"/> that is half <see cref="BKMargins"/> for bottom.
        /// </summary>
        public static Thickness GapBottom
        {
            get
            {
                // This is read on every get. A Thickness already handed out does not follow later
                // changes to ThemeGapSize.
                var gap = BKApp.AppSettings.ThemeGapSize;
                return new Thickness(0, 0, 0, gap);
            }
        }

        /// <summary>
        /// Gets a <see cref="Thickness"/> that is half <see cref="BKMargins"/> for left.
        /// </summary>
        public static Thickness GapLeft
        {
            get
            {
                var gap = BKApp.AppSettings.ThemeGapSize;
                return new Thickness(gap, 0, 0, 0);
            }
        }

        /// <summary>
        /// Gets a <see cref="Thickness"/> that is half <see cref="BKMargins"/> for right.
        /// </summary>
        public static Thickness GapRight
        {
            get
            {
                var gap = BKApp.AppSettings.ThemeGapSize;
                return new Thickness(0, 0, gap, 0);
            }
        }

        /// <summary>
        /// Gets a <see cref="Thickness"/> that is half <see cref="BKMargins"/> for top.
        /// </summary>
        public static Thickness GapTop
        {
            get
            {
                var gap = BKApp.AppSettings.ThemeGapSize;
                return new Thickness(0, gap, 0, 0);
            }
        }
        
        /// <summary>
        /// Gets a <see cref="Thickness"/> that is to make a <see cref="BKSplitter"/> appear as right but in effect is one pixel wide.
        /// </summary>
        public static Thickness RoundSplitter
        {
            get
            {
                // % on a double: odd whole gaps give 1 and need half-pixel values, so an odd-width
                // line stays centred. Fractional gaps such as 2.5 give 0.5 and fall to the
                // default.
                switch (BKApp.AppSettings.ThemeSplitterGapSize % 2)
                {
                    // -12 is half of SplitterOuterDiameter (24). For odd gaps, -12.5 is half of
                    // 25.
                    case 0: return new Thickness(-12);
                    case 1: return new Thickness(-12.5);
                    default: return new Thickness(-12);
                }
            }
        }

        /// <summary>
        /// Gets a <see cref="Thickness"/> to detect drag/drop actions on a splitter.
        /// </summary>
        public static Thickness RoundSplitterDetect
        {
            get
            {
                switch (BKApp.AppSettings.ThemeSplitterGapSize % 2)
                {
                    // This is half of the outer diameter minus the inner detect radius, for
                    // example 12 - 6 = 6.
                    case 0: return new Thickness(-6);
                    case 1: return new Thickness(-6.5);
                    default: return new Thickness(-6);
                }
            }
        }

        /// <summary>
        /// Gets a <see cref="Thickness"/> that is to create Horizontal splitters.
        /// </summary>
        public static Thickness HorizontalSplitter
        {
            get
            {
                // 3 stays in effect for fractional gaps, which match no case.
                double yPosition = 3;
                switch (BKApp.AppSettings.ThemeSplitterGapSize % 2)
                {
                    case 0:
                        // This centres the gap inside SplitterOverallHeight: (8 - gap) / 2. For
                        // example, gap 2 gives 3 and gap 6 gives 1. The double division keeps any
                        // half values.
                        yPosition = (8 - BKApp.AppSettings.ThemeSplitterGapSize) / 2; break;
                    case 1:
                        // The odd height 9 is used. For example, gap 3 gives (9 - 3) / 2 = 3 and
                        // gap 7 gives 1.
                        yPosition = (9 - BKApp.AppSettings.ThemeSplitterGapSize) / 2; break;
                }

                return new Thickness(0, -yPosition, 0, -yPosition);
            }
        }

        /// <summary>
        /// Gets a <see cref="Thickness"/> that is to create Vertical splitters.
        /// </summary>
        public static Thickness VerticalSplitter
        {
            get
            {
                double xPosition = 3;
                switch (BKApp.AppSettings.ThemeSplitterGapSize % 2)
                {
                    case 0:
                        // This is the same centring as HorizontalSplitter, applied to the width.
                        xPosition = (8 - BKApp.AppSettings.ThemeSplitterGapSize) / 2; break;
                    case 1:
                        xPosition = (9 - BKApp.AppSettings.ThemeSplitterGapSize) / 2; break;
                }

                return new Thickness(-xPosition, 0, -xPosition, 0);
            }
        }

        /// <summary>
        /// Gets a <see cref="Thickness"/> that is half <see cref="BKMargins"/> for left/top.
        /// </summary>
        public static Thickness GapLeftTop
        {
            get
            {
                var gap = BKApp.AppSettings.ThemeGapSize;
                return new Thickness(gap, gap, 0, 0);
            }
        }

        /// <summary>
        /// Gets a <see cref="Thickness"/> that is half <see cref="BKMargins"/> for left/bottom.
        /// </summary>
        public static Thickness GapLeftBottom
        {
            get
            {
                var gap = BKApp.AppSettings.ThemeGapSize;
                return new Thickness(gap, 0, 0, gap);
            }
        }

        /// <summary>
        /// Gets a <see cref="Thickness"/> that is half <see cref="BKMargins"/> for right/bottom.
        /// </summary>
        public static Thickness GapRightBottom
        {
            get
            {
                var gap = BKApp.AppSettings.ThemeGapSize;
                return new Thickness(0, 0, gap, gap);
            }
        }

        /// <summary>
        /// Gets a <see cref="Thickness"/> that is half <see cref="BKMargins"/> for right/top.
        /// </summary>
        public static Thickness GapTopRight
        {
            get
            {
                var gap = BKApp.AppSettings.ThemeGapSize;
                return new Thickness(0, gap, gap, 0);
            }
        }
    }
}
