using System.Windows.Controls;

namespace WelriTro_3.Views
{
    /// <summary>
    /// Version and build of the program, and the commands that store and reload the configuration
    /// from its current file.
    /// </summary>
    public partial class Settings : UserControl
    {
        public Settings()
        {
            InitializeComponent();
        }
    }
}
