using System.Collections.Generic;
using DeviceConfigurator.Enums;
using DeviceConfigurator.Interfaces.DeviceDef;

namespace DeviceConfigurator.Interfaces
{
    /// <summary>
    /// Reads the device configuration file: the holders of each device type and the events it knows.
    /// </summary>
    public interface IConfLoader
    {
        string SettingsCulture { get; }
        IList<IDeviceDataHolder> LoadStartupConfiguration(CreateDeviceType deviceType);
        IList<IDeviceDataHolder> LoadAdditionalConfiguration(IDeviceDataHolder infoHolder);
        IDevicesDef LoadDeviceDefs();
    }
}
