using Prism.Interactivity.InteractionRequest;

namespace WelriTro_3.ItemSelection
{
    /// <summary>
    /// Notification an item selection dialog is opened with. The dialog writes the picked item
    /// and whether the user accepted back into it; SelectedItem is null after a cancel.
    /// </summary>
    public class ItemSelectionNotification : Confirmation
    {
        public SelectableItem SelectedItem { get; set; }
    }
}
