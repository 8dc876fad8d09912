/*
 * Contracts for orders the device runs and the records they read. An order is queued with
 * AddOrderToExecute, and FinishedExecution reports success, which the data model holds for a
 * battery test until the device's next read.
 */
using System;
using System.Collections.ObjectModel;
using DeviceConfigurator.Enums;
using DeviceConfigurator.Interfaces;

namespace ModbusConnector.Interfaces
{
    public delegate void OrderFinished(IOrder sender, bool success);
    public delegate void ProgressChangedDelegate(IOrder sender, int progress);
    public delegate void OrderCancelled(IOrder sender, bool success);
    public delegate void OrderBeginExecution(IOrder sender);

    /// <summary>
    /// An order the device executes, such as reading its records.
    /// </summary>
    public interface IOrder
    {
        OrderType OrderType { get; }
        /// <summary>
        /// The data model checks SubType when the order is queued, so it must be set before
        /// AddOrderToExecute for a battery test to be reported.
        /// </summary>
        OrderSubType SubType { get; set; }
        int Progress { get; }
        bool Continue { get; }
        ObservableCollection<IOrderRecord> Records { get; }
        ReadOnlyCollection<IDeviceData> DataSource { get; }

        event OrderFinished FinishedExecution;
        event ProgressChangedDelegate ProgressChanged;
        event OrderCancelled CancelledExecution;
        event OrderBeginExecution BeginExecution;

        void Execute();
        void CancelExecution();
        void SetPaused();
        void SetResumed();
    }

    /// <summary>
    /// One record read by an order.
    /// </summary>
    public interface IOrderRecord
    {
        DateTime GetDateTime(bool withCorrection = true);
        ObservableCollection<IDeviceData> DataElements { get; }
        ObservableCollection<IOrderRecordElement> Elements { get; }
    }

    public interface IOrderRecordElement
    {
        byte[] RawValue { get; }
    }
}
