/*
 * Derived views show their own ribbon tabs in the ribbon region while they are the navigation
 * target. Navigating to the view adds its tabs, and navigating away removes only the tabs not
 * marked always-active, so those stay in the ribbon. Both callbacks need the region-manager
 * constructor, the only one that sets RegionManager and RibbonTabs.
 */
using WelriTro_3.Infrastructure;
using WelriTro_3.Interfaces;
using Prism.Regions;

using System.Collections.Generic;
using System.Windows.Controls;

namespace WelriTro_3.Views
{
    public class BaseView : UserControl, INavigationAware, IView
    {
        public IList<IRibbonTabItem> RibbonTabs { get; private set; }
        public IRegionManager RegionManager { get; private set; }

        public object DataModel {
            get { return DataContext; }
            set { DataContext = value; }
        }

        public BaseView() { }

        public BaseView(IRegionManager regionManager) {
            RegionManager = regionManager;
            RibbonTabs = new List<IRibbonTabItem>();
        }

        /// <summary>
        /// Returning true lets Prism reuse this instance for any navigation to the view.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext) {
            return true;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext) {
            var tabRegion = RegionManager.Regions[RegionNames.RibbonRegionName];
            foreach (var tab in RibbonTabs) {
                if (!tab.IsAlwaysActive)
                    tabRegion.Remove(tab);
            }
        }

        public void OnNavigatedTo(NavigationContext navigationContext) {
            var tabRegion = RegionManager.Regions[RegionNames.RibbonRegionName];
            foreach (var tab in RibbonTabs) {
                // Adds every tab except an always-active one that is already present, so that tab
                // appears only once.
                if ((tab.IsAlwaysActive && !tabRegion.Views.Contains(tab)) || !tab.IsAlwaysActive) {
                    tabRegion.Add(tab);
                }
            }
        }
    }
}
