using System.Windows;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    /// <summary>
    /// Represents a <see cref="BKButton"/> that is used in a <see cref="BKPropertyGroup"/>.
    /// </summary>
    public class BKPropertyButton : BKButton, IBKEditable
    {
        #region Implementation of IBKEditable

        /// <summary>
        /// Always true. It marks this control as an editable target for IBKEditable checks.
        /// </summary>
        public bool IsEditableTestTarget { get => true; }

        #endregion

        #region Constructors

        /// <summary>
        /// A dedicated style key lets property-editor buttons be styled apart from plain BKButtons.
        /// </summary>
        static BKPropertyButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKPropertyButton), new FrameworkPropertyMetadata(typeof(BKPropertyButton)));
        }

        #endregion
    }
}
