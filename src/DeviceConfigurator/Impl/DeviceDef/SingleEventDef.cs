/*
 * Plain settable data for one event definition: a description, a short description and an integer
 * value.
 */
using DeviceConfigurator.Interfaces.DeviceDef;

namespace DeviceConfigurator.Impl.DeviceDef
{
    internal class SingleEventDef : ISingleEventDef
    {
        
        public string EventDesc { get; set; }
        public string EventShortDesc { get; set; }
        public int EventValue { get; set; }
        public SingleEventDef() { }
    }
}
