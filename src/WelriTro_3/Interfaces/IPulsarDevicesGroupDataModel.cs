/*
 * Declares a named group whose Members are shareable models, which may be devices or other groups,
 * with bulk connect and disconnect.
 */
using System.Collections.ObjectModel;
using DeviceConfigurator.Interfaces;

namespace WelriTro_3.Interfaces
{
    public interface IPulsarDevicesGroupDataModel : IShareableDataModel
    {
        event NameChanged NameChangedEvent;
        bool CanRemove { get; }
        ObservableCollection<IShareableDataModel> Members { get; set; }
        void DisconnectAllDevices();
        void ConnectAllDevices();
    }
}
