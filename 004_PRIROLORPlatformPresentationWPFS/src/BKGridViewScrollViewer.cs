/*
 * A ScrollViewer subclass with no behaviour of its own; its static constructor only points the
 * default style key at its own type, so the theme supplies a separate style for it.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// 滚动查看控件
    /// </summary>
    public class BKGridViewScrollViewer : ScrollViewer
    {
        /// <summary>
        /// 静态构造
        /// </summary>
        static BKGridViewScrollViewer()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKGridViewScrollViewer), new FrameworkPropertyMetadata(typeof(BKGridViewScrollViewer)));
        }
    }
}
