/*
 * A plain Slider whose static constructor only redirects the default style key, letting the theme
 * supply its own template; it adds no members.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// 缩放滑块控件
    /// </summary>
    public class BKZoomSlider : Slider
    {
        /// <summary>
        /// 静态构造
        /// </summary>
        static BKZoomSlider()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKZoomSlider), new FrameworkPropertyMetadata(typeof(BKZoomSlider)));
        }
    }
}
