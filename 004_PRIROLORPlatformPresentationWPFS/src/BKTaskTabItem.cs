/*
 * A BKTabItem for BKTaskTabControl that changes only the default style key, so task tabs get their
 * own template while keeping every BKTabItem property.
 */
using System.Windows;
using System.Windows.Controls;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    /// <summary>
    /// 实现一个供<see cref="BKTaskTabControl"/>使用的TabItem（任务窗口）
    /// </summary>
    public class BKTaskTabItem : BKTabItem
    {
        static BKTaskTabItem()
        {
            BKTaskTabItem.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKTaskTabItem), new FrameworkPropertyMetadata(typeof(BKTaskTabItem)));
        }
    }
}
