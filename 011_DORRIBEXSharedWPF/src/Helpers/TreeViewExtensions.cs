/*
 * Maps between data items and their TreeViewItem containers in a TreeView with nested items. Each
 * public method first asks the TreeView's own ItemContainerGenerator, which knows only top-level
 * items. It then walks the tree depth first, asking each generated child container's generator in
 * turn. Only containers that already exist can be found, and branches without generated containers
 * are not searched.
 */
using System.Windows;
using System.Windows.Controls;

namespace DORRIBEX.Shared.WPF.Helpers
{
    public static class TreeViewExtensions
    {
        // Here's how to get the TreeViewItem for a given data item
        public static TreeViewItem ContainerFromItem(this TreeView treeView, object item)
        {
            // Forces pending layout and container generation so the lookups below see current
            // containers; this may take time on large trees.
            treeView.UpdateLayout();

            if (treeView.ItemContainerGenerator.ContainerFromItem(item) is TreeViewItem containerThatMightContainItem)
            {
                return containerThatMightContainItem;
            }

            return ContainerFromItem(treeView.ItemContainerGenerator, treeView.Items, item);
        }

        // Search for an item's TreeViewItem in the itemCollection.
        // Note that this step requires that the items be generated.
        private static TreeViewItem ContainerFromItem(ItemContainerGenerator parentItemContainerGenerator, ItemCollection itemCollection, object item)
        {
            foreach (var child in itemCollection)
            {
                // Here a child without a container ends the search at this level with null, so
                // later siblings are not checked.
                if (parentItemContainerGenerator.ContainerFromItem(child) is not TreeViewItem parentContainer)
                {
                    return null;
                }

                if (parentContainer.ItemContainerGenerator.ContainerFromItem(item) is TreeViewItem resultContainer)
                {
                    return resultContainer;
                }

                // Depth first: the whole subtree of one child is searched before its next sibling.
                resultContainer = ContainerFromItem(parentContainer.ItemContainerGenerator, parentContainer.Items, item);
                if (resultContainer != null)
                {
                    return resultContainer;
                }
            }

            return null;
        }

        // Here's how to find the data item given the TreeViewItem
        public static object ItemFromContainer(this TreeView treeView, TreeViewItem container)
        {
            if (container == null)
            {
                return null;
            }

            // The result is returned here when the top-level generator knows the container;
            // otherwise the nested search runs.
            if (treeView.ItemContainerGenerator.ItemFromContainer(container) is { } containerItemFromTreeView && containerItemFromTreeView != DependencyProperty.UnsetValue)
            {
                return containerItemFromTreeView;
            }

            return ItemFromContainer(treeView.ItemContainerGenerator, treeView.Items, container);
        }

        private static object ItemFromContainer(ItemContainerGenerator parentItemContainerGenerator, ItemCollection itemCollection, TreeViewItem container)
        {
            foreach (var child in itemCollection)
            {
                if (parentItemContainerGenerator.ContainerFromItem(child) is not TreeViewItem parentContainer)
                {
                    // Unlike the search for containers, a child without a container is skipped and
                    // its siblings are still checked.
                    continue;
                }

                // ItemFromContainer returns DependencyProperty.UnsetValue for a container it does
                // not own, so a result counts only if it is neither null nor UnsetValue.
                if (parentContainer.ItemContainerGenerator.ItemFromContainer(container) is { } containerItem && containerItem != DependencyProperty.UnsetValue)
                {
                    return containerItem;
                }

                // Null from the nested search means not found in that subtree, so the loop moves
                // on to the next sibling.
                if (ItemFromContainer(parentContainer.ItemContainerGenerator, parentContainer.Items, container) is { } parentContainerItem)
                {
                    return parentContainerItem;
                }
            }

            return null;
        }
    }
}
