/*
 * Builds the synoptic table as a tree of tiles mirroring the device groups: each device becomes a
 * device tile and each group a group tile holding tiles for its own members. Every group's member
 * collection is watched, so devices and groups added or removed later are mirrored into that
 * group's tile; the handler is detached again when a group tile leaves the tree, either from the
 * top-level members or from a parent group. GetDataModel maps a tile back to the data model it
 * shows.
 */
using DeviceConfigurator.Interfaces;
using WelriTro_3.Interfaces;
using WelriTro_3.ViewModels.Groupview;
using WelriTro_3.ViewModels.SynopticTable;
using WelriTro_3.ViewModels.TreeViewModels;
using Prism.Events;
using Prism.Regions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

namespace WelriTro_3.ViewModels
{
    public class SynopticTableViewModel : GroupViewBaseViewModel
    {
        public SynopticTableViewModel(IRegionManager regionManager, IEventAggregator eventAggregator) : base(regionManager, eventAggregator)
        {
            // Watches the top-level tiles only to release groups removed there; nested removals
            // are released in RemoveMembers.
            _members.CollectionChanged += _members_CollectionChanged;
        }

        private void _members_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                // Other actions, including Reset, release nothing.
                case NotifyCollectionChangedAction.Remove:
                    foreach (var item in e.OldItems)
                    {
                        var group = item as SynopticTableGroupViewModel;
                        if (group != null)
                        {
                            ReleaseGroup(group);
                        }
                    }
                    break;
                default:
                    break;
            }
        }

        protected override void AddElements(List<IShareableDataModel> listToAdd)
        {
            // Group paths start from this view's Name.
            AddElementsToGroup(Name, listToAdd, this._members);
        }

        private void AddElementsToGroup(string path, List<IShareableDataModel> listToAdd, ObservableCollection<IShareableDataModel> members)
        {
            // Anything that is not a device is treated as a group.
            for (int i = 0; i < listToAdd.Count; i++)
            {
                var item = listToAdd[i];

                var deviceElem = item as IPulsarDeviceDataModel;
                if (deviceElem != null)
                {
                    // The first argument is the 1-based position in listToAdd, so devices added
                    // later start again at 1 within their batch.
                    SynopticTableDeviceViewModel dev = new SynopticTableDeviceViewModel((i + 1), deviceElem, null, RegionManager, EventAggregator);
                    members.Add(dev);
                }
                else
                {
                    var groupElem = item as IPulsarDevicesGroupDataModel;
                    // Example: path "Root" and group "A" give "Root" + separator + "A", and a
                    // group "B" inside it gets that path + separator + "B".
                    var newgroupPath = String.Format("{0}{1}{2}", path, SynopticTableGroupViewModel.GroupNameSeparator, groupElem.Name);
                    SynopticTableGroupViewModel groupTile = new SynopticTableGroupViewModel(newgroupPath, groupElem, null, RegionManager, EventAggregator);
                    members.Add(groupTile);

                    // subscribe for changes
                    groupElem.Members.CollectionChanged += Members_CollectionChanged;

                    // The group's members are copied with ToList and filled into the new group
                    // tile, recursing to any depth.
                    AddElementsToGroup(newgroupPath, groupElem.Members.ToList(), groupTile.Members);
                }
            }
        }

        private void Members_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // The tile of the group whose member list changed.
            var group = FindGroup(sender, _members);
            // Move, Replace and Reset are not mirrored, so the tiles then stay as they were.
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    var addedItems = e.NewItems.Cast<IShareableDataModel>();
                    // New items go into the tile of the changed group, under that group's path.
                    AddElementsToGroup(group.Path, addedItems.ToList(), group.Members);
                    break;
                case NotifyCollectionChangedAction.Remove:
                    foreach (var item in e.OldItems)
                    {
                        RemoveMembers((IShareableDataModel)item, group.Members);
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Finds the tile by InternalId among the given tiles only, not deeper; a removed group
        /// also has its handlers detached, down through its nested groups.
        /// </summary>
        private void RemoveMembers(IShareableDataModel item, ObservableCollection<IShareableDataModel> members)
        {
            var deviceElem = item as IPulsarDeviceDataModel;
            if(deviceElem != null)
            {
                // If no member matches, null is passed to Remove, which removes nothing.
                var itemToRemove = members.Where(m => m.InternalId == deviceElem.InternalId).FirstOrDefault();
                members.Remove(itemToRemove);
            }
            else
            {
                var groupElem = item as IPulsarDevicesGroupDataModel;
                var itemToRemove = members.Where(m => m.InternalId == groupElem.InternalId).FirstOrDefault() as SynopticTableGroupViewModel;
                // A group not found among the members is skipped.
                if (itemToRemove == null)
                {
                    return;
                }

                members.Remove(itemToRemove);
                ReleaseGroup(itemToRemove);
            }
        }

        /// <summary>
        /// The tile, among members and the tiles inside them, of the group that holds the given
        /// member list; null when there is none.
        /// </summary>
        private SynopticTableGroupViewModel FindGroup(object groupMembers, IEnumerable<IShareableDataModel> members)
        {
            foreach (var group in members.OfType<SynopticTableGroupViewModel>())
            {
                // Depth-first: a group's own member list is compared by reference before its
                // nested tiles are searched.
                var found = group.DataModel.Members == groupMembers ? group : FindGroup(groupMembers, group.Members);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Detaches from the member lists of a group tile and of the group tiles inside it.
        /// </summary>
        private void ReleaseGroup(SynopticTableGroupViewModel group)
        {
            group.DataModel.Members.CollectionChanged -= Members_CollectionChanged;
            // Nested group tiles are walked so each handler attached by AddElementsToGroup in this
            // subtree is removed.
            foreach (var member in group.Members.OfType<SynopticTableGroupViewModel>())
            {
                ReleaseGroup(member);
            }
        }

        protected override IShareableDataModel GetDataModel(IShareableDataModel model)
        {
            // Tiles map to the data model they show; anything else gives null.
            var deviceTile = model as SynopticTableDeviceViewModel;
            if (deviceTile == null)
            {
                var groupTile = model as SynopticTableGroupViewModel;
                if (groupTile == null)
                {
                    return null;
                }
                else
                {
                    return groupTile.DataModel;
                }
            }
            else
            {
                return deviceTile.DataModel;
            }
        }
    }
}
