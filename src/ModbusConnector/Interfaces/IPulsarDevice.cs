/*
 * Contracts for a power supply driven over Modbus and the factory for devices and their orders.
 * The data model wraps one device, subscribes to its four events, refreshes its errors on each
 * Response and calls Disconnect or BreakConnection only while the device is not at rest.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using DeviceConfigurator.Enums;
using DeviceConfigurator.Interfaces;
using ModbusConnector.Enums;

namespace ModbusConnector.Interfaces
{
    public delegate void DeviceStatusEvent(IPulsarDevice sender, DeviceConnectionState state);
    public delegate void DeviceLogLine(IPulsarDevice sender, string line, DiagnosticEventType type);
    public delegate void LCDEvent(IPulsarDevice sender, bool present);

    /// <summary>
    /// One power supply reached over Modbus.
    /// </summary>
    public interface IPulsarDevice
    {
        /// <summary>
        /// The data model and the binder read this list on each use rather than keep it.
        /// </summary>
        IList<IDeviceDataHolder> DeviceDataHolders { get; }
        PulsarDeviceType DeviceType { get; }
        DeviceConnectionState ConnectionState { get; }
        bool IsOldDeviceType { get; }
        /// <summary>
        /// The data model shows a refused connection only while ConnectionState is notConnected and
        /// ConnectionProblem is false.
        /// </summary>
        bool IsConnectionRefused { get; }
        bool IsConnected { get; }
        bool ConnectionProblem { get; }
        bool LCDPresent { get; }

        event DeviceStatusEvent StatusChanged;
        event EventHandler Response;
        event DeviceLogLine LogLineEvent;
        event LCDEvent LcdEvent;

        IDeviceDataHolder DataHolder(DeviceDataHolderType dataHolderType);
        IDeviceDataHolder DataHolder(Guid holderId);
        IDeviceData DataByType(DeviceDataType dataType);
        void Connect();
        void Run();
        void BreakConnection();
        void Disconnect();
        void AddOrderToExecute(IOrder order);
        ReadOnlyObservableCollection<IOrder> GetOrders();
    }

    public interface IPulsarDeviceFactory
    {
        IPulsarDevice CreateDevice(CreateDeviceType type);
        IOrder CreateOrder(IDeviceDataHolder orderHolder);
    }
}
