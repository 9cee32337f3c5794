/*
 * Picks the header template for a property group by resource key: the group's TemplateName if set,
 * otherwise the key defaultHeaderDataTemplate, looked up from the container upward. When the
 * container is not a FrameworkElement or the lookup fails, it returns a new empty DataTemplate
 * rather than null.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// 分组内容模板构造器
    /// </summary>
    internal class BKPropertyHeaderTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// 重写模板创建
        /// </summary>
        /// <param name="item">分组对象</param>
        /// <param name="container">容器</param>
        /// <returns>DataTemplate</returns>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // An item that is not a group leaves group null, which the null-conditional below
            // turns into the default key.
            var group = item as BKPropertyGroup;
            var frameworkElement = container as FrameworkElement;
            if (frameworkElement == null)
            {
                return new DataTemplate();
            }

            // 优先根据指定的模板标识创建模板
            var headerTemplateName = group?.TemplateName;
            if (string.IsNullOrEmpty(headerTemplateName))
            {
                headerTemplateName = "defaultHeaderDataTemplate";
            }

            // 查找模板
            var findResource = frameworkElement.TryFindResource(headerTemplateName) as DataTemplate;
            if (findResource != null)
            {
                return findResource;
            }

            // 没有找到，构建一个空的模板
            return new DataTemplate();
        }
    }
}
