/*
 * Hosts the diagnostics tabs, one LogTabViewModel per device matched by InternalId, exposed to the
 * view through LogViews. Navigating here with a device creates and selects its tab or shows and
 * selects the existing one; DropDeviceEvent removes the device's tab; DiagnosticTabStateEvent,
 * raised when a tab's visibility is set, moves the selection to a visible tab. Whenever no tab is
 * left, or none is Visible, ShowDiagnostic(false) is published.
 */
using DeviceConfigurator.Enums;
using WelriTro_3.DataModels;
using WelriTro_3.Events;
using WelriTro_3.Interfaces;
using WelriTro_3.Logging;
using WelriTro_3.ViewModels.TreeViewModels;
using Prism.Events;
using Prism.Regions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Resources;
using System.Windows.Data;
using System.Windows.Resources;

namespace WelriTro_3.ViewModels
{
    public class PulsarDiagnosticsViewModel : WelriTroViewModelBase, INavigationAware
    {
        private int _selectedIndex = 0;

        public static string DiagnosticsViewName = "PulsarDiagnostics";
        public static string ViewName { get { return DiagnosticsViewName; } }

        public ListCollectionView LogViews
        {
            get;
            set;
        }

        public int SelectedIndex
        {
            get { return _selectedIndex; }
            set { SetProperty(ref _selectedIndex, value); }
        }

        ObservableCollection<LogTabViewModel> _logViews = new ObservableCollection<ViewModels.LogTabViewModel>();

        public PulsarDiagnosticsViewModel()
        {

        }

        public PulsarDiagnosticsViewModel(IRegionManager regionManager, IEventAggregator eventAggregator) : base(regionManager, eventAggregator)
        {
            // LogViews wraps _logViews, so tabs added or removed below show up in the view without
            // being copied.
            LogViews = new ListCollectionView(this._logViews);
            EventAggregator.GetEvent<DropDeviceEvent>().Subscribe(deviceRemove);
            EventAggregator.GetEvent<DiagnosticTabStateEvent>().Subscribe(tabStateChanged);
        }

        private void tabStateChanged(DiagnosticTabState obj)
        {
            // The payload is not read; the visibility of every tab is checked again instead.
            if(_logViews.Where(v=>v.VisibleTab == System.Windows.Visibility.Visible).Count() == 0)
            {
                EventAggregator.GetEvent<ShowDiagnostic>().Publish(false);
                return;
            }

            // Example: tabs A (Hidden), B (Visible), C (Visible) with SelectedIndex 0 pick index
            // 1, the first Visible tab.
            if(_logViews[SelectedIndex].VisibleTab != System.Windows.Visibility.Visible)
            {
                for (int i = 0; i < _logViews.Count; i++)
                {
                    if(_logViews[i].VisibleTab == System.Windows.Visibility.Visible)
                    {
                        SelectedIndex = i;
                        break;
                    }
                }
            }
        }

        LogTabViewModel FindTab(IPulsarDeviceDataModel model)
        {
            LogTabViewModel tab = null;
            // Gives the first tab whose device has the same InternalId, or null when there is
            // none.
            var items = _logViews.Where(v => v.DataModel.InternalId == model.InternalId);
            if(items.Count()>0)
            {
                tab = items.First();
            }
            return tab;
        }

        private void deviceRemove(IPulsarDeviceDataModel obj)
        {
            var tab = FindTab(obj);
            if (tab != null)
            {
                _logViews.Remove(tab);
            }

            if(_logViews.Count == 0)
            {
                EventAggregator.GetEvent<ShowDiagnostic>().Publish(false);
            }
        }

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            // The navigation parameter stored under DataModelNavigationKey must be a device data
            // model; the cast throws otherwise.
            var device = (IPulsarDeviceDataModel)navigationContext.Parameters[DataModelHelper.DataModelNavigationKey];
            var tab = FindTab(device);
            if(tab == null)
            {
                var newTab = new LogTabViewModel(RegionManager, EventAggregator) { DataModel = device };
                _logViews.Add(newTab);
                // The new tab is appended last, so Count - 1 selects it; e.g. a third tab gets
                // index 2.
                SelectedIndex = _logViews.Count - 1;
            }
            else
            {
                tab.VisibleTab = System.Windows.Visibility.Visible;
                SelectedIndex = _logViews.IndexOf(tab);
            }
        }

        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            // Always true, so this one instance takes every navigation and collects the tabs of
            // all devices.
            return true;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }
    }
}
