using System.Windows.Controls;
using WelriTro_3.ViewModels;

namespace WelriTro_3.Views
{
    /// <summary>
    /// The diagnostics panel: one log tab per device sent to diagnostics.
    /// </summary>
    public partial class PulsarDiagnostics : UserControl
    {
        /// <summary>
        /// Built by the container for navigation; the view model is the shared one.
        /// </summary>
        public PulsarDiagnostics(PulsarDiagnosticsViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
