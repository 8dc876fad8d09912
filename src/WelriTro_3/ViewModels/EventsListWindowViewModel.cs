/*
 * Supplies an events list window with the device definitions to show: each accepted notification
 * reloads the whole set of definitions from the global configuration loader into Devices, and
 * SelectedItem holds the definition picked in the window.
 */
using DeviceConfigurator.Interfaces;
using DeviceConfigurator.Interfaces.DeviceDef;
using WelriTro_3.ViewModels.Notifications;
using Prism.Events;
using Prism.Interactivity.InteractionRequest;
using Prism.Regions;

namespace WelriTro_3.ViewModels
{
    public class EventsListWindowViewModel : ClosableNotificationViewModel
    {
        IDevicesDef _devices = null;
        public IDevicesDef Devices
        {
            get { return _devices; }
            set { SetProperty(ref _devices, value); }
        }

        ISingleDeviceDef _selectedDevice = null;
        public ISingleDeviceDef SelectedItem
        {
            get { return _selectedDevice; }
            set { SetProperty(ref _selectedDevice, value); }
        }

        public EventsListWindowViewModel(IRegionManager regionManager, IEventAggregator eventAggregator) : base(regionManager, eventAggregator)
        {
         
        }

        void OnNotificationReceived()
        {
            // Runs on every accepted notification, so Devices is replaced by a freshly loaded set
            // rather than merged with the earlier one.
            Devices = GlobalConfLoader.Instance.LoadDeviceDefs();
        }
        public override INotification Notification
        {
            get
            {
                return _notification;
            }
            set
            {
                // Only values of the Prism Notification type are taken; any other value is ignored
                // and leaves the previous notification and Devices unchanged.
                if(value is Notification)
                {
                    _notification = value;
                    base.RaisePropertyChanged("Notification");
                    OnNotificationReceived();
                }
            }
        }
    }
}
