using System;
using System.Windows;
using System.Windows.Controls;

namespace WelriTro_3.DragDrop
{
    /// <summary>
    /// What a drop handler is told of a drag over its element: the dragged item, the item under
    /// the mouse and where among its siblings the dragged item would go. The handler answers
    /// through Effects and DropTargetAdorner.
    /// </summary>
    public class DropInfo
    {
        /// <summary>
        /// Reads the item container under the mouse (a TreeViewItem, ListBoxItem...). Over an empty
        /// part of the element TargetItem is null and InsertIndex is -1.
        /// </summary>
        public DropInfo(object data, DragEventArgs e)
        {
            Data = data;
            Effects = DragDropEffects.None;
            InsertIndex = -1;

            FrameworkElement container = DragDropBehavior.FindContainer(e.OriginalSource as DependencyObject);
            if (container == null)
            {
                return;
            }

            ItemsControl owner = ItemsControl.ItemsControlFromItemContainer(container);
            TargetItem = owner.ItemContainerGenerator.ItemFromContainer(container);
            TargetIndex = owner.ItemContainerGenerator.IndexFromContainer(container);

            // The lower half of the item's own row (its header, for a tree item) inserts after
            // the item, the upper half before it.
            VisualTargetElement = Header(container);
            IsAfterTarget = e.GetPosition(VisualTargetElement).Y > VisualTargetElement.ActualHeight / 2;
            InsertIndex = IsAfterTarget ? TargetIndex + 1 : TargetIndex;
        }

        /// <summary>
        /// The dragged item (the data context of the dragged container).
        /// </summary>
        public object Data { get; private set; }

        /// <summary>
        /// The item under the mouse, or null.
        /// </summary>
        public object TargetItem { get; private set; }

        /// <summary>
        /// Index in the target item's own collection at which the dragged item would go.
        /// </summary>
        public int InsertIndex { get; private set; }

        /// <summary>
        /// One of DropTargetAdorners, or null for no feedback.
        /// </summary>
        public Type DropTargetAdorner { get; set; }

        public DragDropEffects Effects { get; set; }

        internal int TargetIndex { get; private set; }

        internal bool IsAfterTarget { get; private set; }

        /// <summary>
        /// The element the adorner is drawn over: the target item's row.
        /// </summary>
        internal FrameworkElement VisualTargetElement { get; private set; }

        private static FrameworkElement Header(FrameworkElement container)
        {
            TreeViewItem treeItem = container as TreeViewItem;
            FrameworkElement header = treeItem == null ? null : treeItem.Template.FindName("PART_Header", treeItem) as FrameworkElement;
            return header ?? container;
        }
    }
}
