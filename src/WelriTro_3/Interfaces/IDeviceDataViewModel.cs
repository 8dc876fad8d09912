using System.Collections.Generic;
using DeviceConfigurator.Enums;

namespace WelriTro_3.Interfaces
{
    /// <summary>
    /// View model of one device value on the device's configuration tab, as
    /// IPulsarDeviceDataModel.DeviceData returns them per holder type; the tab shows them under
    /// HolderName.
    /// </summary>
    public interface IDeviceDataViewModel
    {
        string HolderName { get; }
        string Name { get; }
        object Value { get; set; }
        DeviceDataInputType InputType { get; }
        IList<string> Items { get; }
        bool IsEditable { get; }
        bool IsVisible { get; }
    }
}
