/*
 * Builds a new ListViewItem style for each row, based on a shared resource style, that draws a
 * bottom border of 2 under every row except the last. Null comes back when the item or container
 * is null or the container has no owning ListView.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;

    /// <summary>
    /// The styleselector for row with line settings
    /// </summary>
    public class BKListViewRowWithLineItemStyleSelector : StyleSelector
    {
        public override Style? SelectStyle(object? item, DependencyObject? container)
        {
            if (item == null || container == null)
                return null;

            var style = new Style();

            style.TargetType = typeof(ListViewItem);

            Style? tempStyle = (Style?)Application.Current.FindResource(BKListStyles.ListViewItemWithLines);

            if (tempStyle != null)
                style.BasedOn = tempStyle;

            var setter = new Setter();

            setter.Property = Control.BorderThicknessProperty;

            // The owning ListView is needed for the row's index and the item count; without one,
            // the partly built style is dropped.
            if (ItemsControl.ItemsControlFromItemContainer(container) is not System.Windows.Controls.ListView listView)
                return null;

            var index = listView.ItemContainerGenerator.IndexFromContainer(container);
            var count = listView.Items.Count;

            // For example, with 5 items, index 4 equals count - 1 and gets no border, while
            // indices 0 to 3 get a bottom border of 2.
            if (index == count - 1)
                setter.Value = new Thickness(0, 0, 0, 0);
            else
                setter.Value = new Thickness(0, 0, 0, 2);

            style.Setters.Add(setter);

            return style;
        }
    }
}
