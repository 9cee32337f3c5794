namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    /// <summary>
    /// <see cref="BKLayoutDimensions"/> holds different sizes for layout elements.
    /// </summary>
    public class BKLayoutDimensions
    {
        /// <summary>
        /// Gets the <see cref="int"/> value that represents the <see cref="BKSplitterSize"/> of the splitter.
        /// </summary>
        public static int SplitterSize
        {
            get
            {
                // Regular and any other value give 2.
                switch (BKApp.SplitterSize)
                {
                    case BKSplitterSize.Thin: return 1;
                    case BKSplitterSize.Regular:
                    default: return 2;
                }
            }
        }
    }
}
