// Stand-in for Prism's regions (Prism.Regions): a named place in the shell that holds views and
// tracks which of them are active. Region keeps views and active views; AllActiveRegion makes every
// added view active; SingleActiveRegion keeps at most one view active.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

namespace Prism.Regions
{
    /// <summary>A read-only, observable view of a region's views.</summary>
    public interface IViewsCollection : IEnumerable<object>, INotifyCollectionChanged
    {
        bool Contains(object value);
    }

    public interface IRegion
    {
        string Name { get; set; }

        IViewsCollection Views { get; }

        IViewsCollection ActiveViews { get; }

        IRegionBehaviorCollection Behaviors { get; }

        /// <summary>The manager the region is registered in; set when it is added to one.</summary>
        IRegionManager RegionManager { get; set; }

        IRegionNavigationService NavigationService { get; }

        /// <summary>Adds a view (a view can be in a region once); returns the region's manager.</summary>
        IRegionManager Add(object view);

        /// <summary>Deactivates and removes a view that is in the region.</summary>
        void Remove(object view);

        void Activate(object view);

        void Deactivate(object view);
    }

    /// <summary>Raises the changes of the list it wraps with itself as the sender.</summary>
    internal sealed class ViewsCollection : IViewsCollection
    {
        private readonly ObservableCollection<object> _items;

        public ViewsCollection(ObservableCollection<object> items)
        {
            _items = items;
            _items.CollectionChanged += (sender, e) => CollectionChanged?.Invoke(this, e);
        }

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public bool Contains(object value)
        {
            return _items.Contains(value);
        }

        public IEnumerator<object> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>A region whose views are active only when activated.</summary>
    public class Region : IRegion
    {
        private readonly ObservableCollection<object> _views = new ObservableCollection<object>();
        private readonly ObservableCollection<object> _activeViews = new ObservableCollection<object>();

        public Region()
        {
            Views = new ViewsCollection(_views);
            ActiveViews = new ViewsCollection(_activeViews);
            Behaviors = new RegionBehaviorCollection(this);
            NavigationService = new RegionNavigationService(this);
        }

        public string Name { get; set; }

        public IViewsCollection Views { get; }

        public IViewsCollection ActiveViews { get; }

        public IRegionBehaviorCollection Behaviors { get; }

        public IRegionManager RegionManager { get; set; }

        public IRegionNavigationService NavigationService { get; }

        public virtual IRegionManager Add(object view)
        {
            if (view == null)
            {
                throw new ArgumentNullException(nameof(view));
            }
            if (_views.Contains(view))
            {
                throw new InvalidOperationException("The view is already in the region '" + Name + "'.");
            }
            _views.Add(view);
            return RegionManager;
        }

        public virtual void Remove(object view)
        {
            if (!_views.Contains(view))
            {
                throw new ArgumentException("The view is not in the region '" + Name + "'.", nameof(view));
            }
            _activeViews.Remove(view);
            _views.Remove(view);
        }

        public virtual void Activate(object view)
        {
            if (!_views.Contains(view))
            {
                throw new ArgumentException("The view is not in the region '" + Name + "'.", nameof(view));
            }
            if (!_activeViews.Contains(view))
            {
                _activeViews.Add(view);
            }
        }

        public virtual void Deactivate(object view)
        {
            _activeViews.Remove(view);
        }
    }

    /// <summary>Every view is active from the moment it is added; views cannot be deactivated.</summary>
    public class AllActiveRegion : Region
    {
        public override IRegionManager Add(object view)
        {
            IRegionManager manager = base.Add(view);
            Activate(view);
            return manager;
        }

        public override void Deactivate(object view)
        {
            throw new InvalidOperationException("Views of the all-active region '" + Name + "' cannot be deactivated.");
        }
    }

    /// <summary>Activating a view deactivates the one active before it.</summary>
    public class SingleActiveRegion : Region
    {
        public override void Activate(object view)
        {
            foreach (object active in ActiveViews.Where(v => v != view).ToList())
            {
                Deactivate(active);
            }
            base.Activate(view);
        }
    }
}
