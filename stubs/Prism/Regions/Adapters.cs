// Stand-in for Prism's region adapters (Prism.Regions): an adapter creates the region for one kind
// of control and keeps the control showing the region's views. RegionAdapterMappings picks the
// adapter for a control by its type or nearest mapped base type. Adapters are given for
// ContentControl (shows the active view), ItemsControl (shows all views) and Selector (shows all
// views, the selected one is the active one).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Prism.Regions
{
    public interface IRegionAdapter
    {
        /// <summary>Creates the region for the control, named, with its behaviours attached.</summary>
        IRegion Initialize(object regionTarget, string regionName);
    }

    public abstract class RegionAdapterBase<T> : IRegionAdapter where T : class
    {
        protected RegionAdapterBase(IRegionBehaviorFactory regionBehaviorFactory)
        {
            RegionBehaviorFactory = regionBehaviorFactory ?? throw new ArgumentNullException(nameof(regionBehaviorFactory));
        }

        public IRegionBehaviorFactory RegionBehaviorFactory { get; }

        /// <summary>
        /// Creates the region, names it, lets the adapter join it to the control, then attaches one
        /// new instance of each behaviour registered in the factory.
        /// </summary>
        public IRegion Initialize(T regionTarget, string regionName)
        {
            if (regionTarget == null)
            {
                throw new ArgumentNullException(nameof(regionTarget));
            }
            IRegion region = CreateRegion();
            region.Name = regionName;
            Adapt(region, regionTarget);
            foreach (string key in RegionBehaviorFactory)
            {
                if (!region.Behaviors.ContainsKey(key))
                {
                    region.Behaviors.Add(key, RegionBehaviorFactory.CreateFromKey(key));
                }
            }
            return region;
        }

        IRegion IRegionAdapter.Initialize(object regionTarget, string regionName)
        {
            T target = regionTarget as T;
            if (target == null)
            {
                throw new ArgumentException(GetType().Name + " adapts " + typeof(T).Name + " controls only.", nameof(regionTarget));
            }
            return Initialize(target, regionName);
        }

        protected abstract void Adapt(IRegion region, T regionTarget);

        protected abstract IRegion CreateRegion();
    }

    /// <summary>The control's Content is the active view; a view added while none is active is activated.</summary>
    public class ContentControlRegionAdapter : RegionAdapterBase<ContentControl>
    {
        public ContentControlRegionAdapter(IRegionBehaviorFactory regionBehaviorFactory)
            : base(regionBehaviorFactory)
        {
        }

        protected override void Adapt(IRegion region, ContentControl regionTarget)
        {
            region.ActiveViews.CollectionChanged += (sender, e) =>
            {
                regionTarget.Content = region.ActiveViews.FirstOrDefault();
            };
            region.Views.CollectionChanged += (sender, e) =>
            {
                if (e.Action == NotifyCollectionChangedAction.Add && !region.ActiveViews.Any())
                {
                    region.Activate(e.NewItems[0]);
                }
            };
        }

        protected override IRegion CreateRegion()
        {
            return new SingleActiveRegion();
        }
    }

    /// <summary>The control's items are the region's views, all active. The control must have no items of its own.</summary>
    public class ItemsControlRegionAdapter : RegionAdapterBase<ItemsControl>
    {
        public ItemsControlRegionAdapter(IRegionBehaviorFactory regionBehaviorFactory)
            : base(regionBehaviorFactory)
        {
        }

        protected override void Adapt(IRegion region, ItemsControl regionTarget)
        {
            if (regionTarget.Items.Count > 0)
            {
                throw new InvalidOperationException("An ItemsControl that hosts a region must have no items of its own.");
            }
            regionTarget.ItemsSource = region.Views;
        }

        protected override IRegion CreateRegion()
        {
            return new AllActiveRegion();
        }
    }

    /// <summary>
    /// The control's items are the region's views; the selected item is the active view, both
    /// ways. A view added while none is active is activated. The control must have no items of its own.
    /// </summary>
    public class SelectorRegionAdapter : RegionAdapterBase<Selector>
    {
        public SelectorRegionAdapter(IRegionBehaviorFactory regionBehaviorFactory)
            : base(regionBehaviorFactory)
        {
        }

        protected override void Adapt(IRegion region, Selector regionTarget)
        {
            if (regionTarget.Items.Count > 0)
            {
                throw new InvalidOperationException("A Selector that hosts a region must have no items of its own.");
            }
            regionTarget.ItemsSource = region.Views;

            bool synchronizing = false;
            region.ActiveViews.CollectionChanged += (sender, e) =>
            {
                if (synchronizing)
                {
                    return;
                }
                synchronizing = true;
                regionTarget.SelectedItem = region.ActiveViews.FirstOrDefault();
                synchronizing = false;
            };
            regionTarget.SelectionChanged += (sender, e) =>
            {
                // SelectionChanged bubbles: only the target's own selection counts.
                if (synchronizing || e.OriginalSource != regionTarget)
                {
                    return;
                }
                synchronizing = true;
                foreach (object view in e.RemovedItems)
                {
                    if (region.ActiveViews.Contains(view))
                    {
                        region.Deactivate(view);
                    }
                }
                foreach (object view in e.AddedItems)
                {
                    if (region.Views.Contains(view))
                    {
                        region.Activate(view);
                    }
                }
                synchronizing = false;
            };
            region.Views.CollectionChanged += (sender, e) =>
            {
                if (e.Action == NotifyCollectionChangedAction.Add && !region.ActiveViews.Any())
                {
                    region.Activate(e.NewItems[0]);
                }
            };
        }

        protected override IRegion CreateRegion()
        {
            return new SingleActiveRegion();
        }
    }

    /// <summary>Which adapter creates the region for which control type.</summary>
    public class RegionAdapterMappings
    {
        private readonly Dictionary<Type, IRegionAdapter> _mappings = new Dictionary<Type, IRegionAdapter>();

        /// <summary>Maps a control type to its adapter; a type can be mapped once.</summary>
        public void RegisterMapping(Type controlType, IRegionAdapter adapter)
        {
            if (controlType == null)
            {
                throw new ArgumentNullException(nameof(controlType));
            }
            if (adapter == null)
            {
                throw new ArgumentNullException(nameof(adapter));
            }
            if (_mappings.ContainsKey(controlType))
            {
                throw new InvalidOperationException(controlType.Name + " is already mapped to a region adapter.");
            }
            _mappings.Add(controlType, adapter);
        }

        /// <summary>The adapter of the type, or else of its nearest mapped base type.</summary>
        public IRegionAdapter GetMapping(Type controlType)
        {
            for (Type type = controlType; type != null; type = type.BaseType)
            {
                IRegionAdapter adapter;
                if (_mappings.TryGetValue(type, out adapter))
                {
                    return adapter;
                }
            }
            throw new KeyNotFoundException("No region adapter is mapped for " + controlType.Name + " or its base types.");
        }
    }
}
