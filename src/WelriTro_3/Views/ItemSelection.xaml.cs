using System.Windows;

namespace WelriTro_3.Views
{
    /// <summary>
    /// Dialog listing selectable items, opened by the shell for ItemsListEvent. Its view model
    /// closes it through FinishInteraction.
    /// </summary>
    public partial class ItemSelection : Window
    {
        public ItemSelection()
        {
            InitializeComponent();
        }
    }
}
