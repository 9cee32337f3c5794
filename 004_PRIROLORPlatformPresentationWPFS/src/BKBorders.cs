using System.Windows;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    /// <summary>
    /// Isolated class to handle default Border values in PRIROLOR.Presentation.
    /// </summary>
    public static class BKBorders
    {
        /// <summary>
        /// Gets a <see cref="Thickness"/> that is round all around for <see cref="BKSplitter"/>.
        /// </summary>
        public static Thickness RoundSplitters
        {
            get
            {
                // This switches on a double. Only whole values 1 to 8 match a case. A larger gap
                // gives a thinner ring, for example 1 gives 5 and 8 gives 1. Anything else gives
                // 4, the same as 2 or 3.
                switch (BKApp.AppSettings.ThemeSplitterGapSize)
                {
                    case 1: return new Thickness(5);
                    case 2:
                    case 3: return new Thickness(4);
                    case 4:
                    case 5: return new Thickness(3);
                    case 6:
                    case 7: return new Thickness(2);
                    case 8: return new Thickness(1);
                    default: return new Thickness(4);

                }
            }
        }

        /// <summary>
        /// Gets a <see cref="Thickness"/> that is half <see cref="BKMargins"/> for horizontal <see cref="BKSplitter"/> 
        /// </summary>
        public static Thickness HorizontalSplitter
        {
            get
            {
                // Same banding as RoundSplitters, one pixel smaller. Gap 8 gives no margin, and
                // fractional gaps give 3, the same as 2 or 3.
                switch (BKApp.AppSettings.ThemeSplitterGapSize)
                {
                    case 1: return new Thickness(0, 4, 0, 4);
                    case 2:
                    case 3: return new Thickness(0, 3, 0, 3);
                    case 4:
                    case 5: return new Thickness(0, 2, 0, 2);
                    case 6:
                    case 7: return new Thickness(0, 1, 0, 1);
                    case 8: return new Thickness(0);
                    default: return new Thickness(0, 3, 0, 3);

                }
            }
        }

        /// <summary>
        /// Gets a <see cref="Thickness"/> that is half <see cref="BKMargins"/> for vertical <see cref="BKSplitter"/> 
        /// </summary>
        public static Thickness VerticalSplitter
        {
            get
            {
                // This mirrors HorizontalSplitter on the left and right sides.
                switch (BKApp.AppSettings.ThemeSplitterGapSize)
                {
                    case 1: return new Thickness(4, 0, 4, 0);
                    case 2:
                    case 3: return new Thickness(3, 0, 3, 0);
                    case 4:
                    case 5: return new Thickness(2, 0, 2, 0);
                    case 6:
                    case 7: return new Thickness(1, 0, 1, 0);
                    case 8: return new Thickness(0);
                    default: return new Thickness(3, 0, 3, 0);

                }
            }
        }
    }
}
