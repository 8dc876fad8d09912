using System.Windows.Controls;
using System.Windows.Input;
using WelriTro_3.ViewModels.Groupview;

namespace WelriTro_3.Views
{
    /// <summary>
    /// List tab of the group view: the members of the shown group as rows.
    /// </summary>
    public partial class GroupTable : UserControl
    {
        public GroupTable()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The double click follows the first click's selection, so the selected row is opened.
        /// </summary>
        private void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            GroupViewBaseViewModel viewModel = DataContext as GroupViewBaseViewModel;
            if (viewModel != null)
            {
                viewModel.MouseDoubleClick.Execute(null);
            }
        }
    }
}
