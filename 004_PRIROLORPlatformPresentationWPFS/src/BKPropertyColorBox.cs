using System.Windows;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    /// <summary>
    /// Represents a <see cref="BKColorBox"/> that is used in a <see cref="BKPropertyGroup"/>.
    /// </summary>
    public class BKPropertyColorBox : BKColorBox
    {
        #region Constructors

        /// <summary>
        /// This type does not implement IBKEditable, so it is not reported as an editable target.
        /// Only its default style differs from the base.
        /// </summary>
        static BKPropertyColorBox()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKPropertyColorBox), new FrameworkPropertyMetadata(typeof(BKPropertyColorBox)));
        }


        #endregion
    }
}
