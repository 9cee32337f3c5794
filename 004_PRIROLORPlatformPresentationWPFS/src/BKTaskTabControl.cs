/*
 * A BKTabControl variant whose generated tab containers are BKTaskTabItem instead of BKTabItem,
 * with a default template keyed on its own type. Template-part lookup, Host detection and the
 * automation peer are inherited unchanged.
 */
using System.Windows;
using System.Windows.Controls;

using System.Windows.Automation.Peers;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    /// <summary>
    /// 适用于任务窗口的TabControl
    /// </summary>
    public class BKTaskTabControl : BKTabControl
    {
        static BKTaskTabControl()
        {
            BKTaskTabControl.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKTaskTabControl), new FrameworkPropertyMetadata(typeof(BKTaskTabControl)));
        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return (item is BKTaskTabItem);
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new BKTaskTabItem();
        }
    }
}
