/*
 * Forms one node of a device tree. Each node links to its parent and to a collection of child
 * nodes, and the tree is walked up through Parent and down through the members for selection, name
 * checks and problem summaries. Selecting a node navigates the main content region to the node's
 * view and passes its data model; subclasses supply the view name, the model and the removal hook.
 * Nodes react to aggregator events that carry a data model and act only when the model is their
 * own. Removal asks for confirmation, then tears the children down before detaching the node from
 * its parent.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Data;
using Prism.Commands;
using Prism.Events;
using DeviceConfigurator.Interfaces;
using Prism.Regions;
using WelriTro_3.Infrastructure;
using WelriTro_3.Events;
using WelriTro_3.DataModels;
using WelriTro_3.Interfaces;
using WelriTro_3.Enums;
using System.Collections.Generic;
using DeviceConfigurator.Enums;
using ModbusConnector.Interfaces;
using System.Linq;

namespace WelriTro_3.ViewModels.TreeViewModels
{
    public class DevicesTreeItemViewModel : PulsarViewModelBase
    {
        bool _isEditingName = false;
        private bool _isExpanded;
        /// <summary>
        /// Cleared only during SelectNoActivate; while it is false, selecting the node does not
        /// navigate.
        /// </summary>
        private bool _setActivated = true;
        private bool _isSelected = false;
        bool _deviceHasProblem = false;

        /// <summary>
        /// Holds an extra navigation parameter only while SelectWithViewParam runs and is null at
        /// all other times, so ordinary selections send just the data model.
        /// </summary>
        object _viewParam;

        public DevicesTreeItemViewModel Parent { get; set; }

        public DelegateCommand RemoveCommand { get; set; }
        public DelegateCommand RenameCommand { get; set; }
        public DelegateCommand SwitchToEditingMode { get; set; }
        public DelegateCommand BreakEditingMode { get; set; }
        public DelegateCommand DiagnoseDevice { get; set; }
        public DelegateCommand MouseDoubleClick { get; set; }
        public DelegateCommand MouseLeftButtonDown { get; set; }

        /// <summary>
        /// A null or empty name means the node has no view, and SetItemView then does nothing;
        /// subclasses return a view name to make selection navigate.
        /// </summary>
        protected virtual string ItemViewName
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Null in the base. The event handlers, the name checks and navigation all read it, so
        /// subclasses supply the model the node stands for.
        /// </summary>
        public virtual IShareableDataModel DataModel { get { return null; } }
        /// <summary>
        /// removeEvent checks this before it starts a removal; it stays true unless a subclass sets
        /// it.
        /// </summary>
        public virtual bool CanRemove {get; protected set;} = true;

        /// <summary>
        /// Hook that runs before this node's children are removed; subclasses release their own
        /// resources here.
        /// </summary>
        protected virtual void OnBeforeRemove() { }

        public bool IsExpanded
        {
            get { return _isExpanded; }
            set
            {
                // Only a real change updates the problem flag: collapsing recomputes it from the
                // members, and expanding clears it.
                if (SetProperty(ref _isExpanded, value))
                {
                    if (!IsExpanded)
                    {
                        DeviceHasProblem = MemberHasProblem();
                    }
                    else
                    {
                        DeviceHasProblem = false;
                    }
                }
            }
        }

        private string _name;
        /// <summary>
        /// Set by BreakEditingMode so the next Name assignment is ignored; the Name setter clears
        /// it again.
        /// </summary>
        bool _escapeNameChange = false;

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                // The condition reduces to value && _setActivated. Any true assignment navigates
                // while activation is allowed, even if the item was already selected, so
                // re-selecting a node reloads its view; deselecting never navigates.
                if (SetProperty(ref _isSelected, value) && value && _setActivated || (value && _setActivated))
                {
                    SetItemView();
                }
            }
        }

        public bool DeviceHasProblem
        {
            get
            {
                return _deviceHasProblem;
            }
            set
            {
                SetProperty(ref _deviceHasProblem, value);
            }
        }

        public DevicesTreeItemViewModel(DevicesTreeItemViewModel parent, IRegionManager regionManager, IEventAggregator eventAggregator) : base(regionManager, eventAggregator)
        {
            Parent = parent;

            // RenameCommand and SwitchToEditingMode both toggle editing; renameEvent drives
            // RenameCommand from outside.
            RenameCommand = new DelegateCommand(() =>
            {
                IsEditingName = !IsEditingName;
            });

            DiagnoseDevice = new DelegateCommand(diagnoseDevice);
            SwitchToEditingMode = new DelegateCommand(() =>
            {
                IsEditingName = !IsEditingName;
            });

            BreakEditingMode = new DelegateCommand(() =>
            {
                // The flag is set before editing ends, so the Name setter ignores the next
                // assignment and a cancelled edit keeps the old name.
                _escapeNameChange = true;
                IsEditingName = false;
            });

            RemoveCommand = new DelegateCommand(RemoveThisMember);

            // Nodes share these broadcast events, and the handlers that receive a model compare it
            // with this node's DataModel before acting.
            EventAggregator.GetEvent<DropGroup>().Subscribe(dropThisGroup);
            EventAggregator.GetEvent<DropAllDevicesInGroup>().Subscribe(dropDevicesInThisGroup);
            EventAggregator.GetEvent<DropAll>().Subscribe(dropAll);
            EventAggregator.GetEvent<RenameEvent>().Subscribe(renameEvent);
            EventAggregator.GetEvent<RemoveEvent>().Subscribe(removeEvent);

            MouseDoubleClick = new DelegateCommand(mouseDoubleClick);
            MouseLeftButtonDown = new DelegateCommand(mouseLeftButtonDown);
        }

        public DevicesTreeItemViewModel(ObservableCollection<DevicesTreeItemViewModel> members, DevicesTreeItemViewModel parent, IEventAggregator eventAggregator, IRegionManager regionManager) : base(regionManager, eventAggregator)
        {
            // Wraps the given collection in a ListCollectionView, so removals through Members
            // change that collection.
            Members = new ListCollectionView(members);
            Parent = parent;
        }

        public void SelectWithViewParam(object param)
        {
            // The parameter is visible to SetItemView only while IsSelected is being set. It is
            // cleared right after, so later selections send none.
            _viewParam = param;
            IsSelected = true;
            _viewParam = null;
        }

        public void SelectNoActivate()
        {
            // Selects without navigating; the flag is restored afterwards so later selections
            // navigate as usual.
            _setActivated = false;
            IsSelected = true;
            _setActivated = true;
        }

        protected void SetItemView()
        {
            // Puts the data model under DataModelNavigationKey and, only when one is set, the
            // extra parameter under DataModelNavigationParam.
            if (!string.IsNullOrEmpty(ItemViewName))
            {
                NavigationParameters parameters = new NavigationParameters();
                parameters.Add(DataModelHelper.DataModelNavigationKey, DataModel);

                if (_viewParam != null)
                {
                    parameters.Add(DataModelHelper.DataModelNavigationParam, _viewParam);
                }

                RegionManager.RequestNavigate(RegionNames.MainContentRegionName, ItemViewName, parameters);
            }
        }

        private void removeEvent(IShareableDataModel obj)
        {
            // Acts only for this node's own model and only if removal is allowed; the removal
            // still asks for confirmation through RemoveThisMember.
            if (DataModel.Equals(obj))
            {
                if (CanRemove)
                {
                    RemoveThisMember();
                }
            }
        }

        private void renameEvent(IShareableDataModel obj)
        {
            if (DataModel.Equals(obj))
            {
                RenameCommand.Execute();
            }
        }

        private void dropAll()
        {
            // Only non-root nodes whose group model reports CanRemove as false respond; they drop
            // all their members but stay in the tree themselves.
            var group = DataModel as IPulsarDevicesGroupDataModel;
            if (group != null && !group.CanRemove)
            {
                if (Parent != null)
                {
                    removeMembers(false);
                }
            }
        }

        private void mouseDoubleClick()
        {
            OnMouseDoubleClick();
        }

        private void mouseLeftButtonDown()
        {
            OnMouseLeftButtonDown();
        }

        protected virtual void OnMouseLeftButtonDown() { }


        protected virtual void OnMouseDoubleClick() { }

        private void dropThisGroup(IPulsarDevicesGroupDataModel obj)
        {
            // Compares by reference. A match removes this node and its whole subtree without a
            // confirmation prompt.
            if (DataModel == obj)
            {
                RemoveMember();
            }
        }

        private void dropDevicesInThisGroup(IPulsarDevicesGroupDataModel obj)
        {
            // Walks backwards so that removing at i does not shift items still to be visited, and
            // removes only device items while nested groups stay. Example: with [device, group,
            // device], index 2 is removed, index 1 is kept and index 0 is removed.
            if (DataModel == obj && Members != null && Members.Count > 0)
            {
                for (int i = Members.Count - 1; i >= 0; i--)
                {
                    if (Members.GetItemAt(i) is SingleDeviceBaseTreeItemViewModel)
                    {
                        Members.RemoveAt(i);
                    }
                }
            }
        }

        private void RemoveThisMember()
        {
            // Subscribes before publishing so that a reply delivered during Publish is not missed;
            // the node's name is sent for the confirmation prompt.
            EventAggregator.GetEvent<DropElementConfirmed>().Subscribe(removeMemberConfirmed);
            EventAggregator.GetEvent<DropElementConfirm>().Publish(Name);
        }

        private void removeMemberConfirmed(bool obj)
        {
            // Unsubscribes on the first reply, so each request acts on a single answer; a false
            // answer leaves the node in place.
            EventAggregator.GetEvent<DropElementConfirmed>().Unsubscribe(removeMemberConfirmed);
            if (obj)
            {
                RemoveMember();
            }
        }

        private void RemoveMember()
        {
            removeMembers(true);
        }

        /// <summary>
        /// Recomputes the flag from scratch. It starts at false and, while the node is collapsed,
        /// ORs in each member's problem; an expanded node ends up false. Each nested non-device
        /// member and the final step call Parent, so the recomputation climbs to the root. Example:
        /// a collapsed group holding one device in Alarm and one Connected ends up true.
        /// </summary>
        public void SetItemProblemStateIfCollapsed()
        {
            DeviceHasProblem = false;

            _members.ToList().ForEach(m =>
             {
                 var device = m as SingleDeviceBaseTreeItemViewModel;
                 if (device != null)
                 {
                     if (!IsExpanded)
                     {
                         DeviceHasProblem |= device.IsProblemState();
                     }
                     else
                     {
                         DeviceHasProblem = false;
                     }
                 }
                 else
                 {
                     if (!IsExpanded)
                     {
                         DeviceHasProblem |= m.DeviceHasProblem || m.MemberHasProblem();
                     }
                     else
                     {
                         DeviceHasProblem = false;
                     }

                     if (Parent != null)
                     {
                         Parent.SetItemProblemStateIfCollapsed();
                     }
                 }
             });

            if (Parent != null)
            {
                Parent.SetItemProblemStateIfCollapsed();
            }
        }

        /// <summary>
        /// Recursive. A device counts if it is in Alarm or Problem; any other member counts if its
        /// own flag is set or one of its members has a problem. It ignores IsExpanded and changes
        /// no state.
        /// </summary>
        protected bool MemberHasProblem()
        {
            bool retVal = false;

            _members.ToList().ForEach(m =>
            {
                var device = m as SingleDeviceBaseTreeItemViewModel;
                if (device != null)
                {
                    retVal |= device.IsProblemState();
                }
                else
                {
                    retVal |= m.DeviceHasProblem || m.MemberHasProblem();
                }
            });

            return retVal;
        }

        /// <summary>
        /// Runs this node's hook first. It then takes the item at index 0 again and again, lets
        /// that item tear down its own subtree and detach, and removes it from the view, until
        /// Members is empty. Only after that, when alsoThis is true, is the node removed from its
        /// parent's members.
        /// </summary>
        private void removeMembers(bool alsoThis)
        {
            OnBeforeRemove();

            if (Members != null && Members.Count > 0)
            {
                int index = 0;
                var member = Members.GetItemAt(index);
                while (member != null)
                {
                    var memberItem = member as DevicesTreeItemViewModel;
                    memberItem.OnBeforeRemove();
                    memberItem.RemoveMember();
                    Members.Remove(member);

                    if (Members.Count > 0)
                    {
                        member = Members.GetItemAt(index);
                    }
                    else
                    {
                        member = null;
                    }
                }
            }

            if (alsoThis)
            {
                Parent.Members.Remove(this);
            }
        }


        /// <summary>
        /// Depth-first search for the node that holds member. A direct child match stops the loop,
        /// and a true result from a deeper call returns at once because that call has already
        /// selected and expanded its node. The found node is selected, with or without navigation,
        /// and then it and each of its ancestors are expanded. Returns whether a node was found.
        /// </summary>
        protected bool SelectMember(IShareableDataModel member, bool activate = true)
        {
            DevicesTreeItemViewModel memberItem = null;

            if (member == this)
            {
                memberItem = this;
            }
            else if (Members != null)
            {
                foreach (var item in Members)
                {
                    var devItem = item as DevicesTreeItemViewModel;

                    if (devItem.DataModel == member)
                    {
                        memberItem = devItem;
                        break;
                    }
                    else
                    {
                        if (devItem.SelectMember(member, activate))
                        {
                            return true;
                        }
                    }
                }
            }

            if (memberItem != null)
            {
                if (!activate)
                {
                    memberItem.SelectNoActivate();
                }
                else
                {
                    memberItem.IsSelected = true;
                }

                memberItem.IsExpanded = true;
                var parent = memberItem.Parent;

                while (parent != null)
                {
                    parent.IsExpanded = true;
                    parent = parent.Parent;
                }

                memberItem.Parent.IsExpanded = true;
            }

            if (memberItem == null)
            {
                return false;
            }

            return true;
        }

        private void diagnoseDevice()
        {
            // The diagnostic area is switched on before the diagnostics region navigates to this
            // node's model.
            EventAggregator.GetEvent<ShowDiagnostic>().Publish(true);

            NavigationParameters parameters = new NavigationParameters();
            parameters.Add(DataModelHelper.DataModelNavigationKey, DataModel);
            RegionManager.RequestNavigate(RegionNames.DiagnosticsRegionName, PulsarDiagnosticsViewModel.ViewName, parameters);
        }

        /// <summary>
        /// Follows Parent links up to the node that has no parent; called with no argument, it
        /// starts from this node.
        /// </summary>
        protected DevicesTreeItemViewModel FindRoot(DevicesTreeItemViewModel src = null)
        {
            if (src == null)
            {
                src = this;
            }

            if (src.Parent == null)
            {
                return src;
            }

            return FindRoot(src.Parent);
        }

        public string Name
        {
            get { return _name; }
            set
            {
                // Empty input and a cancelled edit change nothing. A new name is checked against
                // the whole tree, and a clash publishes a warning and returns with the old name
                // kept. Example: if another node is named Pump 1, entering PUMP 1 matches it
                // ignoring case under a different InternalId and is rejected; giving a node a
                // different case of its own name passes, because its own InternalId is excluded.
                if (!string.IsNullOrEmpty(value) && !_escapeNameChange)
                {
                    if (!(_name != null && _name.Equals(value)))
                    {
                        if (FindName(value, DataModel.InternalId))
                        {
                            IsEditingName = false;
                            _escapeNameChange = false;
                            EventAggregator.GetEvent<Info>().Publish(new InfoDetails()
                            {
                                Title = Properties.Resources.ChangeNameWindowTitle,
                                Message = $"{Properties.Resources.CannotChangeNameTo} {value}.{System.Environment.NewLine}{Properties.Resources.SuchNameAlreadyExists}",
                                Image = System.Windows.MessageBoxImage.Warning
                            });

                            return;
                        }                    
                    }

                    if (SetProperty(ref _name, value))
                    {
                        // The accepted name is copied into the data model.
                        DataModel.Name = _name;
                    }
                }

                // Non-clash paths end editing and clear the cancel flag here; the clash branch
                // does the same before it returns.
                IsEditingName = false;
                _escapeNameChange = false;
            }
        }

        bool FindName(string newName, Guid internalId)
        {
            var root = FindRoot(); //this is the root

            return FindName(root, newName, internalId);
        }

        /// <summary>
        /// Walks MembersCollectionImpl rather than the Members view, and stops at the first match.
        /// </summary>
        bool FindName(DevicesTreeItemViewModel item, string newName, Guid internalId)
        {
            if (newName.Equals(item.Name, StringComparison.OrdinalIgnoreCase) && item.DataModel.InternalId != internalId)
            {
                return true;
            }

            if (item.MembersCollectionImpl != null)
            {
                for (int i = 0; i < item.MembersCollectionImpl.Count; i++)
                {
                    var m = item.MembersCollectionImpl[i];
                    bool found = FindName(m, newName, internalId);
                    if (found)
                    {
                        return found;
                    }
                }
            }

            return false;
        }

        public ListCollectionView Members { get; set; }

        protected ObservableCollection<DevicesTreeItemViewModel> _members;
        /// <summary>
        /// The raw child collection, taken from whatever a subclass assigns to _members; name
        /// checks and problem summaries read this one.
        /// </summary>
        public ObservableCollection<DevicesTreeItemViewModel> MembersCollectionImpl { get { return _members; } }

        public bool IsEditingName
        {
            get { return _isEditingName; }
            set { SetProperty(ref _isEditingName, value); }
        }

        public override string ToString()
        {
            return $"Element: {Name} view: {ItemViewName}";
        }
    }
}
