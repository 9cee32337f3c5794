/*
 * Adapts the color toggle box for property groups: its static constructor points default-style
 * lookup at this type, and it reports itself editable through IBKEditable.
 */
using System.Windows;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    /// <summary>
    /// Represents a <see cref="BKColorToggleBox"/> that is used in a <see cref="BKPropertyGroup"/>.
    /// </summary>
    public class BKPropertyColorToggleBox : BKColorToggleBox, IBKEditable
    {
        #region Implementation of IBKEditable

        /// <summary>
        /// Constant true, so every instance reports itself as an editable test target.
        /// </summary>
        public bool IsEditableTestTarget { get => true; }

        #endregion

        #region Constructors

        public BKPropertyColorToggleBox()
        {
        }

        static BKPropertyColorToggleBox()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKPropertyColorToggleBox), new FrameworkPropertyMetadata(typeof(BKPropertyColorToggleBox)));
        }

        #endregion
    }
}
