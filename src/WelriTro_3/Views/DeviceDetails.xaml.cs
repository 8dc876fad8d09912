using WelriTro_3.Interfaces;
using WelriTro_3.PSRibbon;
using WelriTro_3.ViewModels;
using Prism.Regions;
using System.Windows;
using System.Windows.Controls;
using Unity;

namespace WelriTro_3.Views
{
    [RibbonTab(typeof(DeviceTab))]
    public partial class DeviceDetails : BaseView
    {
        /// <summary>
        /// The RibbonTab attribute pairs this view with DeviceTab; the base constructor creates the
        /// RibbonTabs list. The container builds the view for navigation: the DataContext is set
        /// here, before the view is activated, so its ribbon tab gets the same view model. The tab
        /// contents are made by the XAML, so their shared view models are taken from the container.
        /// </summary>
        public DeviceDetails(IRegionManager regionManager, DeviceDetailsViewModel viewModel, IUnityContainer container) : base(regionManager) {
            InitializeComponent();
            DataContext = viewModel;
            configuration.DataContext = container.Resolve<TabConfigurationViewModel>();
            preview.DataContext = container.Resolve<TabPreviewViewModel>();
            charts.DataContext = container.Resolve<TabChartsViewModel>();
            batteryChart.DataContext = container.Resolve<TabBatteryChartViewModel>();
            history.DataContext = container.Resolve<TabHistoryViewModel>();
            screen.DataContext = container.Resolve<TabScreenViewModel>();
        }
    }
}
