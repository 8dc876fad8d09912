using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using DeviceConfigurator.Enums;
using DeviceConfigurator.Interfaces;
using ModbusConnector.Enums;
using ModbusConnector.Interfaces;
using Prism.Mvvm;
using WelriTro_3.Enums;
using WelriTro_3.Interfaces;
using WelriTro_3.ItemSelection;

namespace WelriTro_3.DataModels
{
    /// <summary>
    /// One device of the devices tree, over the Modbus device it drives. It turns the device's
    /// connection state, connection problem and alarm into the state the views show, keeps the
    /// device's active errors and its history filters, and writes and reads the device's name,
    /// id and connection settings in the workspace file.
    /// Every device event is passed on from the thread it came on, mostly the device's connection
    /// thread; nothing here touches the UI.
    /// </summary>
    public class PulsarDeviceDataModel : BindableBase, IPulsarDeviceDataModel
    {
        /// <summary>
        /// Number of the memory read order that reads the event history; the Type element of its
        /// records carries the events dictionary the filters are built from.
        /// </summary>
        private const int EventsOrderNumber = 0x42;

        /// <summary>
        /// Element of the saved device that holds one child per connection setting, named after
        /// the setting's DeviceDataType.
        /// </summary>
        private const string ConnectionElement = "Connection";

        private readonly IPulsarDevice _device;
        private readonly object _errorsLock = new object();
        private string _name;
        private string _state;
        private bool _isAlarm;
        private bool _updatingFilters;
        private bool? _akkuTestResult;

        public event Status StatusChanged;
        public event EventHandler Response;
        public event AkkuTestRaised AkkuTestRaisedEvent;
        public event AlarmRaised AlarmRaisedEvent;
        public event OrderElementEnabled OrderElementEnabledEvent;
        public event DataElementEnabled DataElementEnabledEvent;
        public event FiltersChanged FiltersChangedEvent;
        public event DeviceLCD DeviceLCDEvent;
        public event DeviceLogLine DeviceLogLineEvent;

        /// <summary>
        /// A new device gets a new id; LoadData replaces it with the saved one.
        /// </summary>
        public PulsarDeviceDataModel(IPulsarDevice device)
        {
            _device = device;
            InternalId = Guid.NewGuid();
            Filters = new ObservableCollection<FilterItem>();
            Errors = new ObservableCollection<SelectableItem>();

            _device.StatusChanged += Device_StatusChanged;
            _device.Response += Device_Response;
            _device.LogLineEvent += Device_LogLineEvent;
            _device.LcdEvent += Device_LcdEvent;

            UpdateFilters();
            _state = StateText(DeviceDataConnectionState);
        }

        #region Properties
        public string Name
        {
            get { return _name; }
            set { SetProperty(ref _name, value); }
        }

        public Guid InternalId { get; private set; }

        public IDeviceDataBinder DataBinder { get; set; }

        /// <summary>
        /// The type name of the device's configuration row, known once the device was connected.
        /// </summary>
        public string DeviceTypeName
        {
            get
            {
                IDeviceData data = _device.DataByType(DeviceDataType.DevTypeName);
                return data == null ? string.Empty : data.StringValue();
            }
        }

        /// <summary>
        /// The text of DeviceDataConnectionState, set again on every state change.
        /// </summary>
        public string State
        {
            get { return _state; }
            set { SetProperty(ref _state, value); }
        }

        /// <summary>
        /// A connection can be started only from rest: not connected, and not retrying after a
        /// connection problem.
        /// </summary>
        public bool IsConnectionPossible
        {
            get { return _device.ConnectionState == DeviceConnectionState.notConnected && !_device.ConnectionProblem; }
        }

        public bool IsConnected
        {
            get { return _device.IsConnected; }
        }

        public bool IsProblem
        {
            get { return _device.ConnectionProblem || _device.IsConnectionRefused; }
        }

        public bool IsConnectionRefused
        {
            get { return _device.IsConnectionRefused; }
        }

        /// <summary>
        /// True while the connected device reports at least one error (Errors is not empty).
        /// </summary>
        public bool IsAlarm
        {
            get { return _isAlarm; }
        }

        public bool LCDPresent
        {
            get { return _device.LCDPresent; }
        }

        /// <summary>
        /// A connection problem wins over the connection state, since the device keeps
        /// connecting and disconnecting while it retries; a refused connection shows only once
        /// the attempt is over.
        /// </summary>
        public DeviceModelConnectionState DeviceDataConnectionState
        {
            get
            {
                if (_device.ConnectionProblem)
                {
                    return DeviceModelConnectionState.Problem;
                }

                switch (_device.ConnectionState)
                {
                    case DeviceConnectionState.Connecting:
                        return DeviceModelConnectionState.Connecting;
                    case DeviceConnectionState.Connected:
                        return _isAlarm ? DeviceModelConnectionState.Alarm : DeviceModelConnectionState.Connected;
                    case DeviceConnectionState.Disconnecting:
                        return DeviceModelConnectionState.Disconnecting;
                    default:
                        return _device.IsConnectionRefused ? DeviceModelConnectionState.ConnectionRefused : DeviceModelConnectionState.NotConnected;
                }
            }
        }

        /// <summary>
        /// The item for all events comes first, then one item per event code of the device's
        /// event history order. The list is built again only when the device's events differ
        /// after a connection.
        /// </summary>
        public ObservableCollection<FilterItem> Filters { get; private set; }

        public PulsarDeviceType DeviceType
        {
            get { return _device.DeviceType; }
        }

        public bool IsOldDeviceType
        {
            get { return _device.IsOldDeviceType; }
        }

        /// <summary>
        /// One item per device value marked as an error (ErrorCode 0 or more) that is set, named
        /// after the value; Tag holds the value. Changed after each read of the device, on the
        /// device's thread, and emptied when the device disconnects.
        /// </summary>
        public ObservableCollection<SelectableItem> Errors { get; private set; }
        #endregion

        #region Connection
        public void Connect()
        {
            _device.Connect();
        }

        /// <summary>
        /// Connects and keeps the device connected, reading its values in turn, until Disconnect.
        /// </summary>
        public void ConnectAndRun()
        {
            _device.Run();
        }

        /// <summary>
        /// Ends the connection, or the attempt to connect. A device at rest is left alone: the
        /// device would keep the break request and refuse its next connection.
        /// </summary>
        public void Disconnect()
        {
            if (IsBusy)
            {
                _device.Disconnect();
            }
        }

        /// <summary>
        /// Breaks off the attempt to connect; a device at rest is left alone, as in Disconnect.
        /// </summary>
        public void StopConnecting()
        {
            if (IsBusy)
            {
                _device.BreakConnection();
            }
        }

        /// <summary>
        /// Two devices have the same connection parameters when they use the same connection type
        /// and the same IP address and port (TCP/IP) or the same serial port (RTU).
        /// </summary>
        public bool HasSameConnectionParameters(IPulsarDeviceDataModel iSrcModel)
        {
            if (iSrcModel == null)
            {
                return false;
            }

            string connectionType = DataText(this, DeviceDataType.ConnectionType);
            if (connectionType != DataText(iSrcModel, DeviceDataType.ConnectionType))
            {
                return false;
            }

            if (connectionType == PulsarDeviceConnectionType.RTU.ToString())
            {
                return DataText(this, DeviceDataType.PortRTU) == DataText(iSrcModel, DeviceDataType.PortRTU);
            }

            return DataText(this, DeviceDataType.AddressTCP) == DataText(iSrcModel, DeviceDataType.AddressTCP)
                && DataText(this, DeviceDataType.PortTCP) == DataText(iSrcModel, DeviceDataType.PortTCP);
        }

        /// <summary>
        /// Name, the device type name with the application version, and the connection type with
        /// the address, e.g. "TCPIP 127.0.0.1:1502" or "RTU COM3".
        /// </summary>
        public IDeviceInfo GetDeviceInfo()
        {
            string version = DataText(this, DeviceDataType.AppVersion);
            string poverVersion = string.IsNullOrEmpty(version) ? DeviceTypeName : string.Format("{0} {1}", DeviceTypeName, version);

            string connectionType = DataText(this, DeviceDataType.ConnectionType);
            string address = connectionType == PulsarDeviceConnectionType.RTU.ToString()
                ? string.Format("{0} {1}", connectionType, DataText(this, DeviceDataType.PortRTU))
                : string.Format("{0} {1}:{2}", connectionType, DataText(this, DeviceDataType.AddressTCP), DataText(this, DeviceDataType.PortTCP));

            return new DeviceInfo(Name, poverVersion, address);
        }

        private bool IsBusy
        {
            get { return _device.ConnectionState != DeviceConnectionState.notConnected || _device.ConnectionProblem; }
        }

        /// <summary>
        /// The value of the given type as invariant text, or null when the device has none.
        /// </summary>
        private static string DataText(IPulsarDeviceDataModel model, DeviceDataType dataType)
        {
            IDeviceData data = model.DataByType(dataType);
            return data == null || data.Value == null ? null : Convert.ToString(data.Value, CultureInfo.InvariantCulture);
        }
        #endregion

        #region Orders and data
        /// <summary>
        /// Queues the order on the device; it runs once Execute is called on it. The result of a
        /// battery test is reported by AkkuTestRaisedEvent after the device's next read.
        /// </summary>
        public void AddOrderToExecute(IOrder order)
        {
            if (order.SubType == OrderSubType.AkkuTest)
            {
                order.FinishedExecution += AkkuTest_FinishedExecution;
            }

            _device.AddOrderToExecute(order);
        }

        public ReadOnlyObservableCollection<IOrder> GetOrders()
        {
            return _device.GetOrders();
        }

        /// <summary>
        /// Called once the preview has built its items for this device. Nothing has to be sent to
        /// them yet.
        /// </summary>
        public void OnAfterConnectedToView()
        {
        }

        /// <summary>
        /// One view model per value of the device's holders of the given type, holder by holder.
        /// </summary>
        public ObservableCollection<IDeviceDataViewModel> DeviceData(DeviceDataHolderType dataType)
        {
            return new ObservableCollection<IDeviceDataViewModel>(_device.DeviceDataHolders
                .Where(h => h.HolderDataType == dataType)
                .SelectMany(h => h.Data.Select(d => new ViewModels.DeviceData.DeviceDataViewModel(h, d))));
        }

        /// <summary>
        /// A sorted snapshot of the device's holders.
        /// </summary>
        public IList<IDeviceDataHolder> DeviceDataHolders()
        {
            return _device.DeviceDataHolders;
        }

        /// <summary>
        /// The first value of the given type, or null.
        /// </summary>
        public IDeviceData DataByType(DeviceDataType dataType)
        {
            return _device.DataByType(dataType);
        }

        /// <summary>
        /// Throws KeyNotFoundException when the device has no holder of the type.
        /// </summary>
        public IDeviceDataHolder DataHolder(DeviceDataHolderType holderType)
        {
            return _device.DataHolder(holderType);
        }

        /// <summary>
        /// Throws KeyNotFoundException when the device has no such holder.
        /// </summary>
        public IDeviceDataHolder DataHolder(Guid holderId)
        {
            return _device.DataHolder(holderId);
        }

        /// <summary>
        /// Nothing calls it yet, and what it should store is not known.
        /// </summary>
        public void StoreData()
        {
            throw new NotSupportedException("Storing the device's data is not defined.");
        }

        /// <summary>
        /// Nothing calls it yet, and what it should restore is not known.
        /// </summary>
        public void RestoreData()
        {
            throw new NotSupportedException("Restoring the device's data is not defined.");
        }
        #endregion

        #region Workspace file
        /// <summary>
        /// Writes the device's connection settings into the device's Member element, which the
        /// caller has opened and given Type, ID and Name:
        /// &lt;Connection&gt;&lt;ConnectionType&gt;TCPIP&lt;/ConnectionType&gt;&lt;AddressTCP&gt;127.0.0.1&lt;/AddressTCP&gt;...&lt;/Connection&gt;,
        /// one element per value of the connection holder, named after its DeviceDataType, with
        /// the value as invariant text. Values of type User are not written, as their type does
        /// not tell them apart.
        /// </summary>
        public void SaveData(XmlWriter writer)
        {
            writer.WriteStartElement(ConnectionElement);
            foreach (IDeviceData data in _device.DataHolder(DeviceDataHolderType.ConnectionData).Data.Where(d => d.DataType != DeviceDataType.User))
            {
                writer.WriteElementString(data.DataType.ToString(), Convert.ToString(data.Value, CultureInfo.InvariantCulture));
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// Reads a saved Member element back: the id, the name and the connection settings.
        /// Settings the device's connection holder does not have are skipped; a setting whose text
        /// does not fit its value throws.
        /// </summary>
        public void LoadData(XElement member)
        {
            InternalId = Guid.Parse(member.Element("ID").Value);
            Name = member.Element("Name").Value;

            XElement connection = member.Element(ConnectionElement);
            if (connection == null)
            {
                return;
            }

            IDeviceDataHolder holder = _device.DataHolder(DeviceDataHolderType.ConnectionData);
            foreach (XElement element in connection.Elements())
            {
                DeviceDataType dataType;
                if (!Enum.TryParse(element.Name.LocalName, out dataType))
                {
                    continue;
                }

                IDeviceData data = holder.Data.FirstOrDefault(d => d.DataType == dataType);
                if (data != null)
                {
                    SetValueText(data, element.Value);
                }
            }
        }

        /// <summary>
        /// Numbers and switches take typed values; enumerations, dictionaries and texts take the
        /// text itself (a name or a key).
        /// </summary>
        private static void SetValueText(IDeviceData data, string text)
        {
            switch (data.InputType)
            {
                case DeviceDataInputType.numeric:
                case DeviceDataInputType.nspin:
                    data.Value = double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
                    break;
                case DeviceDataInputType.checkT:
                    data.Value = bool.Parse(text);
                    break;
                default:
                    data.Value = text;
                    break;
            }
        }
        #endregion

        #region Device events
        /// <summary>
        /// On connection the device has swapped its holders for those of its configuration, so
        /// the filters are checked again; errors belong to a connection and go with it.
        /// </summary>
        private void Device_StatusChanged(IPulsarDevice sender, DeviceConnectionState state)
        {
            if (state == DeviceConnectionState.Connected)
            {
                UpdateFilters();
            }
            else if (state == DeviceConnectionState.notConnected)
            {
                UpdateErrors(false);
            }

            UpdateState();
        }

        /// <summary>
        /// Comes after every complete read of the device's values.
        /// </summary>
        private void Device_Response(object sender, EventArgs e)
        {
            bool alarmChanged = UpdateErrors(_device.IsConnected);

            bool? akkuTestResult;
            List<string> errors;
            lock (_errorsLock)
            {
                akkuTestResult = _akkuTestResult;
                _akkuTestResult = null;
                errors = Errors.Select(i => i.Name).ToList();
            }

            if (akkuTestResult.HasValue)
            {
                AkkuTestRaisedEvent?.Invoke(akkuTestResult.Value && errors.Count == 0, errors);
            }

            Response?.Invoke(this, e);

            if (alarmChanged)
            {
                UpdateState();
            }
        }

        private void Device_LogLineEvent(IPulsarDevice sender, string line, DiagnosticEventType type)
        {
            DeviceLogLineEvent?.Invoke(sender, line, type);
        }

        private void Device_LcdEvent(IPulsarDevice sender, bool present)
        {
            RaisePropertyChanged(nameof(LCDPresent));
            DeviceLCDEvent?.Invoke(this, present);
        }

        /// <summary>
        /// The test order finishes before the device reads its values again, so the result waits
        /// for that read to be reported with the errors it brings.
        /// </summary>
        private void AkkuTest_FinishedExecution(IOrder order, bool success)
        {
            order.FinishedExecution -= AkkuTest_FinishedExecution;
            lock (_errorsLock)
            {
                _akkuTestResult = success;
            }
        }

        /// <summary>
        /// Sets the state text and tells the views: one PropertyChanged with an empty name, as
        /// every state property may have changed, then StatusChanged.
        /// </summary>
        private void UpdateState()
        {
            DeviceModelConnectionState state = DeviceDataConnectionState;
            _state = StateText(state);
            RaisePropertyChanged(string.Empty);
            StatusChanged?.Invoke(this, state);
        }

        private static string StateText(DeviceModelConnectionState state)
        {
            switch (state)
            {
                case DeviceModelConnectionState.Connecting:
                    return Properties.Resources.Connecting;
                case DeviceModelConnectionState.Connected:
                    return Properties.Resources.Operational;
                case DeviceModelConnectionState.Disconnecting:
                    return Properties.Resources.Disconnecting;
                case DeviceModelConnectionState.ConnectionRefused:
                    return Properties.Resources.ConnectionRefused;
                case DeviceModelConnectionState.Problem:
                    return Properties.Resources.ConnectionProblem;
                case DeviceModelConnectionState.Alarm:
                    return Properties.Resources.AlarmInDevice;
                default:
                    return Properties.Resources.NotConnected;
            }
        }
        #endregion

        #region Errors
        /// <summary>
        /// Brings Errors in line with the device's error values that are set (none when not
        /// connected) and raises AlarmRaisedEvent when the alarm changes. Returns whether it did.
        /// Reads may end on two threads at once, hence the lock.
        /// </summary>
        private bool UpdateErrors(bool connected)
        {
            bool alarm;
            lock (_errorsLock)
            {
                List<IDeviceData> active = connected
                    ? _device.DeviceDataHolders.SelectMany(h => h.Data).Where(d => d.ErrorCode >= 0 && IsSet(d.Value)).ToList()
                    : new List<IDeviceData>();

                foreach (SelectableItem item in Errors.Where(i => !active.Contains((IDeviceData)i.Tag)).ToList())
                {
                    Errors.Remove(item);
                }

                foreach (IDeviceData data in active.Where(d => !Errors.Any(i => i.Tag == d)).ToList())
                {
                    Errors.Add(new SelectableItem(data.Name, null) { Tag = data });
                }

                alarm = Errors.Count > 0;
                if (alarm == _isAlarm)
                {
                    return false;
                }

                _isAlarm = alarm;
            }

            AlarmRaisedEvent?.Invoke(alarm);
            return true;
        }

        /// <summary>
        /// A switch that is on, or a number other than 0.
        /// </summary>
        private static bool IsSet(object value)
        {
            if (value is bool on)
            {
                return on;
            }

            return value is IConvertible && !(value is string) && Convert.ToDouble(value, CultureInfo.InvariantCulture) != 0;
        }
        #endregion

        #region Filters
        /// <summary>
        /// Builds the filters from the events dictionary of the device's event history order (the
        /// Type element of the memory read order 0x42). The item for all events is always there,
        /// also for a device without that order, since the history selects it before each
        /// download.
        /// </summary>
        private void UpdateFilters()
        {
            Dictionary<int, string> events = EventsDictionary() ?? new Dictionary<int, string>();

            if (Filters.Count == events.Count + 1
                && events.All(e => Filters.Any(f => !f.AllValues && f.ValueToCompare == e.Key && f.Value == e.Value)))
            {
                return;
            }

            foreach (FilterItem filter in Filters)
            {
                filter.PropertyChanged -= Filter_PropertyChanged;
            }
            Filters.Clear();

            Filters.Add(new FilterItem(Properties.Resources.AllEvents));
            foreach (KeyValuePair<int, string> e in events.OrderBy(e => e.Key))
            {
                // An event text may be "label;bit#...;...#alternative"; the label names the item.
                Filters.Add(new FilterItem(e.Value.Split(';')[0], e.Value, e.Key));
            }

            foreach (FilterItem filter in Filters)
            {
                filter.PropertyChanged += Filter_PropertyChanged;
            }
        }

        private Dictionary<int, string> EventsDictionary()
        {
            IDeviceDataHolder holder = _device.DeviceDataHolders.FirstOrDefault(h =>
                h is IDeviceDataOrderHolder order
                && order.TypeOrder == OrderType.MemoryRead
                && order.OrderNumber == EventsOrderNumber);
            if (holder == null)
            {
                return null;
            }

            IOrderDeviceData type = holder.Data.OfType<IOrderDeviceData>().FirstOrDefault(d => d.ElementType == RecordElementType.Type);
            return type == null ? null : type.ValuesDictionary;
        }

        /// <summary>
        /// Selecting the item for all events clears the others, selecting an event clears the
        /// item for all events, and clearing the last selected item selects the item for all
        /// events again. Then FiltersChangedEvent carries the selected items.
        /// </summary>
        private void Filter_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (_updatingFilters || e.PropertyName != nameof(FilterItem.IsSelected))
            {
                return;
            }

            FilterItem item = (FilterItem)sender;
            _updatingFilters = true;
            try
            {
                if (item.IsSelected)
                {
                    Filters.Where(f => f != item && (item.AllValues || f.AllValues)).ToList().ForEach(f => f.InternalSelect(false));
                }
                else if (!Filters.Any(f => f.IsSelected))
                {
                    Filters.Where(f => f.AllValues).ToList().ForEach(f => f.InternalSelect(true));
                }
            }
            finally
            {
                _updatingFilters = false;
            }

            FiltersChangedEvent?.Invoke(Filters.Where(f => f.IsSelected).ToList());
        }
        #endregion
    }
}
