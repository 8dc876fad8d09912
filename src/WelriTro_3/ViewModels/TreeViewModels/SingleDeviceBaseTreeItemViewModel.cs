/*
 * Ties one device data model to a tree node. The model's connection and status values are copied
 * into bindable properties whenever it raises StatusChanged or PropertyChanged, and each refresh
 * asks the parent to recompute its problem summary. Commands connect, disconnect or stop
 * connecting the device, and closing the app disconnects it. While the device is Connected, a
 * tamper value handler is attached; any state other than Alarm or Problem detaches it again.
 */
using DeviceConfigurator.Enums;
using DeviceConfigurator.Interfaces;
using ModbusConnector.Interfaces;
using WelriTro_3.Enums;
using WelriTro_3.Events;
using WelriTro_3.Interfaces;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Media;

namespace WelriTro_3.ViewModels.TreeViewModels
{
    internal abstract class SingleDeviceBaseTreeItemViewModel : DevicesTreeItemViewModel
    {
        public DelegateCommand ConnectCommand { get; set; }
        public DelegateCommand DisconnectCommand { get; set; }
        public DelegateCommand StopConnectionCommand { get; set; }

        bool _isAlarm;
        public bool IsAlarm
        {
            get { return _isAlarm; }
            set
            {
                SetProperty(ref _isAlarm, value);
            }
        }

        string _state;
        public string State
        {
            get { return _state; }
            set { SetProperty(ref _state, value); }
        }

        bool _isConnected;
        public bool IsConnected
        {
            get { return _isConnected; }
            set
            {
                SetProperty(ref _isConnected, value);
            }
        }

        bool _isProblem;
        public bool IsProblem
        {
            get { return _isProblem; }
            set
            {
                SetProperty(ref _isProblem, value);
            }
        }

        bool _isConnectionRefused;
        bool IsConnectionRefused
        {
            get { return _isConnectionRefused; }
            set
            {
                SetProperty(ref _isConnectionRefused, value);
            }
        }

        bool _isBlinking;
        public bool IsBlinking
        {
            get { return _isBlinking; }
            set
            {
                SetProperty(ref _isBlinking, value);
            }
        }

        string _deviceTypeName;
        public string DeviceTypeName
        {
            get { return _deviceTypeName; }
            set { SetProperty(ref _deviceTypeName, value); }
        }

        DeviceModelConnectionState _deviceConnectionState;
        public DeviceModelConnectionState DeviceConnectionState
        {
            get { return _deviceConnectionState; }
            set { SetProperty(ref _deviceConnectionState, value); }
        }

        bool _isConnectionPossible;
        public bool IsConnectionPossible
        {
            get { return _isConnectionPossible; }
            set
            {
                SetProperty(ref _isConnectionPossible, value);
            }
        }

        bool _isTamperOpened;
        public bool IsTamperOpened
        {
            get { return _isTamperOpened; }
            set
            {
                SetProperty(ref _isTamperOpened, value);
            }
        }

        Brush _fontColor;
        public Brush FontColor
        {
            get { return _fontColor; }
            set
            {
                SetProperty(ref _fontColor, value);
            }
        }

        int _index;
        public int Index
        {
            get { return _index; }
            set
            {
                SetProperty(ref _index, value);
            }
        }

        bool _diagnosticVisible;
        public bool DiagnosticVisible
        {
            get { return _diagnosticVisible; }
            set
            {
                SetProperty(ref _diagnosticVisible, value);
            }
        }

        /// <summary>
        /// Pairs each watched data value with its handler so that both can be detached when the
        /// connection state leaves Connected.
        /// </summary>
        List<KeyValuePair<IDeviceData, DeviceDataValueEvent>> _valuesConnectedEventsList = new List<KeyValuePair<IDeviceData, DeviceDataValueEvent>>();

        /// <summary>
        /// Set by the first UpdateDevice call, which runs in the constructor; DataModel returns it.
        /// </summary>
        protected IPulsarDeviceDataModel _device;

        /// <summary>
        /// The view name this item navigates to for its details.
        /// </summary>
        public static string DeviceDetailsViewName = "DeviceDetails";

        public SingleDeviceBaseTreeItemViewModel(int index, IPulsarDeviceDataModel device, DevicesTreeItemViewModel parent, IRegionManager regionManager, IEventAggregator eventAggregator) : base(parent, regionManager, eventAggregator)
        {
            Index = index;
            FontColor = Brushes.Black;
            // UpdateDevice is virtual, so a subclass override runs here, before the subclass
            // constructor body.
            UpdateDevice(device);
            // Later broadcasts only refresh state from the device already held.
            EventAggregator.GetEvent<UpdateDeviceEvent>().Subscribe(UpdateDevice);
            EventAggregator.GetEvent<AppClosing>().Subscribe(appClosing);
            ConnectCommand = new DelegateCommand(ConnectDisconnectDevice);
            DisconnectCommand = new DelegateCommand(ConnectDisconnectDevice);
            StopConnectionCommand = new DelegateCommand(stopConnectionCommand);
            IsBlinking = true;
            DiagnosticVisible = GlobalSettings.Instance.DiagnosticVisible;
        }

        private void appClosing()
        {
            _device.Disconnect();
        }

        protected override void OnMouseDoubleClick()
        {
            // Double click navigates to the details view, as selecting the node also does through
            // IsSelected.
            SetItemView();
        }

        private void ConnectDisconnectDevice()
        {
            // ConnectCommand and DisconnectCommand share this toggle, so either one connects a
            // device that is not connected and disconnects one that is.
            if (!_device.IsConnected)
            {
                _device.ConnectAndRun();
            }
            else
            {
                _device.Disconnect();
            }
        }

        private void stopConnectionCommand()
        {
            _device.StopConnecting();
        }

        private void _device_StatusChanged(object sender, DeviceModelConnectionState e)
        {
            UpdateDeviceState();
        }

        protected virtual void UpdateDevice(IPulsarDeviceDataModel device)
        {
            // Only the first call stores the device and wires its events; after that the argument
            // is ignored and the state is refreshed from the stored device.
            if (_device == null)
            {
                _device = device;
                _device.StatusChanged += _device_StatusChanged;
                _device.PropertyChanged += _device_PropertyChanged;
            }
            
            UpdateDeviceState();
        }

        private void _device_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            UpdateDeviceState();
        }

        private void AddEvent(IDeviceData data, DeviceDataValueEvent dataEvent, bool connectedList = false)
        {
            data.ValueChanged += dataEvent;
            // The pair is recorded so that UpdateDeviceState can unhook the handler later.
            _valuesConnectedEventsList.Add(new KeyValuePair<IDeviceData, DeviceDataValueEvent>(data, dataEvent));
        }

        protected virtual void UpdateDeviceState()
        {
            this.IsConnectionPossible = _device.IsConnectionPossible;
            // This assignment goes through the base Name setter, so a name already used elsewhere
            // in the tree is rejected with a warning, and any rename in progress ends.
            Name = _device.Name;            
            State = _device.State;
            DeviceTypeName = _device.DeviceTypeName;
            IsConnected = _device.IsConnected;
            IsProblem = _device.IsProblem;
            IsConnectionRefused = _device.IsConnectionRefused;
            DeviceConnectionState = _device.DeviceDataConnectionState;

            // The parent is told only after the new state is in place, because its summary reads
            // DeviceConnectionState through IsProblemState.
            if (Parent != null)
            {
                Parent.SetItemProblemStateIfCollapsed();
            }

            switch (DeviceConnectionState)
            {
                case DeviceModelConnectionState.Alarm:
                case DeviceModelConnectionState.Problem:
                    break;
                case DeviceModelConnectionState.Connected:
                    // The tamper handler is added once per connection, while the list is empty. The
                    // tamper value is inverted: a value that converts to false reports the contact
                    // as opened.
                    var tamper = _device.DataByType(DeviceDataType.Tamper);
                    if (tamper != null && _valuesConnectedEventsList.Count == 0)
                    {
                        AddEvent(tamper, (d, s) =>
                            {
                                this.IsTamperOpened = !Convert.ToBoolean(d.Value);
                            });
                    }
                    break;
                // Any state other than Connected, Alarm or Problem detaches the handlers and
                // empties the list, so the next connection adds them again.
                default:
                    _valuesConnectedEventsList.ForEach(x =>
                    {
                        x.Key.ValueChanged -= x.Value;
                    });
                    _valuesConnectedEventsList.Clear();

                    break;
            }
        }

        public override IShareableDataModel DataModel
        {
            get { return _device; }
        }

        protected override string ItemViewName
        {
            get { return DeviceDetailsViewName; }
        }

        /// <summary>
        /// Before the item leaves the tree, the device is disconnected and announced as dropped,
        /// and the screen shown from its orders is let go.
        /// </summary>
        protected override void OnBeforeRemove()
        {
            _device.Disconnect();
            EventAggregator.GetEvent<DropDeviceEvent>().Publish(_device);
            EventAggregator.GetEvent<DropOrdersEvent>().Publish(_device);
        }

        protected virtual void Device_AlarmRaisedEvent(bool on)
        {
            // Sets the flag, broadcasts the alarm, runs the subclass hook and then refreshes the
            // parent's problem summary.
            IsAlarm = on;
            EventAggregator.GetEvent<AlarmRaisedEvent>().Publish(_device);
            OnDevice_AlarmRaisedEvent(on);
            if(Parent != null)
            {
                Parent.SetItemProblemStateIfCollapsed();
            }
        }

        protected virtual void OnDevice_AlarmRaisedEvent(bool on) { }
        
        public bool IsProblemState()
        {
            // Only Alarm and Problem count as a problem, and the parents' summaries rely on this
            // test.
            return DeviceConnectionState == DeviceModelConnectionState.Alarm || DeviceConnectionState == DeviceModelConnectionState.Problem;
        }
    }
}
