using System.Windows;

namespace WelriTro_3.Views
{
    /// <summary>
    /// Window listing the event codes of each device type, opened by the shell. Its view model
    /// closes it through FinishInteraction.
    /// </summary>
    public partial class EventsListWindow : Window
    {
        public EventsListWindow()
        {
            InitializeComponent();
        }
    }
}
