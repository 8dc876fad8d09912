using System.ComponentModel;
using System.Windows;
using WelriTro_3.ViewModels;

namespace WelriTro_3.Views
{
    /// <summary>
    /// The main window: the ribbon, the devices tree, the main content, the synoptic table and the
    /// diagnostics, each a region.
    /// </summary>
    public partial class Shell : Window
    {
        private readonly ShellViewModel _viewModel;

        public Shell(ShellViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = viewModel;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            _viewModel.OnClosing();
        }
    }
}
