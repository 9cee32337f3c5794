using System.Windows;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    /// <summary>
    /// Represents a <see cref="BKComboBox"/> that is used in a <see cref="BKPropertyGroup"/>.
    /// </summary>
    public class BKPropertyComboBox : BKComboBox, IBKEditable
    {
        #region Implementation of IBKEditable

        /// <summary>
        /// Always true. It marks the combo box as an editable target for IBKEditable checks.
        /// </summary>
        public bool IsEditableTestTarget { get => true; }

        #endregion

        #region Constructors

        static BKPropertyComboBox()
        {
            // A dedicated style key lets property-editor combo boxes be styled apart from plain
            // BKComboBoxes.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKPropertyComboBox), new FrameworkPropertyMetadata(typeof(BKPropertyComboBox)));
        }

        #endregion
    }
}
