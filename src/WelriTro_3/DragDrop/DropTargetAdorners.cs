using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace WelriTro_3.DragDrop
{
    /// <summary>
    /// The feedback a drop handler can ask for in DropInfo.DropTargetAdorner.
    /// </summary>
    public static class DropTargetAdorners
    {
        /// <summary>
        /// A line where the item would be inserted, above or below the target item.
        /// </summary>
        public static Type Insert
        {
            get { return typeof(DropTargetInsertAdorner); }
        }

        /// <summary>
        /// The target item is highlighted: the item would go into it.
        /// </summary>
        public static Type Highlight
        {
            get { return typeof(DropTargetHighlightAdorner); }
        }
    }

    /// <summary>
    /// Base of the drop feedback: drawn over the target item's row, invisible to the mouse.
    /// Made by DragDropBehavior with (UIElement adornedElement, DropInfo dropInfo).
    /// </summary>
    public abstract class DropTargetAdorner : Adorner
    {
        protected DropTargetAdorner(UIElement adornedElement, DropInfo dropInfo)
            : base(adornedElement)
        {
            DropInfo = dropInfo;
            IsHitTestVisible = false;
        }

        protected DropInfo DropInfo { get; private set; }
    }

    public class DropTargetInsertAdorner : DropTargetAdorner
    {
        public DropTargetInsertAdorner(UIElement adornedElement, DropInfo dropInfo)
            : base(adornedElement, dropInfo)
        {
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            Size size = AdornedElement.RenderSize;
            double y = DropInfo.IsAfterTarget ? size.Height : 0;
            drawingContext.DrawLine(new Pen(SystemColors.HighlightBrush, 2), new Point(0, y), new Point(size.Width, y));
        }
    }

    public class DropTargetHighlightAdorner : DropTargetAdorner
    {
        public DropTargetHighlightAdorner(UIElement adornedElement, DropInfo dropInfo)
            : base(adornedElement, dropInfo)
        {
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            Brush fill = SystemColors.HighlightBrush.Clone();
            fill.Opacity = 0.3;
            drawingContext.DrawRectangle(fill, new Pen(SystemColors.HighlightBrush, 1), new Rect(AdornedElement.RenderSize));
        }
    }
}
