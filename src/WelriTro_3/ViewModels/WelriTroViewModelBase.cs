/*
 * Adds the shared UI flags to the view models: when built with an event aggregator, each instance
 * copies ShowSynopticGroups into ShowSynopticViewGroups and sets IsSelectedMainView on
 * ActivateSynopticViewToolbar, so every such view model holds the same flags.
 */
using WelriTro_3.Events;
using Prism.Events;
using Prism.Regions;

namespace WelriTro_3.ViewModels
{
    public class WelriTroViewModelBase : PulsarViewModelBase
    {
        bool _isSelectedMainView = false;
        bool _showSynopticViewGroups = false;
        bool _showDevicesTree = false;

        public WelriTroViewModelBase() : base()
        {
        }

        public WelriTroViewModelBase(IRegionManager regionManager, IEventAggregator eventAggregator) : base(regionManager, eventAggregator)
        {
            EventAggregator.GetEvent<ShowSynopticGroups>().Subscribe(showGroupsInSynopticView);
            EventAggregator.GetEvent<ActivateSynopticViewToolbar>().Subscribe(activateSynopticViewToolbar);
        }

        private void activateSynopticViewToolbar()
        {
            // The event only ever sets the flag to true; clearing it is left to the property
            // setter.
            IsSelectedMainView = true;
        }

        private void showGroupsInSynopticView(bool obj)
        {
            ShowSynopticViewGroups = obj;
        }

        public bool IsSelectedMainView
        {
            get { return _isSelectedMainView; }
            set { SetProperty(ref _isSelectedMainView, value); }
        }

        public bool ShowDevicesTree
        {
            get { return _showDevicesTree; }
            // ShowDeviceTree is published only when the value changes, so setting the same value
            // twice sends one event.
            set { if(SetProperty(ref _showDevicesTree, value)) { EventAggregator.GetEvent<ShowDeviceTree>().Publish(_showDevicesTree); } }
        }

        public bool ShowSynopticViewGroups
        {
            get { return _showSynopticViewGroups; }
            set { SetProperty(ref _showSynopticViewGroups, value); }
        }
    }
}
