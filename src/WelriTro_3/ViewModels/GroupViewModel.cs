using DeviceConfigurator.Interfaces;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using WelriTro_3.DataModels;
using WelriTro_3.Events;
using WelriTro_3.Interfaces;
using WelriTro_3.ViewModels.DetailsViewmodel;

namespace WelriTro_3.ViewModels
{
    /// <summary>
    /// View model of the Group view and of its ribbon tab. It shows the group navigated to as a
    /// list (tab 0) or as a synoptic table (tab 1), connects or disconnects its devices, and asks
    /// the devices tree to add to, rename, empty or remove that group.
    /// </summary>
    public class GroupViewModel : DetailsViewModelBase, INavigationAware
    {
        private const string GroupNamePlaceholder = "<group_name>";

        private IPulsarDevicesGroupDataModel _group;
        private int _selectedIndex;

        public GroupViewModel(IRegionManager regionManager, IEventAggregator eventAggregator) : base(regionManager, eventAggregator)
        {
            GroupTable = new GroupTableViewModel(regionManager, eventAggregator);
            SynopticTable = new SynopticTableViewModel(regionManager, eventAggregator);

            NewDevice = new DelegateCommand(newDevice, hasGroup);
            NewGroup = new DelegateCommand(newGroup, hasGroup);
            Rename = new DelegateCommand(rename, hasGroup);
            RemoveGroup = new DelegateCommand(removeGroup, canRemoveGroup);
            RemoveGroupDevices = new DelegateCommand(removeGroupDevices, hasGroup);
            ConnectGroup = new DelegateCommand(() => _group.ConnectAllDevices(), hasGroup);
            DisconnectGroup = new DelegateCommand(() => _group.DisconnectAllDevices(), hasGroup);
            ShowList = new DelegateCommand(showList);
            ShowSynopticTable = new DelegateCommand(showSynopticTable);
        }

        public GroupTableViewModel GroupTable { get; private set; }

        public SynopticTableViewModel SynopticTable { get; private set; }

        /// <summary>
        /// The shown tab: 0 the list, 1 the synoptic table.
        /// </summary>
        public int SelectedIndex
        {
            get { return _selectedIndex; }
            set { SetProperty(ref _selectedIndex, value); }
        }

        public DelegateCommand NewDevice { get; private set; }

        public DelegateCommand NewGroup { get; private set; }

        public DelegateCommand Rename { get; private set; }

        /// <summary>
        /// Removes the group with all it holds, after the user confirms; not for the root group.
        /// </summary>
        public DelegateCommand RemoveGroup { get; private set; }

        /// <summary>
        /// Removes the devices directly in the group, after the user confirms; its subgroups stay.
        /// </summary>
        public DelegateCommand RemoveGroupDevices { get; private set; }

        /// <summary>
        /// Connects the devices of the group and of its subgroups; DisconnectGroup disconnects them.
        /// </summary>
        public DelegateCommand ConnectGroup { get; private set; }

        public DelegateCommand DisconnectGroup { get; private set; }

        protected override IShareableDataModel DataModel
        {
            get { return _group; }
            set { _group = value as IPulsarDevicesGroupDataModel; }
        }

        #region Navigation
        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }

        /// <summary>
        /// The group comes under DataModelNavigationKey; the optional DataModelNavigationParam, an
        /// int, selects the tab. Both tables take up the group through GroupNavigated.
        /// </summary>
        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            _group = navigationContext.Parameters[DataModelHelper.DataModelNavigationKey] as IPulsarDevicesGroupDataModel;

            var param = navigationContext.Parameters[DataModelHelper.DataModelNavigationParam];
            if (null != param)
            {
                SelectedIndex = (int)param;
            }

            NewDevice.RaiseCanExecuteChanged();
            NewGroup.RaiseCanExecuteChanged();
            Rename.RaiseCanExecuteChanged();
            RemoveGroup.RaiseCanExecuteChanged();
            RemoveGroupDevices.RaiseCanExecuteChanged();
            ConnectGroup.RaiseCanExecuteChanged();
            DisconnectGroup.RaiseCanExecuteChanged();

            EventAggregator.GetEvent<UpdateGroupEvent>().Publish(_group);
            EventAggregator.GetEvent<GroupNavigated>().Publish(_group);
            EventAggregator.GetEvent<DataContextViewModel>().Publish(this);
        }
        #endregion

        private bool hasGroup()
        {
            return _group != null;
        }

        private bool canRemoveGroup()
        {
            return _group != null && _group.CanRemove;
        }

        private void newDevice()
        {
            EventAggregator.GetEvent<CreateDeviceEvent>().Publish(_group);
        }

        private void newGroup()
        {
            EventAggregator.GetEvent<CreateGroupEvent>().Publish(_group);
        }

        /// <summary>
        /// The group's tree item switches to editing its name.
        /// </summary>
        private void rename()
        {
            EventAggregator.GetEvent<RenameEvent>().Publish(_group);
        }

        /// <summary>
        /// Two steps, as the tree's own removal: subscribe for the answer, then ask. The answer
        /// unsubscribes whatever it is.
        /// </summary>
        private void removeGroup()
        {
            EventAggregator.GetEvent<DropGroupConfirmed>().Subscribe(removeGroupConfirmed);
            EventAggregator.GetEvent<DropGroupConfirm>().Publish(Properties.Resources.RemoveGroupConfirmation.Replace(GroupNamePlaceholder, _group.Name));
        }

        private void removeGroupConfirmed(bool confirmed)
        {
            EventAggregator.GetEvent<DropGroupConfirmed>().Unsubscribe(removeGroupConfirmed);
            if (confirmed)
            {
                EventAggregator.GetEvent<DropGroup>().Publish(_group);
            }
        }

        private void removeGroupDevices()
        {
            EventAggregator.GetEvent<DropAllDevicesInGroupConfirmed>().Subscribe(removeGroupDevicesConfirmed);
            EventAggregator.GetEvent<DropAllDevicesInGroupConfirm>().Publish(Properties.Resources.RemoveAllDevsConfirmation);
        }

        private void removeGroupDevicesConfirmed(bool confirmed)
        {
            EventAggregator.GetEvent<DropAllDevicesInGroupConfirmed>().Unsubscribe(removeGroupDevicesConfirmed);
            if (confirmed)
            {
                EventAggregator.GetEvent<DropAllDevicesInGroup>().Publish(_group);
            }
        }

        private void showList()
        {
            SelectedIndex = 0;
        }

        private void showSynopticTable()
        {
            SelectedIndex = 1;
        }
    }
}
