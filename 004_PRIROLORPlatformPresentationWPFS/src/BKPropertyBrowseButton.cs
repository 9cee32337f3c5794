using System.Windows;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    /// <summary>
    /// Represents a <see cref="BKButton"/> that is used in a <see cref="BKPropertyGroup"/>.
    /// </summary>
    public class BKPropertyBrowseButton : BKPropertyButton
    {
        #region Constructors

        /// <summary>
        /// Supplies its own default style key, so it gets a dedicated theme style rather than the
        /// style of the base property button.
        /// </summary>
        static BKPropertyBrowseButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKPropertyBrowseButton), new FrameworkPropertyMetadata(typeof(BKPropertyBrowseButton)));
        }

        #endregion
    }
}
