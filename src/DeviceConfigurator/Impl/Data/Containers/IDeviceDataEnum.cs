using System.Collections.Generic;

namespace DeviceConfigurator.Impl.Data.Containers
{
    public delegate void DeviceDataDictEvent(IDeviceDataDictionary sender);

    /// <summary>
    /// A value chosen from a list of named keys: an enum or a dictionary.
    /// </summary>
    public interface IDeviceDataEnum
    {
        IList<KeyValuePair<string, object>> Items { get; }
        IDeviceDataEnum Clone();
    }

    public interface IDeviceDataDictionary
    {
    }
}
