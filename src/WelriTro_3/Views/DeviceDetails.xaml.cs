using WelriTro_3.Interfaces;
using WelriTro_3.PSRibbon;
using Prism.Regions;
using System.Windows;
using System.Windows.Controls;

namespace WelriTro_3.Views
{
    [RibbonTab(typeof(DeviceTab))]
    public partial class DeviceDetails : BaseView
    {
        /// <summary>
        /// The RibbonTab attribute pairs this view with DeviceTab; the base constructor creates the
        /// RibbonTabs list.
        /// </summary>
        public DeviceDetails(IRegionManager regionManager) : base(regionManager) {
            InitializeComponent();
        }
    }
}
