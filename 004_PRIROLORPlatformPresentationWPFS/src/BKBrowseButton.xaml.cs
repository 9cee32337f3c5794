/*
 * A button type that keeps every BKButton behaviour and only gets its own default style key.
 */
using System.Windows;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    /// <summary>
    /// A  Custom Button
    /// </summary>
    public class BKBrowseButton : BKButton
    {
        /// <summary>
        /// C'tor
        /// </summary>
        public BKBrowseButton()
        {
        }

        static BKBrowseButton()
        {
            // Without this override, WPF would apply the BKButton style, so a style keyed to
            // BKBrowseButton would never be picked up.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKBrowseButton), new FrameworkPropertyMetadata(typeof(BKBrowseButton)));
        }
    }
}
