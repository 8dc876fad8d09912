using DeviceConfigurator.Interfaces;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using WelriTro_3.DataModels;
using WelriTro_3.Events;
using WelriTro_3.Infrastructure;
using WelriTro_3.Interfaces;

namespace WelriTro_3.ViewModels.Groupview
{
    /// <summary>
    /// Base of the tables that show the members of the group navigated to (GroupNavigated): one
    /// row per member, made by the derived table. The rows follow the group's member list.
    /// Selecting a row shows its device or group on the devices tree, and a double click opens it.
    /// </summary>
    public abstract class GroupViewBaseViewModel : WelriTroViewModelBase
    {
        /// <summary>
        /// The rows; created before the derived constructor runs.
        /// </summary>
        protected ObservableCollection<IShareableDataModel> _members = new ObservableCollection<IShareableDataModel>();

        private IPulsarDevicesGroupDataModel _group;
        private string _name;
        private IShareableDataModel _selectedItem;

        public GroupViewBaseViewModel(IRegionManager regionManager, IEventAggregator eventAggregator) : base(regionManager, eventAggregator)
        {
            MouseDoubleClick = new DelegateCommand<object>(mouseDoubleClick);
            EventAggregator.GetEvent<GroupNavigated>().Subscribe(groupNavigated);
        }

        public ObservableCollection<IShareableDataModel> Members
        {
            get { return _members; }
        }

        /// <summary>
        /// Name of the shown group, the start of the synoptic table's group paths.
        /// </summary>
        public string Name
        {
            get { return _name; }
            protected set { SetProperty(ref _name, value); }
        }

        public IShareableDataModel SelectedItem
        {
            get { return _selectedItem; }
            set
            {
                if (SetProperty(ref _selectedItem, value))
                {
                    IShareableDataModel model = GetDataModel(value);
                    if (model != null)
                    {
                        EventAggregator.GetEvent<ShowOnTree>().Publish(model);
                    }
                }
            }
        }

        /// <summary>
        /// Opens the device or group of the row given as parameter, or else of SelectedItem: the
        /// devices tree is navigated to it, which selects it there and shows its view.
        /// </summary>
        public DelegateCommand<object> MouseDoubleClick { get; private set; }

        /// <summary>
        /// Adds rows for the given members of the shown group.
        /// </summary>
        protected abstract void AddElements(List<IShareableDataModel> listToAdd);

        /// <summary>
        /// The device or group a row stands for, or null for anything else.
        /// </summary>
        protected abstract IShareableDataModel GetDataModel(IShareableDataModel model);

        private void groupNavigated(IPulsarDevicesGroupDataModel group)
        {
            if (_group != null)
            {
                _group.Members.CollectionChanged -= Group_MembersChanged;
            }

            _group = group;
            RemoveAllElements();

            if (_group != null)
            {
                Name = _group.Name;
                AddElements(_group.Members.ToList());
                _group.Members.CollectionChanged += Group_MembersChanged;
            }
        }

        private void Group_MembersChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    AddElements(e.NewItems.Cast<IShareableDataModel>().ToList());
                    break;
                case NotifyCollectionChangedAction.Remove:
                    foreach (IShareableDataModel item in e.OldItems)
                    {
                        _members.Remove(_members.Where(m => GetDataModel(m) == item).FirstOrDefault());
                    }
                    break;
                default:
                    // Moved, replaced or cleared members: the rows are made again in the new order.
                    RemoveAllElements();
                    AddElements(_group.Members.ToList());
                    break;
            }
        }

        /// <summary>
        /// Rows are removed one by one, not cleared, so a derived table sees each row leave.
        /// </summary>
        private void RemoveAllElements()
        {
            while (_members.Count > 0)
            {
                _members.RemoveAt(_members.Count - 1);
            }
        }

        private void mouseDoubleClick(object row)
        {
            IShareableDataModel model = GetDataModel((row as IShareableDataModel) ?? SelectedItem);
            if (model != null)
            {
                NavigationParameters parameters = new NavigationParameters();
                parameters.Add(DataModelHelper.DataModelNavigationKey, model);
                RegionManager.RequestNavigate(RegionNames.DevicesTreeRegionName, DevicesTreeViewModel.DevicesTreeViewName, parameters);
            }
        }
    }
}
