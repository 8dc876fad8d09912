/*
 * Contracts for groups of device values and what is built on them: order holders that tie a holder
 * to a device function, record elements with their value texts, and the preview picture with its
 * icons and placed values. The data model finds the event history by casting a holder to
 * IDeviceDataOrderHolder, then reading the ValuesDictionary of its Type element.
 */
using System;
using System.Collections.Generic;
using DeviceConfigurator.Enums;

namespace DeviceConfigurator.Interfaces
{
    public delegate void DeviceDataHolderEvent(IDeviceDataHolder sender, IDeviceData value);
    public delegate void DeviceDataHolderUpdated(IDeviceDataHolder sender);

    /// <summary>
    /// A named group of device values, read from and written to one block of registers.
    /// </summary>
    public interface IDeviceDataHolder
    {
        string Name { get; }
        Guid InternalId { get; }
        DeviceDataHolderType HolderDataType { get; }
        bool IsInput { get; }
        IList<IDeviceData> Data { get; }

        /// <summary>
        /// Raised when a value changes other than by parsing, for values added with fireEventWhenChanged.
        /// </summary>
        event DeviceDataHolderEvent DataChanged;

        /// <summary>
        /// Raised when the holder's values were refreshed from the device.
        /// </summary>
        event DeviceDataHolderUpdated DataUpdated;

        /// <summary>
        /// DeviceDataHolder returns the first match of either lookup and throws
        /// KeyNotFoundException when none matches.
        /// </summary>
        IDeviceData DeviceDataWithType(DeviceDataType type);
        IDeviceData DeviceData(Guid internalId);
        /// <summary>
        /// With fireEventWhenChanged false, the value's changes never raise DataChanged.
        /// </summary>
        void AddDeviceData(IDeviceData data, bool fireEventWhenChanged);
    }

    public interface IDeviceDataOrderHolder
    {
        OrderType TypeOrder { get; }
        /// <summary>
        /// The data model looks for MemoryRead order number 0x42 to find the event history.
        /// </summary>
        int OrderNumber { get; }
        IDeviceDataHolder HolderImpl { get; }
    }

    public interface IGraphicDeviceDataHolder : IDeviceDataHolder
    {
        /// <summary>
        /// DeviceDataBinder shows an empty string while this is null.
        /// </summary>
        string ImagePath { get; set; }
    }

    public delegate void OrderLabelChanged(IOrderDeviceData sender, string label);

    public interface IOrderDeviceData
    {
        RecordElementType ElementType { get; }
        long ValueCorrection { get; set; }
        bool LastRecordInd { get; }
        IOrderDeviceData AdditionalInfoRecord { get; set; }
        /// <summary>
        /// Maps a raw element value to its text. A Type text may read "label;...", and a history
        /// filter is named only by the part before the first semicolon.
        /// </summary>
        Dictionary<int, string> ValuesDictionary { get; }
    }

    public interface IIconData
    {
        string Image { get; set; }
        string Text { get; set; }
        string Name { get; set; }
        decimal MinValue { get; set; }
        decimal MaxValue { get; set; }
        bool Blinkable { get; set; }
        bool Blink { get; set; }
        bool ErrorIndicator { get; set; }
        Guid InternalId { get; set; }
        IIconData Clone();
    }

    public interface IImageData
    {
        bool IsUsed { get; }
        double Width { get; }
        double Height { get; }
        IList<IIconData> Icons { get; }
        string Text { get; }
        bool DrawFrame { get; }
        IImageData Clone();
    }

    public interface IGraphicDeviceData : IDeviceData
    {
        Guid HolderId { get; }
        Guid DataId { get; }
        double X { get; }
        double Y { get; }
        string FontFamily { get; }
        double FontSize { get; }
        bool AlwaysOnTopInGroup { get; }
        string GroupName { get; }
        IImageData ImageData { get; }
        IIconData CurrentIcon();
    }
}
