namespace WelriTro_3.DragDrop
{
    /// <summary>
    /// Handler of the drops on an element marked with DragDropBehavior.IsDropTarget.
    /// </summary>
    public interface IDropTarget
    {
        /// <summary>
        /// Called while the dragged item moves over the target. Sets Effects (None refuses the
        /// drop) and DropTargetAdorner (null shows nothing).
        /// </summary>
        void DragOver(DropInfo dropInfo);

        /// <summary>
        /// Called when the item is dropped where DragOver allowed it.
        /// </summary>
        void Drop(DropInfo dropInfo);
    }
}
