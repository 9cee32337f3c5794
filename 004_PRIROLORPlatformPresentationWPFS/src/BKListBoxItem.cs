namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;

    /// <summary>
    /// Represents a <see cref="ListBox" /> item.
    /// </summary>
    public class BKListBoxItem : ListBoxItem
    {
        private Selector? ParentSelector
        {
            get
            {
                // Null when the item is not a generated container of a Selector, such as when used
                // on its own.
                return ItemsControl.ItemsControlFromItemContainer(this) as Selector;
            }
        }

        /// <summary>
        /// Invoked when an unhandled MouseLeftButtonDown routed event is raised on a tree that contains the element.
        /// </summary>
        /// <param name="e">The event data for MouseLeftButtonDown routed event.</param>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // Releasing the parent's capture after the base handling stops the list from keeping
            // the mouse after the press on an item.
            this.ParentSelector?.ReleaseMouseCapture();
        }
    }
}
