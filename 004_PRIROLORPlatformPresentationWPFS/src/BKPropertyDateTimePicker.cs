using System.Windows;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    /// <summary>
    /// Represents a <see cref="BKDateTimePicker"/> that is used in a <see cref="BKPropertyGroup"/>.
    /// </summary>
    public class BKPropertyDateTimePicker : BKDateTimePicker, IBKEditable
    {
        #region Implementation of IBKEditable

        /// <summary>
        /// Always true. It marks the date picker as an editable target for IBKEditable checks.
        /// </summary>
        public bool IsEditableTestTarget { get => true; }

        #endregion

        #region Constructors

        static BKPropertyDateTimePicker()
        {
            // A dedicated style key lets property-editor date pickers be styled apart from plain
            // BKDateTimePickers.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKPropertyDateTimePicker), new FrameworkPropertyMetadata(typeof(BKPropertyDateTimePicker)));
        }

        #endregion
    }
}
