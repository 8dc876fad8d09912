using WelriTro_3.Interfaces;

namespace WelriTro_3.DataModels
{
    /// <summary>
    /// The device description GetDeviceInfo returns: a snapshot taken when it was asked for.
    /// </summary>
    internal class DeviceInfo : IDeviceInfo
    {
        public DeviceInfo(string name, string poverVersion, string currentAddres)
        {
            Name = name;
            PoverVersion = poverVersion;
            CurrentAddres = currentAddres;
        }

        public string Name { get; private set; }

        public string PoverVersion { get; private set; }

        public string CurrentAddres { get; private set; }
    }
}
