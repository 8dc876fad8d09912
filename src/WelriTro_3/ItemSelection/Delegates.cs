/*
 * Declares SetSelectedItem, a void callback type that takes one SelectableItem.
 */
using WelriTro_3.ItemSelection;

#pragma warning disable SA1649 // File name must match first type name
namespace WelriTro_3.ItemSelection
{
    public delegate void SetSelectedItem(SelectableItem item);
}
#pragma warning restore SA1649 // File name must match first type name
