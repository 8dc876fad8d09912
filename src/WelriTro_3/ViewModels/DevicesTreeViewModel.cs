/*
 * Serves as the root of the devices tree and selects a data model in it. Selection happens when a
 * ShowOnTree event is published or when Prism navigates here with a parameter. The two paths
 * differ only in the flag they pass to SelectMember.
 */
using DeviceConfigurator.Interfaces;
using WelriTro_3.ViewModels.TreeViewModels;
using Prism.Events;
using Prism.Ioc;
using Prism.Regions;
using System;
using System.Linq;

namespace WelriTro_3.ViewModels
{
    public class DevicesTreeViewModel : SingleGroupDevicesTreeItemViewModel, INavigationAware
    {
        public DevicesTreeViewModel(IRegionManager regionManager, IEventAggregator eventAggregator)
            : base(null, null, regionManager, eventAggregator)
        {
            EventAggregator.GetEvent<Events.ShowOnTree>().Subscribe(onShowOnTree);
        }

        private void onShowOnTree(IShareableDataModel obj)
        {
            SelectMember(obj, false);
        }

        public static string DevicesTreeViewName = "DevicesTree";

        public bool IsNavigationTarget(NavigationContext navigationContext)
        {   
            // Returning true makes Prism reuse this instance for each navigation request instead
            // of creating a new one.
            return true;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }

        public void OnNavigatedTo(NavigationContext navigationContext)
        {   
            // Takes the first parameter's value whatever its key. With no parameters the default
            // pair gives null, and a value of any other type throws InvalidCastException.
            var device = (IShareableDataModel)navigationContext.Parameters.FirstOrDefault().Value;

            if (device != null)
            {
                SelectMember(device, true);
            }

        }
    }
}
