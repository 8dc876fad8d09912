/*
 * Pairs two Prism events: the first publishes a device model, and the second publishes a string.
 */
using Prism.Events;
using WelriTro_3.Interfaces;

namespace WelriTro_3.Events
{
    public class VerifyDeviceSameConnectionParams : PubSubEvent<IPulsarDeviceDataModel>
    {

    }
    public class VerifyDeviceSameConnectionParamsReturn : PubSubEvent<string>
    {

    }
}
