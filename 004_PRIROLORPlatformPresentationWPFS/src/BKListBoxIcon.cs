using System.Windows;
using System.Windows.Controls;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    /// <summary>
    /// Represents a custom icon element for BKListBoxItem and BKListView.
    /// </summary>
    public class BKListBoxIcon : Image
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BKListBoxIcon"/> class.
        /// </summary>
        public BKListBoxIcon()
            : base()
        {
        }

        /// <summary>
        /// Initializes static members of the <see cref="BKListBoxIcon"/> class.
        /// </summary>
        static BKListBoxIcon()
        {
            // Image has no template, so the style picked by this key can only set properties of
            // the image.
            DefaultStyleKeyProperty.OverrideMetadata(
                    typeof(BKListBoxIcon),
                    new FrameworkPropertyMetadata(typeof(BKListBoxIcon)));
        }
    }
}
