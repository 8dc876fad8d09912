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
        IList<string> AvailableKeys { get; }
        IList<string> Labels { get; }
        string KeyValue { get; set; }
        void SetKeyValue(string keyName);
        IDeviceDataEnum Clone();
    }

    public interface IDeviceDataDictionary
    {
        event DeviceDataDictEvent DictChanged;
        void ClearValues();
        void RemoveValue(string key);
    }
}
