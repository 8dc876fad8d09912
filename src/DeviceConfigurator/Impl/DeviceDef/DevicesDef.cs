/*
 * Holds the list of single device definitions. The list starts empty and can be filled by callers
 * but not replaced.
 */
using System.Collections.Generic;
using DeviceConfigurator.Interfaces.DeviceDef;

namespace DeviceConfigurator.Impl.DeviceDef
{
    internal class DevicesDef : IDevicesDef
    {
        public DevicesDef()
        {
            Devices = new List<ISingleDeviceDef>();
        }

        public List<ISingleDeviceDef> Devices { get; private set; }
    }
}
