using System;
using System.Collections.ObjectModel;
using DeviceConfigurator.Interfaces;
using Prism.Events;
using Prism.Regions;
using WelriTro_3.Interfaces;

namespace WelriTro_3.ViewModels.SynopticTable
{
    /// <summary>
    /// One group of the synoptic table: its path from the shown group, its data model and the
    /// tiles of its members, which the table fills. Name and InternalId are the group's own.
    /// </summary>
    public class SynopticTableGroupViewModel : PulsarViewModelBase, IShareableDataModel
    {
        /// <summary>
        /// Joins the group names of a path, e.g. "Root / Hall / Floor 1".
        /// </summary>
        public const string GroupNameSeparator = " / ";

        public SynopticTableGroupViewModel(string path, IPulsarDevicesGroupDataModel group, SynopticTableGroupViewModel parent, IRegionManager regionManager, IEventAggregator eventAggregator)
            : base(regionManager, eventAggregator)
        {
            Path = path;
            DataModel = group;
            Parent = parent;
            Members = new ObservableCollection<IShareableDataModel>();
        }

        public string Path { get; private set; }

        public IPulsarDevicesGroupDataModel DataModel { get; private set; }

        /// <summary>
        /// The group tile holding this one; null at the table's top level.
        /// </summary>
        public SynopticTableGroupViewModel Parent { get; private set; }

        public ObservableCollection<IShareableDataModel> Members { get; private set; }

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
