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
                // Normal and any undefined enum value both give 2.
                switch (BKApp.SplitterSize)
                {
                    case BKSplitterSize.Thin: return 1;
                    case BKSplitterSize.Normal:
                    default: return 2;
                }
            }
        }
    }
}
