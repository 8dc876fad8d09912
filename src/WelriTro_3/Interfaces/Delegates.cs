using DeviceConfigurator.Enums;
using WelriTro_3.Enums;

namespace WelriTro_3.Interfaces
{
#pragma warning disable SA1649 // File name must match first type name
    public delegate void Loaded();
    /// <summary>
    /// Pulsar device status events handler. Thread may be from background, take this in account if needed
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="state"></param>
    public delegate void Status(IPulsarDeviceDataModel sender, DeviceModelConnectionState state);
    /// <summary>
    /// Pulsar devices group name changed event handler. Thread from UI.
    /// </summary>
    /// <param name="model"></param>
    /// <param name="newName"></param>
    public delegate void NameChanged(IPulsarDevicesGroupDataModel model, string newName);
    /// <summary>
    /// Reports that one record element type was switched on or off, letting views show or hide the
    /// matching order control.
    /// </summary>
    public delegate void OrderElementEnabled(RecordElementType dataType, bool enabled);
#pragma warning restore SA1649 // File name must match first type name
}
