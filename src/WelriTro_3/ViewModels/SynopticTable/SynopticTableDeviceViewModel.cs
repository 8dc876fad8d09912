using System;
using DeviceConfigurator.Interfaces;
using Prism.Events;
using Prism.Regions;
using WelriTro_3.Interfaces;

namespace WelriTro_3.ViewModels.SynopticTable
{
    /// <summary>
    /// One device of the synoptic table: its number in its group and its data model, which the
    /// tile binds for name and state. Name and InternalId are the device's own, so the table finds
    /// a device's tile by the device's InternalId.
    /// </summary>
    public class SynopticTableDeviceViewModel : PulsarViewModelBase, IShareableDataModel
    {
        public SynopticTableDeviceViewModel(int index, IPulsarDeviceDataModel device, SynopticTableGroupViewModel parent, IRegionManager regionManager, IEventAggregator eventAggregator)
            : base(regionManager, eventAggregator)
        {
            Index = index;
            DataModel = device;
            Parent = parent;
        }

        public int Index { get; private set; }

        public IPulsarDeviceDataModel DataModel { get; private set; }

        /// <summary>
        /// The group tile holding this one; null at the table's top level.
        /// </summary>
        public SynopticTableGroupViewModel Parent { get; private set; }

        public string Name
        {
            get { return DataModel.Name; }
            set { DataModel.Name = value; }
        }

        public Guid InternalId
        {
            get { return DataModel.InternalId; }
        }
    }
}
