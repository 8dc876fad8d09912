/*
 * Declares four Prism events about a device: three carry a single IPulsarDeviceDataModel, and one
 * carries a tuple.
 */
using Prism.Events;
using WelriTro_3.Interfaces;

namespace WelriTro_3.Events
{
    public class UpdateDeviceEvent : PubSubEvent<IPulsarDeviceDataModel>
    {

    }

    public class DropDeviceEvent : PubSubEvent<IPulsarDeviceDataModel>
    {
    }

    public class AlarmRaisedEvent : PubSubEvent<IPulsarDeviceDataModel>
    {
    }
    /// <summary>
    /// The payload pairs the device model with a flag and a list of strings.
    /// </summary>
    public class AkkuTestRaisedEvent : PubSubEvent<System.Tuple<Interfaces.IPulsarDeviceDataModel,bool, System.Collections.Generic.List<string>>>
    {
    }
}
