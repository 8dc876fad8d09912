using System.Collections.Generic;
using DeviceConfigurator.Interfaces.DeviceDef;

namespace DeviceConfigurator.Impl.DeviceDef
{
    /// <summary>
    /// One device type: its name and the events it knows.
    /// </summary>
    internal class SingleDeviceDef : ISingleDeviceDef
    {
        public SingleDeviceDef()
        {
            Events = new List<ISingleEventDef>();
        }

        public string Name { get; set; }
        public IList<ISingleEventDef> Events { get; private set; }
    }
}
