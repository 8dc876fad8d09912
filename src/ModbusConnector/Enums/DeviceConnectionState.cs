/*
 * States a device reports through ConnectionState and StatusChanged.
 */
namespace ModbusConnector.Enums
{
    public enum DeviceConnectionState
    {
        notConnected,
        Connecting,
        Connected,
        Disconnecting
    }
}
