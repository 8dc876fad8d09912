/*
 * Base for the view models: keeps the region manager and event aggregator passed to the
 * constructor, which nothing outside can change afterwards; the parameterless constructor leaves
 * both null.
 */
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;

namespace WelriTro_3.ViewModels
{
    public abstract class PulsarViewModelBase : BindableBase
    {
        IRegionManager _regionManager;
        IEventAggregator _eventAggregator;

        public IRegionManager RegionManager
        {
            get { return _regionManager; }
            private set { _regionManager = value; }
        }

        public IEventAggregator EventAggregator
        {
            get { return _eventAggregator; }
            private set { _eventAggregator = value; }
        }

        public PulsarViewModelBase()
        {

        }

        public PulsarViewModelBase(IRegionManager regionManager, IEventAggregator eventAggregator)
        {
            RegionManager = regionManager;
            EventAggregator = eventAggregator;
        }
    }
}
