using System.Collections.Generic;
using DeviceConfigurator.Enums;
using WelriTro_3.DataModels;

namespace WelriTro_3.Interfaces
{
#pragma warning disable SA1649 // File name must match first type name
    /// <summary>
    /// Result of a battery test: whether it passed, and the names of the errors the device reported
    /// after it. Raised from the device's connection thread.
    /// </summary>
    public delegate void AkkuTestRaised(bool success, List<string> errors);
    /// <summary>
    /// The device's alarm was switched on or off. Raised from the device's connection thread.
    /// </summary>
    public delegate void AlarmRaised(bool on);
    /// <summary>
    /// The selection of the history filters changed; carries the selected filters.
    /// </summary>
    public delegate void FiltersChanged(List<FilterItem> selected);
    /// <summary>
    /// The device reported whether it has a display (LCD). Raised from the device's thread.
    /// </summary>
    public delegate void DeviceLCD(IPulsarDeviceDataModel device, bool present);
    /// <summary>
    /// Reports that one device value type was switched on or off, letting views show or hide the
    /// matching control; the counterpart of OrderElementEnabled for plain values.
    /// </summary>
    public delegate void DataElementEnabled(DeviceDataType dataType, bool enabled);
#pragma warning restore SA1649 // File name must match first type name
}
