using DeviceConfigurator.Interfaces;
using Prism.Commands;
using Prism.Events;
using Prism.Interactivity.InteractionRequest;
using Prism.Regions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using WelriTro_3.Events;
using WelriTro_3.Interfaces;
using WelriTro_3.ItemSelection;
using WelriTro_3.ViewModels.TreeViewModels;

namespace WelriTro_3.ViewModels
{
    /// <summary>
    /// View model of the main window. It answers the events nothing else answers: it shows
    /// messages, asks the user to confirm removals, opens the dialogs and shows or hides the
    /// devices tree and the diagnostics. Its ribbon tab asks the devices tree to add, rename and
    /// remove elements and to store or restore the workspace; closing the window stores the
    /// configuration and lets everything know the program ends.
    /// </summary>
    public class ShellViewModel : WelriTroViewModelBase
    {
        private const string DeviceNamePlaceholder = "<device_name>";

        private bool _isDevicesTreeVisible = true;
        private bool _isDiagnosticVisible;
        private bool _isAlarm;
        private bool _configurationStored;

        /// <summary>
        /// The root group of the devices tree, from LoadConfigurationConfirmed.
        /// </summary>
        private IPulsarDevicesGroupDataModel _rootGroup;

        /// <summary>
        /// The device or group the main content shows, which the ribbon commands act on.
        /// </summary>
        private IShareableDataModel _shownElement;

        public ShellViewModel(IRegionManager regionManager, IEventAggregator eventAggregator, SettingsViewModel settings)
            : base(regionManager, eventAggregator)
        {
            Settings = settings;

            NewDevice = new DelegateCommand(newDevice, hasTargetGroup);
            NewGroup = new DelegateCommand(newGroup, hasTargetGroup);
            Rename = new DelegateCommand(rename, hasShownElement);
            Remove = new DelegateCommand(remove, canRemove);
            RemoveAll = new DelegateCommand(removeAll);
            StoreConfiguration = new DelegateCommand(storeConfiguration);
            RestoreConfiguration = new DelegateCommand(restoreConfiguration);
            ShowEventsList = new DelegateCommand(showEventsList);

            EventAggregator.GetEvent<Info>().Subscribe(showInfo);
            EventAggregator.GetEvent<DropElementConfirm>().Subscribe(dropElementConfirm);
            EventAggregator.GetEvent<DropGroupConfirm>().Subscribe(dropGroupConfirm);
            EventAggregator.GetEvent<DropAllDevicesInGroupConfirm>().Subscribe(dropAllDevicesInGroupConfirm);
            EventAggregator.GetEvent<DropAllConfirm>().Subscribe(dropAllConfirm);
            EventAggregator.GetEvent<ItemsListEvent>().Subscribe(itemsList);
            EventAggregator.GetEvent<ShowDiagnostic>().Subscribe(showDiagnostic);
            EventAggregator.GetEvent<ShowDeviceTree>().Subscribe(showDeviceTree);
            EventAggregator.GetEvent<ShowDeviceAlarm>().Subscribe(showDeviceAlarm);
            EventAggregator.GetEvent<AkkuTestRaisedEvent>().Subscribe(akkuTestRaised);
            EventAggregator.GetEvent<StoreConfigurationConfirmed>().Subscribe(storeConfigurationConfirmed);
            EventAggregator.GetEvent<LoadConfigurationConfirmed>().Subscribe(loadConfigurationConfirmed);
            EventAggregator.GetEvent<VerifyDeviceSameConnectionParamsReturn>().Subscribe(verifyDeviceSameConnectionParamsReturn);
            EventAggregator.GetEvent<DisconnectAllDevicesEvent>().Subscribe(disconnectAllDevices);
            EventAggregator.GetEvent<UpdateDeviceEvent>().Subscribe(elementShown);
            EventAggregator.GetEvent<GroupNavigated>().Subscribe(elementShown);
        }

        #region Properties
        /// <summary>
        /// The settings page shown in the window's ribbon.
        /// </summary>
        public SettingsViewModel Settings { get; private set; }

        public bool IsDevicesTreeVisible
        {
            get { return _isDevicesTreeVisible; }
            set { SetProperty(ref _isDevicesTreeVisible, value); }
        }

        public bool IsDiagnosticVisible
        {
            get { return _isDiagnosticVisible; }
            set { SetProperty(ref _isDiagnosticVisible, value); }
        }

        /// <summary>
        /// True while any device of the tree reports an alarm.
        /// </summary>
        public bool IsAlarm
        {
            get { return _isAlarm; }
            set { SetProperty(ref _isAlarm, value); }
        }
        #endregion

        #region Commands
        /// <summary>
        /// Adds a device to the shown group, or to the group that holds the shown device.
        /// </summary>
        public DelegateCommand NewDevice { get; private set; }

        /// <summary>
        /// Adds a group to the shown group, or to the group that holds the shown device.
        /// </summary>
        public DelegateCommand NewGroup { get; private set; }

        /// <summary>
        /// The tree item of the shown element switches to editing its name.
        /// </summary>
        public DelegateCommand Rename { get; private set; }

        /// <summary>
        /// The tree item of the shown element asks for confirmation and removes itself.
        /// </summary>
        public DelegateCommand Remove { get; private set; }

        /// <summary>
        /// Removes every device and group, after the user confirms.
        /// </summary>
        public DelegateCommand RemoveAll { get; private set; }

        /// <summary>
        /// The devices tree asks for a file and stores the workspace in it.
        /// </summary>
        public DelegateCommand StoreConfiguration { get; private set; }

        /// <summary>
        /// The devices tree asks for a file and loads the workspace from it.
        /// </summary>
        public DelegateCommand RestoreConfiguration { get; private set; }

        public DelegateCommand ShowEventsList { get; private set; }
        #endregion

        #region Closing
        /// <summary>
        /// Called by the window as it closes. The configuration is stored first and the answer
        /// waited for: the tree publishes StoreConfigurationConfirmed only when the file was
        /// written, so the user is told when it was not. Then the devices are disconnected
        /// (AppClosing) and the end announced (AppClose).
        /// </summary>
        public void OnClosing()
        {
            string error = string.Empty;
            _configurationStored = false;
            try
            {
                EventAggregator.GetEvent<StoreConfigurationShoottingDown>().Publish();
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }

            if (!_configurationStored)
            {
                ShowMessage(string.Format("{0} {1}", Properties.Resources.InternalError, error).Trim(), Properties.Resources.StoreConfiguration, MessageBoxButton.OK, MessageBoxImage.Error);
            }

            EventAggregator.GetEvent<AppClosing>().Publish();
            EventAggregator.GetEvent<AppClose>().Publish();
        }
        #endregion

        #region Messages and confirmations
        private void showInfo(InfoDetails info)
        {
            Inform(info.Message, info.Title, info.Image);
        }

        /// <summary>
        /// The payload is the name of the device or group to remove.
        /// </summary>
        private void dropElementConfirm(string name)
        {
            bool confirmed = Confirm(Properties.Resources.RemoveDevices.Replace(DeviceNamePlaceholder, name), Properties.Resources.Remove);
            EventAggregator.GetEvent<DropElementConfirmed>().Publish(confirmed);
        }

        /// <summary>
        /// The payload is the whole question.
        /// </summary>
        private void dropGroupConfirm(string message)
        {
            bool confirmed = Confirm(message, Properties.Resources.RemoveGroup);
            EventAggregator.GetEvent<DropGroupConfirmed>().Publish(confirmed);
        }

        /// <summary>
        /// The payload is the whole question.
        /// </summary>
        private void dropAllDevicesInGroupConfirm(string message)
        {
            bool confirmed = Confirm(message, Properties.Resources.RemoveAll);
            EventAggregator.GetEvent<DropAllDevicesInGroupConfirmed>().Publish(confirmed);
        }

        private void dropAllConfirm()
        {
            bool confirmed = Confirm(Properties.Resources.RemoveAllElementsConfirmation, Properties.Resources.RemoveAll);
            EventAggregator.GetEvent<DropAllConfirmed>().Publish(confirmed);
        }

        private void showDeviceAlarm(DeviceAlarmDetails details)
        {
            IsAlarm = details.AlarmState;
        }

        /// <summary>
        /// The payload is the device, whether its battery test passed and the problems found.
        /// </summary>
        private void akkuTestRaised(Tuple<IPulsarDeviceDataModel, bool, List<string>> result)
        {
            string message = Properties.Resources.NoProblemsFound;
            MessageBoxImage image = MessageBoxImage.Information;
            if (!result.Item2)
            {
                List<string> lines = new List<string> { Properties.Resources.AkkuTestNotLasts };
                if (result.Item3 != null)
                {
                    lines.AddRange(result.Item3);
                }
                message = string.Join(Environment.NewLine, lines);
                image = MessageBoxImage.Warning;
            }
            Inform(message, result.Item1.Name, image);
        }

        /// <summary>
        /// The payload is the name of another device with the same connection parameters, or
        /// empty when there is none.
        /// </summary>
        private void verifyDeviceSameConnectionParamsReturn(string name)
        {
            if (!string.IsNullOrEmpty(name))
            {
                Inform(string.Format("{0}: {1}", Properties.Resources.DeviceHasSameParametres, name), Properties.Resources.ParametersChange, MessageBoxImage.Warning);
            }
        }

        private bool Confirm(string message, string title)
        {
            return ShowMessage(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Shown without waiting for the user, so a device's connection thread that publishes a
        /// message goes on at once.
        /// </summary>
        private void Inform(string message, string title, MessageBoxImage image)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() => ShowMessage(message, title, MessageBoxButton.OK, image)));
        }

        /// <summary>
        /// Shown on the UI thread, over the main window once it is shown: some events come from
        /// the devices' connection threads.
        /// </summary>
        private MessageBoxResult ShowMessage(string message, string title, MessageBoxButton button, MessageBoxImage image)
        {
            MessageBoxResult result = MessageBoxResult.None;
            Application.Current.Dispatcher.Invoke(() =>
            {
                Window owner = Application.Current.MainWindow;
                if (owner != null && owner.IsVisible)
                {
                    result = MessageBox.Show(owner, message ?? string.Empty, title ?? string.Empty, button, image);
                }
                else
                {
                    result = MessageBox.Show(message ?? string.Empty, title ?? string.Empty, button, image);
                }
            });
            return result;
        }
        #endregion

        #region Dialogs
        /// <summary>
        /// The dialog opens once the publisher has finished, so a publisher that subscribes to
        /// ItemsListSelectedEvent right after publishing, as the device type choice does, still
        /// gets the answer.
        /// </summary>
        private void itemsList(Items items)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() => ShowItemSelection(items)));
        }

        /// <summary>
        /// ItemsListSelectedEvent is published only when the user accepts.
        /// </summary>
        private void ShowItemSelection(Items items)
        {
            ItemSelectionNotification notification = new ItemSelectionNotification
            {
                Title = items.Title,
                Content = items
            };
            ItemSelectionViewModel viewModel = new ItemSelectionViewModel(RegionManager, EventAggregator)
            {
                SingleSelection = !items.MultiSelection,
                Notification = notification
            };
            Views.ItemSelection dialog = new Views.ItemSelection
            {
                DataContext = viewModel,
                Owner = Application.Current.MainWindow
            };
            viewModel.FinishInteraction = dialog.Close;
            dialog.ShowDialog();

            if (notification.Confirmed)
            {
                EventAggregator.GetEvent<ItemsListSelectedEvent>().Publish(notification.SelectedItem);
            }
        }

        private void showEventsList()
        {
            EventsListWindowViewModel viewModel = new EventsListWindowViewModel(RegionManager, EventAggregator)
            {
                Notification = new Notification { Title = Properties.Resources.EventCodesList }
            };
            Views.EventsListWindow window = new Views.EventsListWindow
            {
                DataContext = viewModel,
                Owner = Application.Current.MainWindow
            };
            viewModel.FinishInteraction = window.Close;
            window.Show();
        }
        #endregion

        #region Panels
        private void showDiagnostic(bool show)
        {
            IsDiagnosticVisible = show;
        }

        private void showDeviceTree(bool show)
        {
            IsDevicesTreeVisible = show;
        }
        #endregion

        #region Configuration
        private void storeConfigurationConfirmed()
        {
            _configurationStored = true;
        }

        /// <summary>
        /// The payload is the root group's tree item; its group is kept for the ribbon commands
        /// and for disconnecting all devices.
        /// </summary>
        private void loadConfigurationConfirmed(DevicesTreeItemViewModel tree)
        {
            _rootGroup = tree.DataModel as IPulsarDevicesGroupDataModel;
            RaiseCanExecuteChanged();
        }

        /// <summary>
        /// The tree publishes this before it drops its members to load a configuration.
        /// </summary>
        private void disconnectAllDevices()
        {
            if (_rootGroup != null)
            {
                _rootGroup.DisconnectAllDevices();
            }
        }

        private void storeConfiguration()
        {
            EventAggregator.GetEvent<StoreConfigurationWithFileSelect>().Publish();
        }

        private void restoreConfiguration()
        {
            EventAggregator.GetEvent<ReStoreConfigurationWithFileSelect>().Publish();
        }
        #endregion

        #region Tree commands
        /// <summary>
        /// The details view publishes UpdateDeviceEvent and the group view GroupNavigated when
        /// they are navigated to.
        /// </summary>
        private void elementShown(IShareableDataModel element)
        {
            _shownElement = element;
            RaiseCanExecuteChanged();
        }

        private void RaiseCanExecuteChanged()
        {
            NewDevice.RaiseCanExecuteChanged();
            NewGroup.RaiseCanExecuteChanged();
            Rename.RaiseCanExecuteChanged();
            Remove.RaiseCanExecuteChanged();
        }

        private bool hasShownElement()
        {
            return _shownElement != null;
        }

        /// <summary>
        /// The root group cannot be removed.
        /// </summary>
        private bool canRemove()
        {
            IPulsarDevicesGroupDataModel group = _shownElement as IPulsarDevicesGroupDataModel;
            return group != null ? group.CanRemove : _shownElement != null;
        }

        private bool hasTargetGroup()
        {
            return TargetGroup() != null;
        }

        /// <summary>
        /// The shown group, else the group that holds the shown device, else the root group.
        /// </summary>
        private IPulsarDevicesGroupDataModel TargetGroup()
        {
            IPulsarDevicesGroupDataModel group = _shownElement as IPulsarDevicesGroupDataModel;
            if (group == null && _shownElement != null && _rootGroup != null)
            {
                group = FindGroupOf(_rootGroup, _shownElement);
            }
            return group ?? _rootGroup;
        }

        private static IPulsarDevicesGroupDataModel FindGroupOf(IPulsarDevicesGroupDataModel group, IShareableDataModel member)
        {
            if (group.Members.Contains(member))
            {
                return group;
            }
            foreach (IPulsarDevicesGroupDataModel subGroup in group.Members.OfType<IPulsarDevicesGroupDataModel>())
            {
                IPulsarDevicesGroupDataModel found = FindGroupOf(subGroup, member);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        private void newDevice()
        {
            EventAggregator.GetEvent<CreateDeviceEvent>().Publish(TargetGroup());
        }

        private void newGroup()
        {
            EventAggregator.GetEvent<CreateGroupEvent>().Publish(TargetGroup());
        }

        private void rename()
        {
            EventAggregator.GetEvent<RenameEvent>().Publish(_shownElement);
        }

        private void remove()
        {
            EventAggregator.GetEvent<RemoveEvent>().Publish(_shownElement);
        }

        /// <summary>
        /// Two steps, as the tree's own removal: subscribe for the answer, then ask. The answer
        /// unsubscribes whatever it is.
        /// </summary>
        private void removeAll()
        {
            EventAggregator.GetEvent<DropAllConfirmed>().Subscribe(removeAllConfirmed);
            EventAggregator.GetEvent<DropAllConfirm>().Publish();
        }

        private void removeAllConfirmed(bool confirmed)
        {
            EventAggregator.GetEvent<DropAllConfirmed>().Unsubscribe(removeAllConfirmed);
            if (confirmed)
            {
                EventAggregator.GetEvent<DropAll>().Publish();
            }
        }
        #endregion
    }
}
