using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace WelriTro_3.DragDrop
{
    /// <summary>
    /// Attached properties that let an items control (the devices TreeView) drag its items and
    /// hand drops to an IDropTarget:
    /// IsDragSource starts a drag of the item under the mouse once the mouse moved far enough with
    /// the left button down (not from a text box being edited, so its text can still be selected);
    /// IsDropTarget asks the handler on every move over the element and calls its Drop; an element
    /// with no handler (a device item) leaves the drag to the nearest enclosing one that has one;
    /// DropHandler is the handler, by default the element's DataContext.
    /// Only items dragged from an IsDragSource element are accepted.
    /// </summary>
    public static class DragDropBehavior
    {
        private static readonly string DataFormat = typeof(DragDropBehavior).FullName;

        private static Point _dragStart;
        private static object _dragItem;
        private static Adorner _adorner;

        public static readonly DependencyProperty IsDragSourceProperty = DependencyProperty.RegisterAttached(
            "IsDragSource", typeof(bool), typeof(DragDropBehavior), new PropertyMetadata(false, IsDragSourceChanged));

        public static readonly DependencyProperty IsDropTargetProperty = DependencyProperty.RegisterAttached(
            "IsDropTarget", typeof(bool), typeof(DragDropBehavior), new PropertyMetadata(false, IsDropTargetChanged));

        public static readonly DependencyProperty DropHandlerProperty = DependencyProperty.RegisterAttached(
            "DropHandler", typeof(IDropTarget), typeof(DragDropBehavior), new PropertyMetadata(null));

        public static bool GetIsDragSource(UIElement target)
        {
            return (bool)target.GetValue(IsDragSourceProperty);
        }

        public static void SetIsDragSource(UIElement target, bool value)
        {
            target.SetValue(IsDragSourceProperty, value);
        }

        public static bool GetIsDropTarget(UIElement target)
        {
            return (bool)target.GetValue(IsDropTargetProperty);
        }

        public static void SetIsDropTarget(UIElement target, bool value)
        {
            target.SetValue(IsDropTargetProperty, value);
        }

        public static IDropTarget GetDropHandler(UIElement target)
        {
            return (IDropTarget)target.GetValue(DropHandlerProperty);
        }

        public static void SetDropHandler(UIElement target, IDropTarget value)
        {
            target.SetValue(DropHandlerProperty, value);
        }

        private static void IsDragSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            UIElement element = (UIElement)d;
            element.PreviewMouseLeftButtonDown -= DragSource_PreviewMouseLeftButtonDown;
            element.PreviewMouseMove -= DragSource_PreviewMouseMove;
            if ((bool)e.NewValue)
            {
                element.PreviewMouseLeftButtonDown += DragSource_PreviewMouseLeftButtonDown;
                element.PreviewMouseMove += DragSource_PreviewMouseMove;
            }
        }

        private static void IsDropTargetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            UIElement element = (UIElement)d;
            element.DragEnter -= DropTarget_DragOver;
            element.DragOver -= DropTarget_DragOver;
            element.DragLeave -= DropTarget_DragLeave;
            element.Drop -= DropTarget_Drop;
            element.AllowDrop = (bool)e.NewValue;
            if ((bool)e.NewValue)
            {
                element.DragEnter += DropTarget_DragOver;
                element.DragOver += DropTarget_DragOver;
                element.DragLeave += DropTarget_DragLeave;
                element.Drop += DropTarget_Drop;
            }
        }

        private static void DragSource_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _dragItem = null;
            DependencyObject source = e.OriginalSource as DependencyObject;
            TextBoxBase textBox = FindAncestor<TextBoxBase>(source);
            if (textBox != null && textBox.IsKeyboardFocusWithin)
            {
                return;
            }

            FrameworkElement container = FindContainer(source);
            if (container != null)
            {
                _dragItem = container.DataContext;
                _dragStart = e.GetPosition((IInputElement)sender);
            }
        }

        private static void DragSource_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (_dragItem == null || e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }

            Vector moved = e.GetPosition((IInputElement)sender) - _dragStart;
            if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }

            object item = _dragItem;
            _dragItem = null;
            // Inside this namespace the simple name DragDrop is the namespace itself.
            System.Windows.DragDrop.DoDragDrop((DependencyObject)sender, new DataObject(DataFormat, item), DragDropEffects.Move);
        }

        private static void DropTarget_DragOver(object sender, DragEventArgs e)
        {
            if (Handler(sender) == null)
            {
                return;
            }

            DropInfo dropInfo = Ask(sender, e);
            ShowAdorner(dropInfo);
            e.Effects = dropInfo == null ? DragDropEffects.None : dropInfo.Effects;
            e.Handled = true;
        }

        private static void DropTarget_DragLeave(object sender, DragEventArgs e)
        {
            ShowAdorner(null);
        }

        /// <summary>
        /// The handler is asked once more, as in DragOver, and gets the drop only if it allows it.
        /// </summary>
        private static void DropTarget_Drop(object sender, DragEventArgs e)
        {
            if (Handler(sender) == null)
            {
                return;
            }

            ShowAdorner(null);
            DropInfo dropInfo = Ask(sender, e);
            if (dropInfo != null && dropInfo.Effects != DragDropEffects.None)
            {
                Handler(sender).Drop(dropInfo);
            }
            e.Handled = true;
        }

        /// <summary>
        /// Builds the DropInfo and lets the handler fill it in; null when there is no handler or
        /// the data was not dragged by this behaviour.
        /// </summary>
        private static DropInfo Ask(object sender, DragEventArgs e)
        {
            IDropTarget handler = Handler(sender);
            if (handler == null || !e.Data.GetDataPresent(DataFormat))
            {
                return null;
            }

            DropInfo dropInfo = new DropInfo(e.Data.GetData(DataFormat), e);
            handler.DragOver(dropInfo);
            return dropInfo;
        }

        private static IDropTarget Handler(object sender)
        {
            UIElement element = (UIElement)sender;
            return GetDropHandler(element) ?? (element as FrameworkElement)?.DataContext as IDropTarget;
        }

        /// <summary>
        /// Replaces the adorner shown by the one the handler asked for, if any.
        /// </summary>
        private static void ShowAdorner(DropInfo dropInfo)
        {
            if (_adorner != null)
            {
                AdornerLayer.GetAdornerLayer(_adorner.AdornedElement)?.Remove(_adorner);
                _adorner = null;
            }

            if (dropInfo == null || dropInfo.DropTargetAdorner == null || dropInfo.VisualTargetElement == null)
            {
                return;
            }

            AdornerLayer layer = AdornerLayer.GetAdornerLayer(dropInfo.VisualTargetElement);
            if (layer != null)
            {
                _adorner = (Adorner)Activator.CreateInstance(dropInfo.DropTargetAdorner, dropInfo.VisualTargetElement, dropInfo);
                layer.Add(_adorner);
            }
        }

        /// <summary>
        /// The nearest item container (TreeViewItem, ListBoxItem...) that holds the element.
        /// </summary>
        internal static FrameworkElement FindContainer(DependencyObject element)
        {
            while (element != null)
            {
                if (element is FrameworkElement container && ItemsControl.ItemsControlFromItemContainer(container) != null)
                {
                    return container;
                }

                element = Parent(element);
            }

            return null;
        }

        private static T FindAncestor<T>(DependencyObject element) where T : DependencyObject
        {
            while (element != null && !(element is T))
            {
                element = Parent(element);
            }

            return element as T;
        }

        private static DependencyObject Parent(DependencyObject element)
        {
            return element is Visual ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
        }
    }
}
