// Stand-in for Prism's region navigation types (Prism.Regions): the parameters passed with a
// navigation request, the context handed to views and view models, and the INavigationAware
// interface through which they take part. The navigation itself is done by RegionManager.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Prism.Regions
{
    /// <summary>Named values, enumerated in the order they were added.</summary>
    public class NavigationParameters : IEnumerable<KeyValuePair<string, object>>
    {
        private readonly List<KeyValuePair<string, object>> _entries = new List<KeyValuePair<string, object>>();

        public void Add(string key, object value)
        {
            if (_entries.Any(e => e.Key == key))
            {
                throw new ArgumentException("The navigation parameter '" + key + "' is already present.", nameof(key));
            }
            _entries.Add(new KeyValuePair<string, object>(key, value));
        }

        /// <summary>The value added under the key, or null when there is none.</summary>
        public object this[string key]
        {
            get { return _entries.FirstOrDefault(e => e.Key == key).Value; }
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            return _entries.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>Gives the region a navigation takes place in.</summary>
    public interface IRegionNavigationService
    {
        IRegion Region { get; }
    }

    internal sealed class RegionNavigationService : IRegionNavigationService
    {
        public RegionNavigationService(IRegion region)
        {
            Region = region;
        }

        public IRegion Region { get; }
    }

    public class NavigationContext
    {
        public NavigationContext(IRegionNavigationService navigationService, NavigationParameters parameters)
        {
            NavigationService = navigationService;
            Parameters = parameters;
        }

        public IRegionNavigationService NavigationService { get; }

        public NavigationParameters Parameters { get; }
    }

    /// <summary>
    /// Implemented by a view or its DataContext to take part in navigation: whether an existing
    /// view is reused for a request, and notice of being navigated to and away from.
    /// </summary>
    public interface INavigationAware
    {
        bool IsNavigationTarget(NavigationContext navigationContext);

        void OnNavigatedTo(NavigationContext navigationContext);

        void OnNavigatedFrom(NavigationContext navigationContext);
    }
}
