using System.Windows.Controls;

namespace WelriTro_3.Views
{
    /// <summary>
    /// Chart tab of the device details: one chart tab per kind of measurement.
    /// </summary>
    public partial class TabCharts : UserControl
    {
        public TabCharts()
        {
            InitializeComponent();
        }
    }
}
