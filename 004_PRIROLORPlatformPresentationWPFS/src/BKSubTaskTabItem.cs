/*
 * A tab item derived from BKTabItem whose static constructor only redirects the default style key,
 * so the theme can give subtask tabs their own template.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    using System.Windows;

    /// <summary>
    /// 子任务选项卡项控件
    /// </summary>
    public class BKSubTaskTabItem : BKTabItem
    {
        /// <summary>
        /// 静态构造
        /// </summary>
        static BKSubTaskTabItem()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKSubTaskTabItem), new FrameworkPropertyMetadata(typeof(BKSubTaskTabItem)));
        }
    }
}
