/*
 * Prism event carrying an IPulsarDevicesGroupDataModel payload to subscribers, with no members of
 * its own.
 */
using Prism.Events;
using WelriTro_3.Interfaces;

namespace WelriTro_3.Events
{
    public class UpdateGroupEvent : PubSubEvent<IPulsarDevicesGroupDataModel>
    {

    }
}
