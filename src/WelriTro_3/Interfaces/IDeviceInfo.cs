namespace WelriTro_3.Interfaces
{
    /// <summary>
    /// The lines that head an exported file: the device's name, its type and version, and the
    /// address it is reached at.
    /// </summary>
    public interface IDeviceInfo
    {
        string Name { get; }
        string PoverVersion { get; }
        string CurrentAddres { get; }
    }
}
