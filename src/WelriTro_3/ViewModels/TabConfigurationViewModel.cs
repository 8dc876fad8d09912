namespace WelriTro_3.ViewModels
{
    using System;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Windows;

    using DeviceConfigurator.Enums;
    using DeviceConfigurator.Impl.Data.TypeData;
    using DeviceConfigurator.Interfaces;
    using Events;
    using Interfaces;

    using global::Prism.Events;
    using global::Prism.Regions;

    /// <summary>
    /// Configuration tab: the shown device's connection settings and its User holders, each holder
    /// under its name with one view model per value. Built again when the device or its
    /// connection state changes, since a connection swaps the device's holders.
    /// </summary>
    public class TabConfigurationViewModel : WelriTroViewModelBase
    {
        private IPulsarDeviceDataModel _device;
        private IDeviceDataHolder _connection;

        public ObservableCollection<IGrouping<string, IDeviceDataViewModel>> Holders { get; private set; }

        public TabConfigurationViewModel(IRegionManager regionManager, IEventAggregator eventAggregator) : base(regionManager, eventAggregator)
        {
            Holders = new ObservableCollection<IGrouping<string, IDeviceDataViewModel>>();
            EventAggregator.GetEvent<UpdateDeviceEvent>().Subscribe(DeviceChanged);
        }

        private void DeviceChanged(IPulsarDeviceDataModel device)
        {
            if (_device != null)
            {
                _device.StatusChanged -= Device_StatusChanged;
            }

            _device = device;
            _device.StatusChanged += Device_StatusChanged;
            UpdateHolders();
        }

        /// <summary>
        /// Status changes may arrive off the UI thread; Holders is bound to the view.
        /// </summary>
        private void Device_StatusChanged(IPulsarDeviceDataModel sender, Enums.DeviceModelConnectionState state)
        {
            Application.Current?.Dispatcher.BeginInvoke(new Action(UpdateHolders));
        }

        private void UpdateHolders()
        {
            if (_connection != null)
            {
                _connection.DataChanged -= Connection_DataChanged;
            }

            _connection = _device.DataHolder(DeviceDataHolderType.ConnectionData);
            _connection.DataChanged += Connection_DataChanged;

            Holders.Clear();
            foreach (DeviceDataHolderType holderType in new[] { DeviceDataHolderType.ConnectionData, DeviceDataHolderType.User })
            {
                Holders.AddRange(_device.DeviceData(holderType).GroupBy(d => d.HolderName));
            }
        }

        /// <summary>
        /// Changed connection settings may be those of another device, as a new device's may.
        /// </summary>
        private void Connection_DataChanged(IDeviceDataHolder sender, IDeviceData value)
        {
            EventAggregator.GetEvent<VerifyDeviceSameConnectionParams>().Publish(_device);
        }
    }
}
