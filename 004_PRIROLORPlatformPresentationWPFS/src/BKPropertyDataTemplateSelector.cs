using System.Windows;
using System.Windows.Controls;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
  /// <summary>
  /// Static <see cref="DataTemplateSelector"/> to allow for the hiding of a property within
  /// the GroupItems of a <see cref="BKPropertyGrid"/>
  /// </summary>
  internal class BKPropertyDataTemplateSelector : DataTemplateSelector
  {
    public override DataTemplate SelectTemplate(object item, DependencyObject container)
    {
      BKPropertyData data = item as BKPropertyData;
      FrameworkElement element = container as FrameworkElement;
      // A null or empty name falls back to the default template. The container is cast without a
      // check, so a non-framework container throws here.
      if (data == null || string.IsNullOrEmpty(data.DataTemplateName))
        return element.TryFindResource("defaultPropertyDataTemplate") as DataTemplate;
      else
        return element.TryFindResource(data.DataTemplateName) as DataTemplate;
    }
  }
}
