/*
 * Adapts the changing-icon toggle button for property groups, keying its default style to this
 * type and reporting it as editable through IBKEditable.
 */
using System.Windows;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    /// <summary>
    /// Represents a <see cref="BKChangingIconToggleButton"/> that is used in a <see cref="BKPropertyGroup"/>.
    /// </summary>
    public class BKPropertyFavoriteToggleButton : BKChangingIconToggleButton, IBKEditable
    {
        #region Implementation of IBKEditable

        /// <summary>
        /// Constant true for every instance; nothing is computed.
        /// </summary>
        public bool IsEditableTestTarget { get => true; }

        #endregion
        #region Constructors

        static BKPropertyFavoriteToggleButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKPropertyFavoriteToggleButton), new FrameworkPropertyMetadata(typeof(BKPropertyFavoriteToggleButton)));
        }

        #endregion
    }
}
