// Stand-in for Prism's region manager (Prism.Regions): the named regions of the shell, the
// RegionName/RegionManager attached properties that create them, and navigation of a region to a
// view registered under a name.
//
// Region creation: a control with RegionName gets its region as soon as a RegionManager is found
// on it or on one of its logical (else visual) ancestors. It is looked for when RegionName is set,
// when RegionManager is set on an ancestor (its whole logical subtree is searched), and when the
// control is Loaded. The region comes from the adapter mapped for the control's type in the
// manager's RegionAdapterMappings and is added to the manager's Regions.
//
// Navigation: RequestNavigate(region, target, parameters) reuses a view of the region made for
// that target (same type as the one created for it before, or a type named like the target) when
// the view and its DataContext, where INavigationAware, answer IsNavigationTarget with true; else
// it creates one with the view factory given to the constructor. Then OnNavigatedFrom is called on
// the region's active views, the view is added if new and activated, and OnNavigatedTo is called.
// Each INavigationAware call goes to the view, then to its DataContext.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Prism.Regions
{
    public interface IRegionCollection : IEnumerable<IRegion>
    {
        /// <summary>The region with the name; throws when there is none.</summary>
        IRegion this[string regionName] { get; }

        bool ContainsRegionWithName(string regionName);

        /// <summary>Adds a region (names are unique) and sets its RegionManager.</summary>
        void Add(IRegion region);
    }

    public interface IRegionManager
    {
        IRegionCollection Regions { get; }

        void RequestNavigate(string regionName, string target);

        void RequestNavigate(string regionName, string target, NavigationParameters navigationParameters);
    }

    internal sealed class RegionCollection : IRegionCollection
    {
        private readonly IRegionManager _manager;
        private readonly List<IRegion> _regions = new List<IRegion>();

        public RegionCollection(IRegionManager manager)
        {
            _manager = manager;
        }

        public IRegion this[string regionName]
        {
            get
            {
                IRegion region = _regions.FirstOrDefault(r => r.Name == regionName);
                if (region == null)
                {
                    throw new KeyNotFoundException("The region manager has no region named '" + regionName + "'.");
                }
                return region;
            }
        }

        public bool ContainsRegionWithName(string regionName)
        {
            return _regions.Any(r => r.Name == regionName);
        }

        public void Add(IRegion region)
        {
            if (region == null)
            {
                throw new ArgumentNullException(nameof(region));
            }
            if (ContainsRegionWithName(region.Name))
            {
                throw new InvalidOperationException("The region manager already has a region named '" + region.Name + "'.");
            }
            region.RegionManager = _manager;
            _regions.Add(region);
        }

        public IEnumerator<IRegion> GetEnumerator()
        {
            return _regions.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class RegionManager : IRegionManager
    {
        #region Attached properties

        public static readonly DependencyProperty RegionNameProperty = DependencyProperty.RegisterAttached(
            "RegionName", typeof(string), typeof(RegionManager), new PropertyMetadata(null, OnRegionNameChanged));

        public static readonly DependencyProperty RegionManagerProperty = DependencyProperty.RegisterAttached(
            "RegionManager", typeof(IRegionManager), typeof(RegionManager), new PropertyMetadata(null, OnRegionManagerChanged));

        /// <summary>The region created for a control, so it is created once.</summary>
        private static readonly DependencyProperty CreatedRegionProperty = DependencyProperty.RegisterAttached(
            "CreatedRegion", typeof(IRegion), typeof(RegionManager), new PropertyMetadata(null));

        public static string GetRegionName(DependencyObject regionTarget)
        {
            return (string)regionTarget.GetValue(RegionNameProperty);
        }

        public static void SetRegionName(DependencyObject regionTarget, string regionName)
        {
            regionTarget.SetValue(RegionNameProperty, regionName);
        }

        public static IRegionManager GetRegionManager(DependencyObject target)
        {
            return (IRegionManager)target.GetValue(RegionManagerProperty);
        }

        /// <summary>Sets the manager whose regions the controls at and below the target join.</summary>
        public static void SetRegionManager(DependencyObject target, IRegionManager regionManager)
        {
            target.SetValue(RegionManagerProperty, regionManager);
        }

        private static void OnRegionNameChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
        {
            FrameworkElement element = target as FrameworkElement;
            if (!TryCreateRegion(target) && element != null)
            {
                element.Loaded -= OnRegionTargetLoaded;
                element.Loaded += OnRegionTargetLoaded;
            }
        }

        private static void OnRegionTargetLoaded(object sender, RoutedEventArgs e)
        {
            FrameworkElement element = (FrameworkElement)sender;
            if (TryCreateRegion(element))
            {
                element.Loaded -= OnRegionTargetLoaded;
            }
        }

        private static void OnRegionManagerChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue != null)
            {
                CreateRegionsIn(target);
            }
        }

        private static void CreateRegionsIn(DependencyObject element)
        {
            TryCreateRegion(element);
            foreach (DependencyObject child in LogicalTreeHelper.GetChildren(element).OfType<DependencyObject>())
            {
                CreateRegionsIn(child);
            }
        }

        /// <summary>
        /// Creates the control's region if it has a RegionName and a manager is found. Returns false
        /// only when the region is still to be created.
        /// </summary>
        private static bool TryCreateRegion(DependencyObject target)
        {
            string regionName = GetRegionName(target);
            if (string.IsNullOrEmpty(regionName) || target.GetValue(CreatedRegionProperty) != null)
            {
                return true;
            }
            IRegionManager found = FindRegionManager(target);
            if (found == null)
            {
                return false;
            }
            RegionManager manager = found as RegionManager;
            if (manager == null)
            {
                throw new InvalidOperationException("Regions are created only by a Prism.Regions.RegionManager.");
            }
            IRegion region = manager._adapterMappings.GetMapping(target.GetType()).Initialize(target, regionName);
            manager.Regions.Add(region);
            target.SetValue(CreatedRegionProperty, region);
            return true;
        }

        private static IRegionManager FindRegionManager(DependencyObject target)
        {
            for (DependencyObject current = target; current != null; current = ParentOf(current))
            {
                IRegionManager manager = GetRegionManager(current);
                if (manager != null)
                {
                    return manager;
                }
            }
            return null;
        }

        private static DependencyObject ParentOf(DependencyObject element)
        {
            DependencyObject parent = LogicalTreeHelper.GetParent(element);
            if (parent == null && (element is Visual || element is Visual3D))
            {
                parent = VisualTreeHelper.GetParent(element);
            }
            return parent;
        }

        #endregion

        private readonly RegionAdapterMappings _adapterMappings;
        private readonly Func<string, object> _viewFactory;
        private readonly Dictionary<string, Type> _navigationTypes = new Dictionary<string, Type>();

        /// <summary>
        /// adapterMappings: the adapters that create regions for controls. viewFactory: creates a new
        /// view for a navigation target name (it should throw for an unknown name).
        /// </summary>
        public RegionManager(RegionAdapterMappings adapterMappings, Func<string, object> viewFactory)
        {
            _adapterMappings = adapterMappings ?? throw new ArgumentNullException(nameof(adapterMappings));
            _viewFactory = viewFactory ?? throw new ArgumentNullException(nameof(viewFactory));
            Regions = new RegionCollection(this);
        }

        public IRegionCollection Regions { get; }

        public void RequestNavigate(string regionName, string target)
        {
            RequestNavigate(regionName, target, new NavigationParameters());
        }

        public void RequestNavigate(string regionName, string target, NavigationParameters navigationParameters)
        {
            if (!Regions.ContainsRegionWithName(regionName))
            {
                throw new InvalidOperationException(
                    "Cannot navigate to '" + target + "': the region '" + regionName + "' has not been created yet.");
            }
            IRegion region = Regions[regionName];
            NavigationContext context = new NavigationContext(region.NavigationService, navigationParameters ?? new NavigationParameters());

            object view = region.Views.FirstOrDefault(v => IsViewFor(v, target) && IsNavigationTarget(v, context));
            if (view == null)
            {
                view = _viewFactory(target);
                if (view == null)
                {
                    throw new InvalidOperationException("The view factory gave no view for '" + target + "'.");
                }
                _navigationTypes[target] = view.GetType();
            }

            foreach (object active in region.ActiveViews.ToList())
            {
                foreach (INavigationAware aware in NavigationAwareOf(active))
                {
                    aware.OnNavigatedFrom(context);
                }
            }
            if (!region.Views.Contains(view))
            {
                region.Add(view);
            }
            region.Activate(view);
            foreach (INavigationAware aware in NavigationAwareOf(view))
            {
                aware.OnNavigatedTo(context);
            }
        }

        private bool IsViewFor(object view, string target)
        {
            Type type;
            return view.GetType().Name == target
                || (_navigationTypes.TryGetValue(target, out type) && view.GetType() == type);
        }

        private static bool IsNavigationTarget(object view, NavigationContext context)
        {
            return NavigationAwareOf(view).All(aware => aware.IsNavigationTarget(context));
        }

        /// <summary>The view and its DataContext, those of them that are INavigationAware.</summary>
        private static List<INavigationAware> NavigationAwareOf(object view)
        {
            List<INavigationAware> result = new List<INavigationAware>();
            INavigationAware viewAware = view as INavigationAware;
            if (viewAware != null)
            {
                result.Add(viewAware);
            }
            INavigationAware dataContextAware = (view as FrameworkElement)?.DataContext as INavigationAware;
            if (dataContextAware != null && dataContextAware != viewAware)
            {
                result.Add(dataContextAware);
            }
            return result;
        }
    }
}
