/*
 * Contracts for one device value and its range, formatting and shared-name helpers. A holder calls
 * each value's ParseData in turn with the position the previous one returned, and packs
 * GetBitArray back into registers. ValueChanged lets the holder raise DataChanged.
 */
using System;
using System.Collections;
using DeviceConfigurator.Enums;

namespace DeviceConfigurator.Interfaces
{
    public delegate void DeviceDataValueEvent(IDeviceData sender, string value);
    public delegate void DeviceDataVisibilityEvent(IDeviceData sender, bool visible);

    /// <summary>
    /// What the device and the views see of one device value.
    /// </summary>
    public interface IDeviceData
    {
        string Name { get; }
        Guid InternalId { get; }
        bool IsVisible { get; }
        string StringValueProp { get; }
        object Value { get; set; }
        DeviceDataType DataType { get; }
        DeviceDataInputType InputType { get; }
        EndIndex DataEndIndex { get; }
        /// <summary>
        /// RegistersCount sums ModbusLength over the holder's values and rounds up to whole
        /// registers: 20 bits in all give (20 + 15) / 16 = 2.
        /// </summary>
        ushort ModbusLength { get; }
        /// <summary>
        /// A value of 0 or more marks an error value. The data model lists it while Value is true
        /// or a nonzero number.
        /// </summary>
        int ErrorCode { get; }
        bool IsVisibleDependent { get; }
        Guid DependencyOf { get; }

        event DeviceDataValueEvent ValueChanged;

        string StringValue();
        string ValueToString();
        IDeviceData Clone();
        int ParseData(byte[] inputData, int offset);
        int ParseData(ushort[] inputData, int offset);
        /// <summary>
        /// Lowest bit first. It must hold at least DataEndIndex bits, as GetRegisterValues reads
        /// that many.
        /// </summary>
        BitArray GetBitArray();
        void ResetValue();
    }

    /// <summary>
    /// Anything that is shown under a name in the devices tree or the tables.
    /// </summary>
    public interface IShareableDataModel
    {
        string Name { get; set; }
        Guid InternalId { get; }
    }

    public interface IDeviceDataRange
    {
        int Max { get; set; }
        int Min { get; set; }
        IDeviceDataRange Clone();
    }

    public interface IDeviceDataFormatter
    {
        bool? IsEmptyValueVisible { get; set; }
        string EmptyValueStr { get; set; }
        double? Factor { get; set; }
        int? Precision { get; set; }
        int? Padding { get; set; }
        string Suffix { get; set; }
        bool? EmptyStringOutOfRange { get; set; }
        string DecimalSeparator { get; set; }
        string Prefix { get; set; }
        bool PrefixVisibleWhenEmpty { get; set; }
        bool SuffixVisibleWhenEmpty { get; set; }
        IDeviceDataFormatter Clone();
    }
}
