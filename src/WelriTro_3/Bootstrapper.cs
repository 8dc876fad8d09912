using DeviceConfigurator.Interfaces;
using Fluent;
using Prism.Ioc;
using Prism.Regions;
using Prism.Unity;
using System.Globalization;
using System.Threading;
using System.Windows;
using Unity;
using WelriTro_3.Infrastructure;
using WelriTro_3.Prism;
using WelriTro_3.ViewModels;
using WelriTro_3.Views;

namespace WelriTro_3
{
    /// <summary>
    /// Starts the program: the container with the shared view models and the navigation targets,
    /// the ribbon's region adapters and behaviour, then the shell with the devices tree in it.
    /// </summary>
    public class Bootstrapper : UnityBootstrapper
    {
        /// <summary>
        /// Each of these view models answers application-wide events, so exactly one of each must
        /// exist: a second tree would save the configuration twice, a second history tab would open
        /// a second export dialog. The navigation targets are new views, each taking its view model
        /// from here through its constructor.
        /// </summary>
        protected override void ConfigureContainer()
        {
            base.ConfigureContainer();

            Container.RegisterSingleton<ShellViewModel>();
            Container.RegisterSingleton<SettingsViewModel>();
            Container.RegisterSingleton<DevicesTreeViewModel>();
            Container.RegisterSingleton<DeviceDetailsViewModel>();
            Container.RegisterSingleton<GroupViewModel>();
            Container.RegisterSingleton<PulsarDiagnosticsViewModel>();
            Container.RegisterSingleton<TabConfigurationViewModel>();
            Container.RegisterSingleton<TabPreviewViewModel>();
            Container.RegisterSingleton<TabChartsViewModel>();
            Container.RegisterSingleton<TabBatteryChartViewModel>();
            Container.RegisterSingleton<TabHistoryViewModel>();
            Container.RegisterSingleton<TabScreenViewModel>();

            Container.RegisterTypeForNavigation<DeviceDetails>(ViewModels.TreeViewModels.SingleDeviceBaseTreeItemViewModel.DeviceDetailsViewName);
            Container.RegisterTypeForNavigation<Group>(ViewModels.TreeViewModels.SingleGroupDevicesTreeItemViewModel.ViewName);
            Container.RegisterTypeForNavigation<PulsarDiagnostics>(PulsarDiagnosticsViewModel.ViewName);
            Container.RegisterTypeForNavigation<DevicesTree>(DevicesTreeViewModel.DevicesTreeViewName);
        }

        /// <summary>
        /// The ribbon takes the views' ribbon tabs; a ribbon tab with a region takes group boxes.
        /// </summary>
        protected override RegionAdapterMappings ConfigureRegionAdapterMappings()
        {
            RegionAdapterMappings mappings = base.ConfigureRegionAdapterMappings();
            IRegionBehaviorFactory behaviorFactory = Container.Resolve<IRegionBehaviorFactory>();
            mappings.RegisterMapping(typeof(Ribbon), new PSRibbonRegionAdapter(behaviorFactory));
            mappings.RegisterMapping(typeof(RibbonTabItem), new RibbonTabRegionAdapter(behaviorFactory));
            return mappings;
        }

        /// <summary>
        /// Every region gets the behaviour that makes the ribbon tabs of the views shown in the main
        /// content region.
        /// </summary>
        protected override IRegionBehaviorFactory ConfigureDefaultRegionBehaviors()
        {
            IRegionBehaviorFactory factory = base.ConfigureDefaultRegionBehaviors();
            factory.AddIfMissing(PSRibbonRegionBehavior.BehaviorKey, typeof(PSRibbonRegionBehavior));
            return factory;
        }

        /// <summary>
        /// The UI culture is set first, so the shell and every view after it read their texts in
        /// the language of the configuration.
        /// </summary>
        protected override DependencyObject CreateShell()
        {
            CultureInfo culture = new CultureInfo(GlobalConfLoader.Instance.SettingsCulture);
            Thread.CurrentThread.CurrentUICulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;

            return Container.Resolve<Views.Shell>();
        }

        /// <summary>
        /// The regions exist now. The devices tree is shown only here because its view model, as
        /// soon as it is built, navigates the main content region to the root group.
        /// </summary>
        protected override void InitializeShell()
        {
            base.InitializeShell();

            Application.Current.MainWindow = (Window)Shell;
            Application.Current.MainWindow.Show();

            Container.Resolve<IRegionManager>().RequestNavigate(RegionNames.DevicesTreeRegionName, DevicesTreeViewModel.DevicesTreeViewName);
        }
    }
}
