/*
 * Hands out the device factory through a static call to PulsarDeviceFactory.Instance().
 */
using ModbusConnector.Impl.Factory;

namespace ModbusConnector.Interfaces
{
    class Connector
    {
        public static IPulsarDeviceFactory FactoryInstance()
        {
            return PulsarDeviceFactory.Instance();
        }


    }
}
