using System;
using System.Collections.ObjectModel;
using System.Linq;
using DeviceConfigurator.Interfaces;
using Prism.Mvvm;
using WelriTro_3.Interfaces;

namespace WelriTro_3.DataModels
{
    /// <summary>
    /// A named group of the devices tree; its members are devices and other groups. The root
    /// group, the one that cannot be removed, has the id Guid.Empty: that is how the saved tree
    /// tells the root from the other groups. Every other group has its own id.
    /// </summary>
    public class PulsarDevicesGroupDataModel : BindableBase, IPulsarDevicesGroupDataModel
    {
        private string _name;

        public event NameChanged NameChangedEvent;

        /// <summary>
        /// A new group; canRemove false makes it the root.
        /// </summary>
        public PulsarDevicesGroupDataModel(bool canRemove)
            : this(canRemove ? Guid.NewGuid() : Guid.Empty, canRemove)
        {
        }

        /// <summary>
        /// A group read back from a saved tree; id is the Guid text that was saved.
        /// </summary>
        public PulsarDevicesGroupDataModel(string id, bool canRemove)
            : this(Guid.Parse(id), canRemove)
        {
        }

        private PulsarDevicesGroupDataModel(Guid id, bool canRemove)
        {
            InternalId = id;
            CanRemove = canRemove;
            Members = new ObservableCollection<IShareableDataModel>();
        }

        /// <summary>
        /// NameChangedEvent follows a real change only.
        /// </summary>
        public string Name
        {
            get { return _name; }
            set
            {
                if (SetProperty(ref _name, value))
                {
                    NameChangedEvent?.Invoke(this, value);
                }
            }
        }

        public Guid InternalId { get; private set; }

        public bool CanRemove { get; private set; }

        public ObservableCollection<IShareableDataModel> Members { get; set; }

        /// <summary>
        /// Disconnects the devices of this group and of all its subgroups.
        /// </summary>
        public void DisconnectAllDevices()
        {
            ForEachDevice(Members, device => device.Disconnect());
        }

        /// <summary>
        /// Connects the devices of this group and of all its subgroups, each of them staying
        /// connected (ConnectAndRun).
        /// </summary>
        public void ConnectAllDevices()
        {
            ForEachDevice(Members, device => device.ConnectAndRun());
        }

        /// <summary>
        /// Calls the action on each device among the members and, in their order, in their subgroups.
        /// </summary>
        private static void ForEachDevice(ObservableCollection<IShareableDataModel> members, Action<IPulsarDeviceDataModel> action)
        {
            foreach (IShareableDataModel member in members.ToList())
            {
                if (member is IPulsarDeviceDataModel device)
                {
                    action(device);
                }
                else if (member is IPulsarDevicesGroupDataModel group)
                {
                    ForEachDevice(group.Members, action);
                }
            }
        }
    }
}
