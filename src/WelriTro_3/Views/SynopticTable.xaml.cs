using System.Windows.Controls;
using System.Windows.Input;
using WelriTro_3.ViewModels.Groupview;

namespace WelriTro_3.Views
{
    /// <summary>
    /// Synoptic tab of the group view: the members of the shown group as tiles.
    /// </summary>
    public partial class SynopticTable : UserControl
    {
        public SynopticTable()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The double click follows the first click's selection, so the selected tile is opened.
        /// </summary>
        private void List_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            GroupViewBaseViewModel viewModel = DataContext as GroupViewBaseViewModel;
            if (viewModel != null)
            {
                viewModel.MouseDoubleClick.Execute(null);
            }
        }
    }
}
