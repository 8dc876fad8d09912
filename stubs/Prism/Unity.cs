// Stand-in for Prism's Unity bootstrapper (Prism.Unity): starts the program by building the Unity
// container, the shared services, the region adapters and behaviours, and the shell.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Prism.Events;
using Prism.Regions;
using Unity;

namespace Prism.Unity
{
    public abstract class UnityBootstrapper
    {
        public IUnityContainer Container { get; private set; }

        protected DependencyObject Shell { get; private set; }

        /// <summary>
        /// Creates the container; registers as singletons IEventAggregator, IRegionBehaviorFactory,
        /// RegionAdapterMappings and IRegionManager (whose navigation targets are resolved as
        /// `object` under the target name, see Prism.Ioc); then calls ConfigureContainer,
        /// ConfigureRegionAdapterMappings, ConfigureDefaultRegionBehaviors and CreateShell, sets the
        /// region manager on the shell (creating the regions named in it) and calls InitializeShell.
        /// </summary>
        public void Run()
        {
            Container = new UnityContainer();
            IUnityContainer container = Container;
            RegionAdapterMappings mappings = new RegionAdapterMappings();
            Container.RegisterInstance<IEventAggregator>(new EventAggregator());
            Container.RegisterInstance<IRegionBehaviorFactory>(new RegionBehaviorFactory());
            Container.RegisterInstance(mappings);
            Container.RegisterInstance<IRegionManager>(new RegionManager(mappings, name =>
            {
                if (!container.IsRegistered(typeof(object), name))
                {
                    throw new InvalidOperationException("No view is registered for navigation under the name '" + name + "'.");
                }
                return container.Resolve<object>(name);
            }));

            ConfigureContainer();
            ConfigureRegionAdapterMappings();
            ConfigureDefaultRegionBehaviors();

            Shell = CreateShell();
            if (Shell != null)
            {
                RegionManager.SetRegionManager(Shell, Container.Resolve<IRegionManager>());
                InitializeShell();
            }
        }

        /// <summary>Registers the program's own types (views for navigation, services).</summary>
        protected virtual void ConfigureContainer()
        {
        }

        /// <summary>
        /// Maps ContentControl, ItemsControl and Selector to their adapters in the container's
        /// RegionAdapterMappings and returns it; an override adds its own mappings to it.
        /// </summary>
        protected virtual RegionAdapterMappings ConfigureRegionAdapterMappings()
        {
            RegionAdapterMappings mappings = Container.Resolve<RegionAdapterMappings>();
            IRegionBehaviorFactory behaviorFactory = Container.Resolve<IRegionBehaviorFactory>();
            mappings.RegisterMapping(typeof(ContentControl), new ContentControlRegionAdapter(behaviorFactory));
            mappings.RegisterMapping(typeof(ItemsControl), new ItemsControlRegionAdapter(behaviorFactory));
            mappings.RegisterMapping(typeof(Selector), new SelectorRegionAdapter(behaviorFactory));
            return mappings;
        }

        /// <summary>
        /// Returns the container's IRegionBehaviorFactory (empty here); an override registers the
        /// behaviours every region gets with AddIfMissing.
        /// </summary>
        protected virtual IRegionBehaviorFactory ConfigureDefaultRegionBehaviors()
        {
            return Container.Resolve<IRegionBehaviorFactory>();
        }

        /// <summary>Creates the main window (or other root element); null means no shell.</summary>
        protected abstract DependencyObject CreateShell();

        /// <summary>Runs once the shell's regions exist, e.g. to set MainWindow and show it.</summary>
        protected virtual void InitializeShell()
        {
        }
    }
}
