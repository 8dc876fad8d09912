using System.Windows.Controls;

namespace WelriTro_3.Views
{
    /// <summary>
    /// Battery chart tab of the device details: the battery temperature history.
    /// </summary>
    public partial class TabBatteryChart : UserControl
    {
        public TabBatteryChart()
        {
            InitializeComponent();
        }
    }
}
