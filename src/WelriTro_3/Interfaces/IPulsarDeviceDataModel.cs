/*
 * Declares the contract for one Pulsar device model that views and groups share as an
 * IShareableDataModel. It covers connection control (Connect, ConnectAndRun, StopConnecting,
 * Disconnect) with read-only state flags and a StatusChanged event, a queue of orders to run, and
 * lookups of device data by holder type, holder id or data type.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using DeviceConfigurator.Enums;
using DeviceConfigurator.Interfaces;
using ModbusConnector.Interfaces;
using WelriTro_3.DataModels;
using WelriTro_3.Enums;
using WelriTro_3.ItemSelection;

namespace WelriTro_3.Interfaces
{
    public interface IPulsarDeviceDataModel : IShareableDataModel
    {
        /// <summary>
        /// The handler receives both the sender and the new DeviceModelConnectionState, so one
        /// handler can serve many devices.
        /// </summary>
        event Status StatusChanged;
        event EventHandler Response;
        event PropertyChangedEventHandler PropertyChanged;
        IDeviceDataBinder DataBinder { get; set; }
        string DeviceTypeName { get; }
        string State { get; set; }
        bool IsConnectionPossible { get; }
        bool IsConnected { get; }
        bool IsProblem { get; }
        bool IsConnectionRefused { get; }
        bool IsAlarm { get; }
        bool LCDPresent { get; }

        void Connect();
        void Disconnect();
        void ConnectAndRun();
        void StopConnecting();
        void StoreData();
        void RestoreData();
        
        /// <summary>
        /// Orders go in one at a time here, but GetOrders exposes them only as a read-only
        /// collection, so outside callers cannot remove or reorder them.
        /// </summary>
        void AddOrderToExecute(IOrder order);
        void OnAfterConnectedToView();
        ReadOnlyObservableCollection<IOrder> GetOrders();
        ObservableCollection<IDeviceDataViewModel> DeviceData(DeviceDataHolderType dataType);
        System.Collections.Generic.IList<IDeviceDataHolder> DeviceDataHolders();
        IDeviceData DataByType(DeviceDataType dataType);
        /// <summary>
        /// Holders can be looked up either by their DeviceDataHolderType or by their Guid, and
        /// DeviceDataHolders returns the whole list.
        /// </summary>
        IDeviceDataHolder DataHolder(DeviceDataHolderType holderType);
        IDeviceDataHolder DataHolder(Guid holderId);

        /// <summary>
        ///     State of the device text presentation for DeviceList view
        /// </summary>
        DeviceModelConnectionState DeviceDataConnectionState { get; }

        ObservableCollection<FilterItem> Filters { get; }

        #region OBSOLETE

        event AkkuTestRaised AkkuTestRaisedEvent;
        event AlarmRaised AlarmRaisedEvent;
        event OrderElementEnabled OrderElementEnabledEvent;
        event DataElementEnabled DataElementEnabledEvent;
        event FiltersChanged FiltersChangedEvent;
        event DeviceLCD DeviceLCDEvent;
        event DeviceLogLine DeviceLogLineEvent;
        PulsarDeviceType DeviceType { get; }
        bool IsOldDeviceType { get; }
        bool HasSameConnectionParameters(IPulsarDeviceDataModel iSrcModel);
        IDeviceInfo GetDeviceInfo();
        ObservableCollection<SelectableItem> Errors { get; } 
        #endregion
    }
}
