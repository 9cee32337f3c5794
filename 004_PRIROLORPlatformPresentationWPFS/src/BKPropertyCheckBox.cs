using System.Windows;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    /// <summary>
    /// Represents a <see cref="BKCheckBox"/> that is used in a <see cref="BKPropertyGroup"/>.
    /// </summary>
    public class BKPropertyCheckBox : BKCheckBox, IBKEditable
    {
        #region Implementation of IBKEditable

        /// <summary>
        /// Always true. It marks the check box as an editable target for IBKEditable checks.
        /// </summary>
        public bool IsEditableTestTarget { get => true; }

        #endregion

        #region Constructors

        /// <summary>
        /// A dedicated style key lets property-editor check boxes be styled apart from plain
        /// BKCheckBoxes.
        /// </summary>
        static BKPropertyCheckBox()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKPropertyCheckBox), new FrameworkPropertyMetadata(typeof(BKPropertyCheckBox)));
        }

        #endregion
    }
}
