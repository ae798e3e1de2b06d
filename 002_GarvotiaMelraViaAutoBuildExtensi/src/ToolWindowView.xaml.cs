using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Garvotia.MelraVia.AutoBuildExtension
{
    /// <summary>
    /// The content of the AutoBuild tool window; its DataContext is the window's ToolWindowVM.
    /// </summary>
    public partial class ToolWindowView : UserControl
    {
        public ToolWindowView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Expands the tree down to the item, selects it and scrolls it into view.
        /// </summary>
        internal void ShowInTree(BuildItemVM item)
        {
            item.ExpandToRoot();
            item.IsSelected = true;

            var path = new List<BuildItemVM>();
            for (var node = item; node != null; node = node.Parent)
                path.Insert(0, node);

            // The containers of nodes just expanded exist only after a layout pass.
            ItemsControl container = m_tree;
            foreach (var node in path)
            {
                container.UpdateLayout();
                container = container.ItemContainerGenerator.ContainerFromItem(node) as TreeViewItem;
                if (container == null)
                    return;
            }
            container.BringIntoView();
        }

        private void Tree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            ((ToolWindowVM)DataContext).SelectedItem = e.NewValue as BuildItemVM;
        }

        private void Tree_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            ((e.OriginalSource as FrameworkElement)?.DataContext as BuildItemVM)?.OnContextMenuOpening();
        }
    }
}
