namespace WelriTro_3.Enums
{
    /// <summary>
    /// State of a device as the devices list shows it. It follows the connection state of the
    /// device, except that a refused connection, a connection problem (the device keeps trying to
    /// reconnect) and an alarm of a connected device each have their own value.
    /// </summary>
    public enum DeviceModelConnectionState
    {
        NotConnected,
        Connecting,
        Connected,
        Disconnecting,
        ConnectionRefused,
        Problem,
        Alarm
    }
}
