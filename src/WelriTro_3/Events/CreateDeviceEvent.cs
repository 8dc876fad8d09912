/*
 * Prism event type whose subscribers receive an IPulsarDevicesGroupDataModel payload; it adds no
 * members.
 */
using Prism.Events;
using WelriTro_3.Interfaces;

namespace WelriTro_3.Events
{
    public class CreateDeviceEvent : PubSubEvent<IPulsarDevicesGroupDataModel>
    {

    }
}
