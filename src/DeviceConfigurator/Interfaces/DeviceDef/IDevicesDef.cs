using System.Collections.Generic;

namespace DeviceConfigurator.Interfaces.DeviceDef
{
    /// <summary>
    /// The device types of the configuration, each with the events its records can hold.
    /// </summary>
    public interface IDevicesDef
    {
        List<ISingleDeviceDef> Devices { get; }
    }

    public interface ISingleDeviceDef
    {
        string Name { get; set; }
        IList<ISingleEventDef> Events { get; }
    }

    public interface ISingleEventDef
    {
        string EventDesc { get; set; }
        string EventShortDesc { get; set; }
        int EventValue { get; set; }
    }
}
