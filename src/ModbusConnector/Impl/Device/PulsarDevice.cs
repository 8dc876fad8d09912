/*
 * Talks Modbus to one slave device over a serial RTU line or TCP/IP, using settings from the
 * ConnectionData holder, and mirrors its registers into data holders keyed by InternalId. Run
 * starts a background loop in which InternalConnect opens a master and InitializeDevice reads the
 * InfosData holder, then calls OnConnected to rebuild the holders and do a first read. The loop
 * then polls every DisplayRefreshTime milliseconds until Disconnect signals _keepConnectionSem.
 * Changed writable holders are written back and re-read. Orders run on pool tasks that share the
 * master and take _OrderExecuteSem around battery tests.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Modbus;
using Modbus.Device;
using Modbus.IO;
using Modbus.Serial;
using DeviceConfigurator.Enums;
using DeviceConfigurator.Impl.Data;
using DeviceConfigurator.Interfaces;
using ModbusConnector.Enums;
using ModbusConnector.Impl.Factory;
using ModbusConnector.Interfaces;
using ModbusConnector.Impl.Orders;
using PulsarModbus.Message;

namespace ModbusConnector.Impl.Device
{

    public class PulsarDevice : IPulsarDevice
    {

        /// <summary>
        /// Speeds tried in this order when the SpeedRTU setting is "AUTO"; the first speed at which
        /// InitializeDevice succeeds is kept.
        /// </summary>
        public static int[] baudRates = new[] { 9600, 19200, 38400, 57600, 115200 };
        private IModbusMaster _modbusMaster;
        protected bool _keepConnection;
        /// <summary>
        /// Modbus exception code 2 (illegal data address); PrepareAndReadRegisters takes it to mean
        /// the device rejects the high register range.
        /// </summary>
        public const byte IllegalDataAddress = 2;
        /// <summary>
        /// Set by BreakConnection, read by CheckBreakConnection at fixed points of the connect
        /// sequence, cleared by ResetBreakConnection.
        /// </summary>
        private bool _breakConnection;
        /// <summary>
        /// Backing field for LCDPresent; the setter raises LcdEvent only when this value actually
        /// changes.
        /// </summary>
        private bool _lcdPresent = false;
        private bool _readOnlyLowRegisters;
        /// <summary>
        /// Returns a new list sorted by StartRegister on each call, built under the lock, so
        /// callers may iterate it while holders are added or removed; ReadRegisters relies on this
        /// ascending order.
        /// </summary>
        public IList<IDeviceDataHolder> DeviceDataHolders
        {
            get
            {
                lock (_dataHolderLock)
                {
                    // The cast means every stored holder must be a DeviceDataHolder, otherwise
                    // this getter throws InvalidCastException.
                    return _deviceDataHolders.Values.ToList().OrderBy(h => ((DeviceDataHolder)h).StartRegister).ToList();
                }
            } 
        }
        /// <summary>
        /// Adds, removes and clears take _dataHolderLock; a duplicate InternalId is rejected by
        /// Dictionary.Add.
        /// </summary>
        private Dictionary<Guid, IDeviceDataHolder> _deviceDataHolders = new Dictionary<Guid, IDeviceDataHolder>();
        /// <summary>
        /// Orders keyed in practice by SubType: AddOrderToExecute keeps at most one order per
        /// SubType; the read-only wrapper below is a live view of this collection, so GetOrders
        /// sees later additions.
        /// </summary>
        private ObservableCollection<IOrder> _ordersToExecute = null;
        private ReadOnlyObservableCollection<IOrder> _ordersToExecuteReadOnly = null;
        private object _dataHolderLock = new object();


        /// <summary>
        /// Manual-reset stop signal: Disconnect sets it, the polling loop and both order loops end
        /// when they see it, and InternalDisconnect resets it.
        /// </summary>
        private ManualResetEvent _keepConnectionSem = new ManualResetEvent(false);
        /// <summary>
        /// Manual-reset wake-up for the polling loop, set when a UserData holder or a watched value
        /// changes; the loop re-reads the refresh time and resets it.
        /// </summary>
        private ManualResetEvent _settingsChangedSem = new ManualResetEvent(false);
        /// <summary>
        /// Auto-reset and initially signalled, so it admits one holder at a time: a polling pass
        /// and a battery-test sequence never overlap while each pairs WaitOne with Set.
        /// </summary>
        private readonly EventWaitHandle _OrderExecuteSem = new AutoResetEvent(true);



        /// <summary>
        /// One-shot timer started after a fallback to low registers; its Tick handler stops it, so
        /// each fallback schedules a single later attempt at the high registers.
        /// </summary>
        private DispatcherTimer _dispatcherTimer = new DispatcherTimer();



        public event DeviceStatusEvent StatusChanged;
        public event EventHandler Response;
        public event DeviceLogLine LogLineEvent;
        public event LCDEvent LcdEvent;

        /// <summary>
        /// The state is assigned directly rather than through SetConnectionState, so no
        /// StatusChanged event is raised during construction.
        /// </summary>
        public PulsarDevice(CreateDeviceType createType = CreateDeviceType.OldType)
        {
            _ordersToExecute = new ObservableCollection<IOrder>();
            _ordersToExecuteReadOnly = new ReadOnlyObservableCollection<IOrder>(_ordersToExecute);
            ConnectionState = DeviceConnectionState.notConnected;
            CreateDeviceType = createType;
            // Starts as present; PrepareAndReadRegisters sets it false when the high registers are
            // refused.
            LCDPresent = true;

            _dispatcherTimer.Tick += _dispatcherTimer_Tick;
        }

        public PulsarDeviceType DeviceType { get; private set; }

        public DeviceConnectionState ConnectionState { get; private set; }

        public CreateDeviceType CreateDeviceType { get; set; }

        /// <summary>
        /// Set by InitializeDevice: true when the InfosData holder starts at register 0 and the
        /// type is read from the device.
        /// </summary>
        public bool IsOldDeviceType { get; private set; }

        /// <summary>
        /// Cleared at the start of every InternalConnect and set only when a TCP connect fails with
        /// ConnectionRefused.
        /// </summary>
        public bool IsConnectionRefused { get; private set; }

        /// <summary>
        /// Linear search under the lock returning the first holder of the given type; a missing
        /// type throws KeyNotFoundException.
        /// </summary>
        public IDeviceDataHolder DataHolder(DeviceDataHolderType dataHolderType)
        {
            lock (_dataHolderLock)
            {
                // User holders can occur more than once, so asking for one by type is rejected
                // outright instead of returning an arbitrary match.
                if (dataHolderType == DeviceDataHolderType.User)
                    throw new KeyNotFoundException(string.Format("Data holder with type {0} exists more than once", dataHolderType));


                var holder = _deviceDataHolders.Values.FirstOrDefault(d => d.HolderDataType == dataHolderType);
                if (holder == null)
                    throw new KeyNotFoundException(string.Format("Data holder with type {0} not exist", dataHolderType));

                return holder;
            }
        }

        /// <summary>
        /// Lookup by InternalId; an unknown id throws KeyNotFoundException rather than returning
        /// null.
        /// </summary>
        private IDeviceDataHolder DataHolder(Guid holderId)
        {
            IDeviceDataHolder dataHolder = null;
            if (!_deviceDataHolders.TryGetValue(holderId, out dataHolder))
                throw new KeyNotFoundException(string.Format("Data holder with type {0} not exists", holderId));
            return dataHolder;
        }

        IDeviceDataHolder IPulsarDevice.DataHolder(Guid holderId)
        {
            return DataHolder(holderId);
        }

        public void ClearDataHolders()
        {
            lock (_dataHolderLock)
            {
                _deviceDataHolders.Clear();
            }
        }

        /// <summary>
        /// For every non-User holder passed in, each item's Value is copied onto the first item of
        /// the same DataType found in this device's holders (in start-register order); items with
        /// no match are skipped.
        /// </summary>
        public void UpdateSystemDataHolders(IList<IDeviceDataHolder> holders)
        {
            // User holders are skipped entirely, so only system data is copied across.
            holders.Where(h => h.HolderDataType != DeviceDataHolderType.User).ToList().ForEach(s =>
            {
                s.Data.ToList().ForEach(sd =>
                {
                    var destHldr = DataByType(sd.DataType);
                    if (destHldr != null)
                    {
                        // Removed first, so repeated calls keep one handler per item.
                        destHldr.ValueChanged -= RefreshTimeData_ValueChanged;
                        destHldr.ValueChanged += RefreshTimeData_ValueChanged;
                        destHldr.Value = sd.Value;
                    }
                });
            });
        }

        /// <summary>
        /// On a duplicate InternalId, Dictionary.Add throws before the handler is attached, so a
        /// rejected holder is never subscribed; the exception is logged and rethrown to the caller.
        /// </summary>
        public void AddDataHolder(IDeviceDataHolder dataHolder)
        {
            lock (_dataHolderLock)
            {
                try
                {
                    _deviceDataHolders.Add(dataHolder.InternalId, dataHolder);
                    dataHolder.DataChanged += DataHolder_DataChanged;
                }
                catch (Exception e)
                {
                    Console.WriteLine("DeviceData already added {0}", dataHolder.InternalId);
                    throw;
                }
            }
        }

        /// <summary>
        /// Reacts to a change raised by a holder: nothing is written while disconnected; UserData
        /// changes wake the polling loop; writable holders are sent to the device at once and then
        /// re-read.
        /// </summary>
        private void DataHolder_DataChanged(IDeviceDataHolder sender, IDeviceData value)
        {
            var holder = sender as DeviceDataHolder;
            // Writes are dropped rather than queued, so a change made while disconnected never
            // reaches the device.
            if (!IsConnected)
            {
                if(GlobalSettings.Instance.ErrorLogsOn)
                    Console.WriteLine($"Warning !!! Attempting to write to closed Device. Holder_DataChanged {holder}");
                return;
            }
            // Diagnostic output only: a positive time correction is logged in hex together with
            // its distance from 4294967295.
            if (GlobalSettings.Instance.DataLogsOn && sender.HolderDataType == DeviceDataHolderType.TimeCorrectionData)
            {
                var correction = Convert.ToInt64(value.Value);
                if (correction > 0)
                {
                    if (correction == 4294967295)
                    {
                        Console.WriteLine("X");
                    }
                    Console.WriteLine($"DeviceDataHolder type: {sender.HolderDataType} data changed {value} X:{correction.ToString("X")} diff:{Math.Abs(4294967295 - correction)}");
                }
            }

            if (sender.HolderDataType == DeviceDataHolderType.UserData)
                _settingsChangedSem.Set();

            // IsInput holders are the ones ReadRegisters reads as holding registers, and they are
            // written with the same start register here.
            if (holder.IsInput && holder.StartRegister >= 0)
            {
                // The write runs synchronously on the thread that raised DataChanged, so a Modbus
                // failure surfaces to that caller.
                WriteRegisters(Convert.ToByte(DataHolder(DeviceDataHolderType.ConnectionData).DeviceDataWithType(DeviceDataType.DevAddress).Value), new List<DeviceDataHolder>() {holder}, _modbusMaster);
                // The re-read runs on a pool task, so DataChanged returns before fresh values
                // arrive; SetDataUpdated runs only after the whole read finishes.
                Task.Run(() =>
                {
                    PrepareAndReadRegisters();
                    holder.SetDataUpdated();
                });
            }

            if (GlobalSettings.Instance.HolderLogsOn)
                Console.WriteLine($"Device Holder_DataChanged {holder}");
        }

        /// <summary>
        /// Scans holders in start-register order and returns the first item of the requested type,
        /// or null when no holder has one.
        /// </summary>
        public IDeviceData DataByType(DeviceDataType dataType)
        {
            IDeviceData holder = null;
            foreach (var d in DeviceDataHolders)
            {
                var received = d.Data.Where(x => x.DataType == dataType).FirstOrDefault();
                if (received != null)
                {
                    holder = received;
                    break;
                }

            }
            return holder;
        }

        /// <summary>
        /// Re-enables the high-register attempt for the next poll; stopping here makes the timer
        /// fire once per start.
        /// </summary>
        void _dispatcherTimer_Tick(object sender, EventArgs e)
        {
            TryToReadHiRegisters = true;
            _dispatcherTimer.Stop();
        }

        /// <summary>
        /// Reads every register; on slave exception code 2 it drops to low registers only and
        /// schedules a retry. Trace: first pass reads all, device answers code 2, low-only read
        /// follows; 3 s later the tick sets TryToReadHiRegisters, the next pass reads all again
        /// and, on success, clears ReadOnlyLowRegisters and sets LCDPresent.
        /// </summary>
        private void PrepareAndReadRegisters(bool writeToConsole = true)
        {
            try
            {
                ReadAllRegisters(TryToReadHiRegisters, writeToConsole);
                // LCDPresent is restored only once a pass has read outside low-only mode.
                if (!ReadOnlyLowRegisters)
                    LCDPresent = true;
            }
            catch (SlaveException e)
            {
                // Any other slave exception code ends the connection; non-slave exceptions are not
                // caught here and reach the caller.
                if (e.SlaveExceptionCode == IllegalDataAddress)
                {
                    ReadOnlyLowRegisters = true;
                    TryToReadHiRegisters = false;
                    LCDPresent = false;
                    // Runs inside the catch block, so an exception from this low-only read leaves
                    // the method.
                    ReadAllRegisters(false, writeToConsole);

                    // Three-second delay before the next attempt at the high registers.
                    _dispatcherTimer.Interval = new TimeSpan(0, 0, 3);
                    _dispatcherTimer.Start();
                }
                else
                    InternalDisconnect();
            }
        }

        /// <summary>
        /// One poll: applies retry settings, reads the holders flagged not IsInput, then, if
        /// settings may change, the IsInput holders, and finally raises Response.
        /// </summary>
        private void ReadAllRegisters(bool tryToReadHiRegisters, bool writeToConsole = true)
        {
            const ushort startAddress = 0;
            var connectionHolder = DataHolder(DeviceDataHolderType.ConnectionData);

            // Settings are re-read on every pass, so edits to retry count or transmission break
            // apply from the next poll; non-numeric text throws FormatException.
            var retryCount = int.Parse(connectionHolder.DeviceDataWithType(DeviceDataType.RetryCount).StringValue());
            _modbusMaster.Transport.Retries = retryCount;

            var transmissionBreak = Convert.ToInt32(connectionHolder.DeviceDataWithType(DeviceDataType.TransmissionBreak).Value);
            _modbusMaster.Transport.WaitToRetryMilliseconds = transmissionBreak;
            var slaveAddress = Convert.ToByte(connectionHolder.DeviceDataWithType(DeviceDataType.DevAddress).Value);

            // First block: the holders not flagged IsInput, filtered by the current high/low mode.
            IList<DeviceDataHolder> dataHolders = PrepareDataHolders(inputRegister: false, tryToReadHiRegisters: tryToReadHiRegisters);

            if (GlobalSettings.Instance.RegisterReadLogsOn)
            {
                Console.WriteLine("ReadOnlyLowRegisters is {0} tryToReadHiRegisters {1}",
                    ReadOnlyLowRegisters, tryToReadHiRegisters);

                ushort numInputs = 0;
                dataHolders.ToList().ForEach(h => { numInputs += h.RegistersCount; });
                Console.WriteLine("ReadAllRegisters => Reading {0} registers from start address = {1} for id {2} ",
                    numInputs, startAddress, slaveAddress);
            }
            ReadRegisters(slaveAddress, dataHolders, _modbusMaster);

            // Reaching this line means a read that included high registers succeeded, so low-only
            // mode ends.
            if (ReadOnlyLowRegisters && tryToReadHiRegisters)
                ReadOnlyLowRegisters = false;

            if (writeToConsole && GlobalSettings.Instance.RegisterReadLogsOn)
                dataHolders.ToList().ForEach(h =>
                {
                    // Holders starting at register 0 are left out of this log.
                    if (h.StartRegister > 0)
                    {
                        Console.WriteLine(h);
                        h.Data.ToList().ForEach(d =>
                        {
                            Console.WriteLine(d);
                        });
                    }
                });

            // A device without a CanChangeSettings item is treated as allowing settings, so the
            // second block is read.
            bool canChangeSettings = true;
            var canChangeSettingsData = DataByType(DeviceDataType.CanChangeSettings);
            if (canChangeSettingsData != null)
                canChangeSettings = Convert.ToBoolean(canChangeSettingsData.Value);

            if (canChangeSettings)
            {
                // Passing true means IsInput holders are never filtered by IsHigh, even in
                // low-only mode.
                dataHolders = PrepareDataHolders(inputRegister: true, tryToReadHiRegisters: true);

                ReadRegisters(slaveAddress, dataHolders, _modbusMaster);
            }

            // Raised after every completed poll, including polls started by writes and battery
            // tests.
            if(Response != null)
                Response(this, EventArgs.Empty);
        }

        /// <summary>
        /// Selects holders of the requested kind that have a register address (StartRegister &gt;=
        /// 0), keeping the ascending start-register order ReadRegisters depends on.
        /// </summary>
        private IList<DeviceDataHolder> PrepareDataHolders(bool inputRegister, bool tryToReadHiRegisters)
        {
            // Low-only filtering applies only when the device is in low-only mode and no high
            // attempt was requested; e.g. ReadOnlyLowRegisters true with try false keeps only
            // holders whose IsHigh is false, any other combination keeps all.
            bool readOnlyLowRegisters = ReadOnlyLowRegisters && !tryToReadHiRegisters ;

            IList<DeviceDataHolder> dataHolders = new List<DeviceDataHolder>();

            DeviceDataHolders.ToList().ForEach(h =>
            {
                var pulsarDataHolder = (h as DeviceDataHolder);
                if (h.IsInput == inputRegister && pulsarDataHolder.StartRegister >= 0 )
                {
                    if ((readOnlyLowRegisters && pulsarDataHolder.IsHigh == false) || !readOnlyLowRegisters)
                        dataHolders.Add(pulsarDataHolder);
                }
            });
            return dataHolders;
        }
        /// <summary>
        /// Issues one Modbus read spanning from the first holder's start to the last holder's end,
        /// gaps included, then lets each holder parse its part of the block.
        /// </summary>
        private void ReadRegisters(byte slaveAddress, IList<DeviceDataHolder> dataHolders, IModbusMaster master)
        {
            if (dataHolders.Count == 0)
            {
                if (GlobalSettings.Instance.ErrorLogsOn)
                    Console.WriteLine($"Warning !!! No dataholders to read. Slave {slaveAddress}");
                return;
            }

            ushort[] inputs;
            // Example: holders at 0 with 10 registers and at 20 with 4 give 20 + 4 - 0 = 24
            // registers read from address 0; the list must be sorted or this span is wrong.
            var numInputs = (ushort)(dataHolders.Last().StartRegister + dataHolders.Last().RegistersCount - dataHolders.First().StartRegister);
            if (numInputs == 0)
            {
                if (GlobalSettings.Instance.ErrorLogsOn)
                    Console.WriteLine($"Warning !!! Attempting to read empty dataholders.slave {slaveAddress}");
                return;
            }
            // The first holder fixes both the start address and which Modbus function is used for
            // the whole block.
            var startAddress = (ushort)dataHolders.FirstOrDefault().StartRegister;
            var inputRegister = dataHolders.FirstOrDefault().IsInput;
            // Holders not flagged IsInput are read with Read Input Registers, flagged ones with
            // Read Holding Registers, the same registers WriteRegisters writes.
            if (!inputRegister)
            {
                inputs = master.ReadInputRegisters(slaveAddress, startAddress, numInputs);
            }
            else
            {
                inputs = master.ReadHoldingRegisters(slaveAddress, startAddress, numInputs);
            }


            if (inputs != null)
            {
                int offset = 0;
                dataHolders.ToList().ForEach(h =>
                {
                    // ParseData returns the offset where the next holder starts, so the offset is
                    // threaded through the holders in list order.
                    offset = h.ParseData(inputs, startAddress, offset);
                });
            }
        }

        /// <summary>
        /// Concatenates every holder's register values in list order and sends them in one Write
        /// Multiple Registers request at the first holder's start, so the holders are written as
        /// one contiguous run.
        /// </summary>
        private static void WriteRegisters(byte slaveAddress, IList<DeviceDataHolder> dataHolders, IModbusMaster master)
        {
            // A holder without a register address is rejected before any traffic.
            if (dataHolders.First().StartRegister < 0)
                throw new ArgumentOutOfRangeException(
                    $"Cannot write register if start is < 0 {dataHolders.First().Name}");

            ushort numInputs = 0;
            var inputs = new ushort[0];
            dataHolders.ToList().ForEach(h =>
            {
                numInputs += h.RegistersCount;
                inputs = inputs.Concat(h.GetRegisterValues()).ToArray();
            });

            // An empty value set throws instead of sending a request with no registers.
            if (inputs.Count() == 0)
                throw new ArgumentOutOfRangeException("Cannot write empty input !!!");

            var startAddress = (ushort)dataHolders.First().StartRegister;
            try
            {
                master.WriteMultipleRegisters(slaveAddress, startAddress, inputs);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Runs at least once; after a runtime failure it keeps reconnecting while
        /// ConnectionProblem stays true, which only a successful OnConnected or a break request
        /// clears.
        /// </summary>
        private void InternalRunMode(bool init)
        {
            while (ConnectionProblem || init)
            {
                init = false;
                try
                {
                    var connectionOk = InternalRun();
                    // InternalRun always returns false, so the loop ends here unless a previous
                    // failure left ConnectionProblem set.
                    if (!connectionOk && !ConnectionProblem)
                    {
                        break;
                    }
                }
                catch (BreakConnectionException breakConnection)
                {
                    InvokeLogLineEvent(breakConnection.Message, DiagnosticEventType.Info);
                    InternalDisconnect();
                    break;
                }
                catch (Exception ex)
                {
                    // A failure caused by BreakConnection closing the master is not treated as a
                    // connection problem, so no reconnect follows.
                    if (_breakConnection == false)
                    {
                        InvokeLogLineEvent(ex.Message, DiagnosticEventType.Error);
                        ConnectionProblem = true;
                        // Paused orders wait in PauseIfSet until InternalRun resumes them at the
                        // start of each poll after reconnecting.
                        _ordersToExecute.ToList().ForEach(o => o.SetPaused());
                        Thread.Sleep(100);
                        // The failure may have happened between WaitOne and Set in InternalRun;
                        // setting it here keeps the semaphore from staying taken for the next run
                        // and for order tasks.
                        _OrderExecuteSem.Set();
                    }
                    else
                        ConnectionProblem = false;
                    InternalDisconnect();
                    IsRunning = false;
                }
            }
            // Clears a break request that arrived after the last CheckBreakConnection, so the next
            // Run starts clean.
            ResetBreakConnection();
        }

        /// <summary>
        /// Connects, then polls: each pass resumes orders, reads all registers while holding
        /// _OrderExecuteSem, and waits up to refreshTime ms. A stop signal ends the loop, a
        /// settings change re-reads the refresh time, and a timeout just polls again.
        /// </summary>
        private bool InternalRun()
        {
            if (InternalConnect())
            {
                var refreshHolder = DataHolder(DeviceDataHolderType.ConnectionData).
                    DeviceDataWithType(DeviceDataType.DisplayRefreshTime);
                // Changes to the refresh time wake the wait below; InternalDisconnect removes this
                // handler again.
                refreshHolder.ValueChanged += RefreshTimeData_ValueChanged;

                // Milliseconds; e.g. 1000 gives one poll roughly every second plus the read time.
                var refreshTime = Convert.ToInt32(refreshHolder.Value);

                var running = true;
                IsRunning = true;
                var isFirstTime = true;
                do
                {
                    _ordersToExecute.ToList().ForEach(o => o.SetResumed());
                    // Blocks while a battery test holds the semaphore; an exception from the read
                    // skips the Set below and is handled in InternalRunMode.
                    _OrderExecuteSem.WaitOne();
                    PrepareAndReadRegisters(isFirstTime);
                    _OrderExecuteSem.Set();
                    isFirstTime = false;

                    // WaitAny reports the lowest signalled index, so a stop request wins over a
                    // simultaneous settings change; a timeout falls through the switch and the
                    // loop polls again.
                    switch (WaitHandle.WaitAny(new[] { _keepConnectionSem, _settingsChangedSem }, refreshTime))
                    {
                        case 0:
                            running = false;
                            break;
                        case 1:
                            refreshTime = Convert.ToInt32(refreshHolder.Value);
                            // The event is manual-reset, so without this reset every later wait
                            // would return at once.
                            _settingsChangedSem.Reset();
                            break;

                    }
                } while (running);
                // Reached only after a stop request, so the loop's own cleanup disconnects.
                IsRunning = false;
                InternalDisconnect();
            }
            // Reported even when InternalConnect failed, so listeners always see notConnected when
            // this returns.
            SetConnectionState(DeviceConnectionState.notConnected);
            return false;
        }

        /// <summary>
        /// Shared by refresh-time and system data items: any value change just wakes the polling
        /// loop.
        /// </summary>
        private void RefreshTimeData_ValueChanged(IDeviceData sender, string value)
        {
            _settingsChangedSem.Set();
        }

        public bool IsConnected { get; protected set; }

        public bool IsRunning { get; protected set; }

        /// <summary>
        /// Set after a runtime failure in InternalRunMode; cleared by OnConnected or by a break
        /// request.
        /// </summary>
        public bool ConnectionProblem { get; private set; }

        /// <summary>
        /// Connects on a pool task without starting the polling loop; the result is discarded.
        /// </summary>
        public void Connect()
        {
            Task.Run(() => InternalConnect());
        }

        /// <summary>
        /// The check runs on the pool task, so a device that is running, connecting or connected
        /// ignores the call.
        /// </summary>
        public void Run()
        {
            Task.Run(() => {
                if (!IsRunning && ConnectionState == DeviceConnectionState.notConnected)
                    InternalRunMode(true);
            });
        }
        // Zakańczanie pracy ze slektowanym urządzeniem.
        public void BreakConnection()
        {
            // The flag makes the next CheckBreakConnection throw, and closing the master makes a
            // read or connect in progress fail so that check is reached.
            _breakConnection = true;
            CloseMaster();
        }

        /// <summary>
        /// Closes and disposes the transport, then the master, and clears the field; with no master
        /// it does nothing.
        /// </summary>
        private void CloseMaster()
        {
            // Taken once: a break closes the master while the connection thread, woken by that,
            // may close it too.
            var master = _modbusMaster;
            if (master != null)
            {
                if (master.Transport != null)
                {
                    master.Transport.Close();
                    master.Transport.Dispose();
                }
                master.Dispose();
                _modbusMaster = null;
            }

                
        }

        /// <summary>
        /// On a requested break it reports notConnected, clears the flag and the problem state, and
        /// throws BreakConnectionException to unwind the connect sequence.
        /// </summary>
        private void CheckBreakConnection()
        {
            if (_breakConnection)
            {
                ConnectionProblem = false;
                SetConnectionState(DeviceConnectionState.notConnected);
                ResetBreakConnection();
                throw new BreakConnectionException();
            }
        }

        private void ResetBreakConnection()
        {
            _breakConnection = false;
        }

        /// <summary>
        /// While not yet connected (e.g. still connecting) this acts as a break; once connected it
        /// signals the polling and order loops, which end and disconnect on their own.
        /// </summary>
        public void Disconnect()
        {
                if (IsConnected == false)
                {
                    BreakConnection();
                
                    return;
                }

                _keepConnectionSem.Set();
        }

        /// <summary>
        /// Na wyjściu zawsze kończymy połączenie z panelem.
        /// </summary>
        private void InternalDisconnect()
        {
            Console.WriteLine(string.Format("Disconnecting device {0}", DeviceType));
            // Works only while connected, so a second call after the first does nothing; an
            // unsupported connection type throws before the master is closed.
            if (IsConnected)
            {
                SetConnectionState(DeviceConnectionState.Disconnecting);
                var connectionType = (PulsarDeviceConnectionType)DataHolder((DeviceDataHolderType.ConnectionData)).DeviceDataWithType(DeviceDataType.ConnectionType).Value;
                switch (connectionType)
                {
                    case PulsarDeviceConnectionType.RTU:
                        break;
                    case PulsarDeviceConnectionType.TCPIP:
                        var addressHolder = DataHolder((DeviceDataHolderType.ConnectionData)).DeviceDataWithType(DeviceDataType.AddressTCP);
                        Console.WriteLine("Closing connection to  " + addressHolder.StringValue());
                        break;
                    default:
                        throw new ArgumentException("Nie obsługiwany typ połączenia " + connectionType);
                }
                // Closing the master also unblocks any order task waiting on a Modbus reply.
                CloseMaster();
            
                // Mirrors the subscription made in InternalRun, so reconnects do not stack
                // handlers on the refresh-time item.
                DataHolder((DeviceDataHolderType.ConnectionData)).DeviceDataWithType(DeviceDataType.DisplayRefreshTime).ValueChanged -= RefreshTimeData_ValueChanged;

                IsConnected = false;
                SetConnectionState(DeviceConnectionState.notConnected);
                // Both events are cleared so the next run does not stop or wake immediately.
                _keepConnectionSem.Reset();
                _settingsChangedSem.Reset();
                ResetBreakConnection();
            }
        }

        /// <summary>
        /// Read from the ConnectionData holder on each access, so a changed setting applies to the
        /// next connect.
        /// </summary>
        private PulsarDeviceConnectionType ConnectionType
        {
            get
            {
                return (PulsarDeviceConnectionType)DataHolder(DeviceDataHolderType.ConnectionData).DeviceDataWithType(DeviceDataType.ConnectionType).Value;
            }
        }

   
        /// <summary>
        /// Raises LcdEvent only when the value flips, so repeated assignments of the same value are
        /// silent.
        /// </summary>
        public bool LCDPresent
        {
            get { return _lcdPresent; }
            private set
            {
                if (_lcdPresent != value)
                {
                    _lcdPresent = value;
                    if (LcdEvent != null)
                        LcdEvent(this, _lcdPresent);
                }
            }
        }

        /// <summary>
        /// Entering low-only mode resets the high holders, so their previous values are not left
        /// showing as current.
        /// </summary>
        public bool ReadOnlyLowRegisters
        {
            get { return _readOnlyLowRegisters; }
            set
            {
                _readOnlyLowRegisters = value;
                if (_readOnlyLowRegisters)
                    ResetHiRegisters();
            }
        }

        /// <summary>
        /// False by default; set by the timer tick and cleared when the device rejects the high
        /// registers.
        /// </summary>
        private bool TryToReadHiRegisters { get; set; }

        /// <summary>
        /// Czy urządzenie dostępne. W przypadku przerwania procesu łączenia na żądanie zwraca false
        /// </summary>
        private bool InternalConnect()
        {
            // RTU: on a failure other than a break, swaps the InfosData holder for the OldType
            // layout and tries once more; a second failure propagates. TCP handles its own
            // failures. Success is judged by IsConnected, which only OnConnected sets.
            IsConnectionRefused = false;
            SetConnectionState(DeviceConnectionState.Connecting);

            switch (ConnectionType)
            {
                case PulsarDeviceConnectionType.RTU:

                    try
                    {
                        ConnectWithRTU();
                    }
                    catch (Exception e)
                    {
                        // A requested break is not retried; false reports that no connection was
                        // made.
                        if (e is BreakConnectionException)
                            return false;
                        
                            SetConnectionState(DeviceConnectionState.Connecting);
                            var infoHolder = DataHolder(DeviceDataHolderType.InfosData);
                            lock (_dataHolderLock)
                            {
                                _deviceDataHolders.Remove(infoHolder.InternalId);
                            }
                            // The info holder is removed under the lock first, then the factory is
                            // asked to fill the InfosData holder with the OldType layout before
                            // the second attempt.
                            PulsarDeviceFactory.Instance().FillDataHolderType(this, DeviceDataHolderType.InfosData,
                                CreateDeviceType.OldType);
                            ConnectWithRTU();
                    }

                    break;
                case PulsarDeviceConnectionType.TCPIP:
                    InternalConnectWithTcpIp();
                    break;
                default:
                    throw new ArgumentException("Nie obsługiwany typ połączenia " + ConnectionType);
            }
            //jeżeli użytkownik zażądał rozłączenia zwraca false
            return IsConnected;
        }

        /// <summary>
        /// Resets every item of the high holders not flagged IsInput; each item's failure is logged
        /// and skipped so the rest are still reset.
        /// </summary>
        private void ResetHiRegisters()
        {
            try
            {
                DeviceDataHolders.ToList().ForEach(h =>
                {
                    DeviceDataHolder holder = (h as DeviceDataHolder);
                    if (holder.StartRegister >= 0 && holder.IsHigh && !holder.IsInput)
                    {
                        holder.Data.ToList().ForEach(d =>
                        {
                            try
                            {
                                d.ResetValue();
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine(e.StackTrace);
                            }
                        });
                    }
                });
            }
            catch (Exception e)
            {
                Console.WriteLine(e.StackTrace);
            }
        }

        /// <summary>
        /// Removes every holder except UserData and InfosData, so the factory can rebuild the rest
        /// for the connected device.
        /// </summary>
        private void DropVolatileDataHolders()
        {
            lock (_dataHolderLock)
            {
                // The matches are copied with ToList before removal, since a dictionary cannot be
                // changed while it is enumerated.
                foreach (var key in _deviceDataHolders.Where(d => (d.Value.HolderDataType != DeviceDataHolderType.UserData && 
                d.Value.HolderDataType != DeviceDataHolderType.InfosData)).ToList())
                {
                    _deviceDataHolders.Remove(key.Key);
                }
            }

        }

        /// <summary>
        /// Replaces the InfosData holder with the layout for the given type; the old holder must
        /// exist, or DataHolder throws first.
        /// </summary>
        private void RefillWithDataHolder(CreateDeviceType type)
        {
            var infoHolder = DataHolder(DeviceDataHolderType.InfosData);
            lock (_dataHolderLock)
            {
                _deviceDataHolders.Remove(infoHolder.InternalId);
            }
            PulsarDeviceFactory.Instance().FillDataHolderType(this, DeviceDataHolderType.InfosData, type);
        }

        public void Reconnect()
        {
        }

        /// <summary>
        /// Called at the end of InitializeDevice on both RTU and TCP paths; IsConnected is set
        /// before the holders are rebuilt so later holder changes reach the device.
        /// </summary>
        private void OnConnected()
        {
            ConnectionProblem = false;
            IsConnected = true;
            DropVolatileDataHolders();
            PulsarDeviceFactory.Instance().FillWithDataHolders(this);
            // The first full read happens before Connected is announced, so StatusChanged
            // listeners see filled values.
            PrepareAndReadRegisters();
            SetConnectionState(DeviceConnectionState.Connected);
            Console.WriteLine("### Connected ==> ");
        }

        /// <summary>
        /// Every state change raises StatusChanged unless withEvent is false.
        /// </summary>
        private void SetConnectionState(DeviceConnectionState state, bool withEvent = true)
        {
            ConnectionState = state;
            if (withEvent)
            {
                if (StatusChanged != null)
                    StatusChanged(this, ConnectionState);
            }
        }

        /// <summary>
        /// Tries Modbus TCP framing first. A socket error ends the attempt, recording a refused
        /// connection. An IOException switches to the OldType info layout and retries with
        /// RTU-over-TCP framing; if that also fails, the EN54C layout is filled and the attempt
        /// ends.
        /// </summary>
        private void InternalConnectWithTcpIp()
        {
            try
            {
                ConnectWithTcp(new ModbusIpFrameBuilder());
            }
            catch (SocketException error)
            {
                if (error.SocketErrorCode == SocketError.ConnectionRefused)
                {
                    Console.WriteLine("Connection refused");
                    IsConnectionRefused = true;
                }
                // Break checks inside these catch blocks throw BreakConnectionException out of the
                // method, since sibling catch blocks do not catch exceptions thrown from a catch.
                CloseMaster();
                CheckBreakConnection();
                SetConnectionState(DeviceConnectionState.notConnected);
            }
            catch (IOException error)
            {
                Console.WriteLine(error.StackTrace);
                CloseMaster();
                CheckBreakConnection();
                SetConnectionState(DeviceConnectionState.Connecting);
                // The RTU-over-TCP retry reads the info registers with the OldType layout.
                RefillWithDataHolder(CreateDeviceType.OldType);
                try
                {
                    ConnectWithTcp(new ModbusRTUOverTcpFrameBuilder());
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.StackTrace);
                    // After both framings fail, the info holder is left in the EN54C layout for
                    // the next attempt.
                    RefillWithDataHolder(CreateDeviceType.EN54C);
                    CloseMaster();
                    CheckBreakConnection();
                    SetConnectionState(DeviceConnectionState.notConnected);
                }
            }

            catch (BreakConnectionException e)
            {
                // Handles a break raised during the first attempt, before any fallback.
                Console.WriteLine(e.StackTrace);
                CloseMaster();
                SetConnectionState(DeviceConnectionState.notConnected);
            }
            catch (Exception e)
            {

                Console.WriteLine(e.StackTrace);
                CloseMaster();
                CheckBreakConnection();
                SetConnectionState(DeviceConnectionState.notConnected);
            }
        }

        /// <summary>
        /// Parses address and port from the settings (bad text throws FormatException), connects
        /// with one-second socket timeouts and initializes the device; any failure throws, success
        /// returns true.
        /// </summary>
        protected bool ConnectWithTcp(IModbusFrameBuilder frameBuilder)
        {
            var connectionHolder = DataHolder(DeviceDataHolderType.ConnectionData);
            var ipAddress = IPAddress.Parse(connectionHolder.DeviceDataWithType(DeviceDataType.AddressTCP).StringValue());
            int port = int.Parse(connectionHolder.DeviceDataWithType(DeviceDataType.PortTCP).StringValue());

            TcpClient client = null;

            CheckBreakConnection();
            client = new TcpClient();
            // The master is stored before Connect, so CloseMaster from BreakConnection can reach
            // this client while it connects.
            _modbusMaster = ModbusIpMaster.CreateIp(client, frameBuilder );
            _modbusMaster.Transport.SlaveBusyUsesRetryCount = true;
            client.ReceiveTimeout = 1000;
            client.SendTimeout = 1000;
            client.Connect(ipAddress.ToString(), port);
            CheckBreakConnection();
            var devAddress = Convert.ToByte(connectionHolder.DeviceDataWithType(DeviceDataType.DevAddress).Value);
            Console.WriteLine("Initialization: Reading registers with TCP/IP on " + ipAddress.ToString() + " for id " + devAddress);
            // Sets the answer-time timeouts on the transport and ends by calling OnConnected.
            InitializeDevice(connectionHolder);
            return true;

        }

        /// <summary>
        /// Success is read from the _modbusMaster field that ConnectWithPort sets, not from
        /// FindDevice's return value.
        /// </summary>
        protected bool ConnectWithRTU()
        {
            FindDevice();
            return _modbusMaster != null;
        }

        /// <summary>
        /// With "AUTO", every port from SerialPort.GetPortNames is tried in order until one
        /// answers; otherwise only the named port. Returns null when nothing answers.
        /// </summary>
        protected IModbusMaster FindDevice()
        {
            //find an RTU device on serial
            IModbusMaster master = null;
            var connectionHolder = DataHolder(DeviceDataHolderType.ConnectionData);
            var portName = connectionHolder.DeviceDataWithType(DeviceDataType.PortRTU).StringValue();
            if (portName.CompareTo("AUTO") == 0)
            {
                var names = SerialPort.GetPortNames();
                foreach (var name in names)
                {
                    try
                    {
                        var port = new SerialPort(name);
                        master = EnumConnectWithPort(port);
                        if (master != null)
                        {
                            Console.WriteLine(string.Format("Znaleziono urządzenie na porcie {0}, baudRate:{1}, parity: {2}",
                                name, port.BaudRate, port.Parity));
                            break;
                        }
                    }
                    catch (UnauthorizedAccessException e)
                    {
                        Console.WriteLine("{0} {1}",
                            "FindDevice", e.Message);
                        // An access-denied port ends the whole scan; other exceptions from a port
                        // also leave the loop, since only this type is caught.
                        throw;
                    }
                }
            }
            else
            {
                var port = new SerialPort(portName);
                master = EnumConnectWithPort(port);
            }
            return master;
        }
     

        /// <summary>
        /// With "AUTO", each speed from baudRates is tried on the same SerialPort, checking for a
        /// break before each; e.g. a device at 38400 times out at 9600 and 19200 and answers on the
        /// third try. Otherwise the configured number is parsed and tried once.
        /// </summary>
        protected IModbusMaster EnumConnectWithPort(SerialPort port)
        {
            IModbusMaster master = null;
            var connectionHolder = DataHolder(DeviceDataHolderType.ConnectionData);
            var baudRateOnHolder = connectionHolder.DeviceDataWithType(DeviceDataType.SpeedRTU).StringValue();
            if (baudRateOnHolder.Equals("AUTO"))
            {
                foreach (var baudRate in baudRates)
                {
                    CheckBreakConnection();
                    master = ConnectWithPort(port, baudRate, connectionHolder);
                    if (master != null)
                    {
                        return master;
                    }
                }
            }
            else
                return ConnectWithPort(port, int.Parse(baudRateOnHolder), connectionHolder);
            return null;
        }

        /// <summary>
        /// Opens the port with 8 data bits and one stop bit, probes the device through
        /// InitializeDevice, and returns the master; a timeout returns null so the caller can try
        /// the next speed.
        /// </summary>
        protected IModbusMaster ConnectWithPort(SerialPort port, int baudRate, IDeviceDataHolder connectionHolder)
        {
            CheckBreakConnection();
            var baudRateOnHolder = connectionHolder.DeviceDataWithType(DeviceDataType.SpeedRTU).StringValue();
            var dataBits = 8;

            var parityHolder = connectionHolder.DeviceDataWithType(DeviceDataType.ParityRTU);
            // OddParity maps to Odd, Parity to Even, any other value to None.
            var parity = (ParityType)parityHolder.Value ==
                         ParityType.OddParity
                ? Parity.Odd
                : ((ParityType)parityHolder.Value == ParityType.Parity ? Parity.Even : Parity.None);

            var answer = int.Parse(connectionHolder.DeviceDataWithType(DeviceDataType.AnswerTime).StringValue());

            port.BaudRate = baudRate;
            port.DataBits = dataBits;
            port.Parity = parity;
            port.StopBits = StopBits.One;
            // Short 100 ms timeouts make a wrong speed fail quickly; after a successful probe they
            // are widened to AnswerTime.
            port.WriteTimeout = 100;
            port.ReadTimeout = 100;

            // Opened outside the try, so an error opening the port propagates with the port left
            // unopened.
            port.Open();

            try
            {
                var adapter = new SerialPortAdapter(port);
                _modbusMaster = ModbusSerialMaster.CreateRtu(adapter);
                _modbusMaster.Transport.Retries = 1; //don't have to do retries
                _modbusMaster.Transport.SlaveBusyUsesRetryCount = true;
                CheckBreakConnection();
                InitializeDevice(connectionHolder);
                port.WriteTimeout = answer;
                port.ReadTimeout = answer;
                Console.WriteLine("Found Device on port " + port.PortName);
                return _modbusMaster;
            }
            catch (TimeoutException error)
            {
                // A timeout means no answer at this speed; closing the port lets the same
                // SerialPort be reopened for the next speed.
                port.Close();
                return null;
            }
            catch (Exception)
            {
                // Closed so that the retry with the old info layout can open the port again.
                port.Close();
                throw;
            }
        }

        /// <summary>
        /// Reads only the InfosData holder, decides the device type from its layout, applies
        /// answer-time timeouts and finishes with OnConnected.
        /// </summary>
        private void InitializeDevice(IDeviceDataHolder connectionHolder)
        {
            var addressHolder = connectionHolder.DeviceDataWithType(DeviceDataType.DevAddress);
            var devAddress = Convert.ToByte(addressHolder.Value);
            IList<DeviceDataHolder> dataHolders = new List<DeviceDataHolder>();
            var infosHolder = DataHolder(DeviceDataHolderType.InfosData);
            DeviceDataHolder infoDataHolder = (infosHolder as DeviceDataHolder);
            dataHolders.Add(infoDataHolder);

            // Transport traffic and errors are forwarded as LogLineEvent lines tagged Input,
            // Output or Error.
            _modbusMaster.Transport.LogEventIn += Transport_LogEventIn;
            _modbusMaster.Transport.LogEventOut += Transport_LogEventOut;
            _modbusMaster.Transport.LogError += Transport_LogError;
            CheckBreakConnection();
            // Break checks around the read let a break requested during this first exchange stop
            // the connect.
            ReadRegisters(devAddress, dataHolders, _modbusMaster);
            CheckBreakConnection();
            var appVersion = DataByType(DeviceDataType.AppVersion) == null
                ? "Unknown"
                : DataByType(DeviceDataType.AppVersion).StringValue();
            Console.WriteLine("Connected with version " + appVersion);

            addressHolder = infoDataHolder.DeviceDataWithType(DeviceDataType.DevType);
            // An info holder above register 0 marks an EN54C device and its type is written into
            // the DevType item; at register 0 the type is taken from the value just read.
            if (infoDataHolder.StartRegister > 0)
            {
                DeviceType = PulsarDeviceType.EN54C;
                addressHolder.Value = (int)DeviceType;
                IsOldDeviceType = false;
            }

            else
            {
                DeviceType = (PulsarDeviceType)Convert.ToInt16(addressHolder.Value);
                IsOldDeviceType = true;
            }

            addressHolder = connectionHolder.DeviceDataWithType(DeviceDataType.AnswerTime);
            var ansTime = int.Parse(addressHolder.StringValue());
            // Also sets the transport timeouts, so TCP connections use AnswerTime too.
            _modbusMaster.Transport.ReadTimeout = ansTime;
            _modbusMaster.Transport.WriteTimeout = ansTime;

            addressHolder = infoDataHolder.DeviceDataWithType(DeviceDataType.DevTypeName);
            Console.WriteLine($"Connected with device type name: {addressHolder.StringValue()}");

            Console.WriteLine("Connected with mutation " + infoDataHolder.DeviceDataWithType(DeviceDataType.Mutation).StringValue());
            OnConnected();
        }

        private void Transport_LogError(string line)
        {
            InvokeLogLineEvent(line, DiagnosticEventType.Error);
        }

        private void Transport_LogEventOut(string line)
        {
            InvokeLogLineEvent(line, DiagnosticEventType.Output);
        }

        private void Transport_LogEventIn(string line)
        {
            InvokeLogLineEvent(line, DiagnosticEventType.Input);
        }

        private void InvokeLogLineEvent(string line, DiagnosticEventType eventType)
        {
            if (LogLineEvent != null)
            {
                LogLineEvent(this, line, eventType);
            }
        }

        /// <summary>
        /// EN54 and TERMINAL use the older chunked protocol; every other type, EN54C included, uses
        /// the newer one.
        /// </summary>
        private void ExecuteOrder(IOrder order)
        {
            if (DeviceType == PulsarDeviceType.EN54 || DeviceType == PulsarDeviceType.TERMINAL)
            {
                ExecuteOrderOldDevice(order);
            }
            else
            {
                ExecuteOrderNewDevice(order);
            }
        }

        /// <summary>
        /// Runs on a pool task. Each pass reads one chunk of the order's data, with executeProgress
        /// and message advanced by reference. The loop ends at progress 100, when the order stops
        /// continuing, or when _keepConnectionSem is set, checked with a 10 ms wait per pass.
        /// </summary>
        private void ExecuteOrderOldDevice(IOrder order)
        {
            Task.Run(() =>
            {
                var pulsarOrder = order as PulsarOrder;

                byte devAddress = Convert.ToByte(DataHolder(DeviceDataHolderType.ConnectionData).
                    DeviceDataWithType(DeviceDataType.DevAddress).Value);

                Int64 systemTimeCorrection = 0;
                try
                {
                    systemTimeCorrection = Convert.ToInt64(
                        DataHolder(DeviceDataHolderType.TimeCorrectionData).
                            Data.FirstOrDefault().Value);

                    // Large stored values are made negative; e.g. 4294967290 becomes 4294967290 -
                    // 4294967295 = -5.
                    if (systemTimeCorrection > 3122064000)
                        systemTimeCorrection -= 4294967295;

                    Console.WriteLine(string.Format("TimeCorrection is {0}", systemTimeCorrection));
                }
                catch (Exception e)
                {
                }

                // On any failure above (no TimeCorrectionData holder, an empty holder, an
                // unconvertible value) the correction stays 0 and no record is corrected.
                uint[] registers = null;

                int executeProgress = 0;
                IPulsarOrderMessage message = null;

                bool repeatErrorOccures = false;
                bool backStep = false;
                // WaitAny returns WaitTimeout while the stop event is unset, so the loop only
                // continues while no disconnect is pending.
                while (executeProgress < 100 &&
                  pulsarOrder.Continue &&
                  WaitHandle.WaitAny(new WaitHandle[] { _keepConnectionSem }, 10) == WaitHandle.WaitTimeout)
                {
                    pulsarOrder.PauseIfSet();
                    try
                    {
                        List<PulsarOrderRecord> records = null;
                        // The short failure report is read in one request, produces 30 records and
                        // skips the step-back handling below.
                        if (order.OrderType == OrderType.ShortFailureRaport)
                        {
                            registers = _modbusMaster.ReadShortendFailureItem(devAddress, 0, ref executeProgress,
                                ref message);
                            executeProgress = 100; //odrazu kończymy

                            repeatErrorOccures = true;

                            records = pulsarOrder.CreateNewRecord(30);
                        }
                        else
                        {
                            switch (order.SubType)
                            {
                                case OrderSubType.Chart:
                                    var chartIdx =
                                            Convert.ToUInt16(
                                                DataHolder(DeviceDataHolderType.LastChartIndexData).
                                                    Data.FirstOrDefault().Value);
                                    registers = _modbusMaster.ReadChartItem(devAddress, chartIdx, ref executeProgress, ref message);
                                    // Record count counts four bytes per uint and one record per
                                    // 32 bytes; e.g. 40 values give 160 / 32 = 5 records.
                                    records = pulsarOrder.CreateNewRecord((registers.Length * 4) / 32);

                                    break;
                                case OrderSubType.Events:
                                    var eventsIdx =
                                            Convert.ToUInt16(
                                                DataHolder(DeviceDataHolderType.LastFailureIndexData).
                                                    Data.FirstOrDefault().Value);
                                    registers = _modbusMaster.ReadFailureItem(devAddress, eventsIdx, ref executeProgress, ref message);
                                    records = pulsarOrder.CreateNewRecord((registers.Length * 4) / 32);

                                    break;
                                case OrderSubType.Screen:
                                    registers = _modbusMaster.ReadScreenItem(devAddress, 0, ref executeProgress, ref message);
                                    records = pulsarOrder.CreateNewRecord(1);
                                    break;
                                case OrderSubType.AkkuTest:
                                    // Holding the semaphore keeps the polling loop from reading
                                    // while the test starts; the re-read after 500 ms picks up the
                                    // new state before release.
                                    _OrderExecuteSem.WaitOne();

                                    registers = _modbusMaster.StartAkkuTest(devAddress, ref message, true);
                                    records = pulsarOrder.CreateNewRecord(0);
                                    pulsarOrder.SetFinished(true);
                                    Thread.Sleep(500);
                                    PrepareAndReadRegisters();
                                    _OrderExecuteSem.Set();
                                    break;
                                default:
                                    break;
                            }
                        }


                        int index = 0;
                        int dataElementIndex = 0;

                        if (registers != null)
                        {
                            foreach (var record in records)
                            {
                                // Correction is applied only when nonzero and below 4294967295.
                                if (systemTimeCorrection != 0 &&
                                    systemTimeCorrection < 4294967295)
                                {
                                    record.TimeCorrection(systemTimeCorrection);
                                }
                                // Parse always starts each record at index 0 of the block, while
                                // ParseDataElements advances one shared index across the records.
                                index = record.Parse(registers, index);
                                index = 0;
                                dataElementIndex = record.ParseDataElements(registers, dataElementIndex);

                                if (record.IsLastRecord)
                                {
                                    message.LastRecord = true;
                                }
                            }

                            // Trace: the first non-last chunk sets step back and repeats; the next
                            // pass resets step back and repeats again; from the third pass on
                            // records are kept. The continues skip the progress update and drop
                            // the records parsed in those passes.
                            if (!repeatErrorOccures && !message.LastRecord && !backStep)
                            {
                                message.DataMessageImpl.SetStepBack();
                                repeatErrorOccures = true;
                                backStep = true;
                                continue;
                            }
                            if (backStep)
                            {
                                message.DataMessageImpl.ResetStepBack();
                                repeatErrorOccures = true;
                                backStep = false;
                                continue;
                            }

                            // Invalid records are dropped, and the rest are added in reverse order
                            // for this protocol.
                            records.RemoveAll(r => !r.IsValid());
                            pulsarOrder.PauseIfSet();
                            pulsarOrder.AddRecordsReversed(records);
                        }
                    }
                    catch (Exception e)
                    {
                        // Releases the semaphore in case the battery test failed while holding it.
                        // A FormatException retries at once without updating progress; other
                        // exceptions fall through and the pass repeats.
                        _OrderExecuteSem.Set();
                        if (e is System.FormatException)
                        {
                            Console.WriteLine("ExecuteOrder format exception with progress: " + executeProgress);
                            continue;
                        }
                    }
                    pulsarOrder.Progress = executeProgress;
                }
                // An order that left the loop still continuing (done, or stopped by a disconnect)
                // is marked finished; one no longer continuing is marked cancelled.
                if (!pulsarOrder.Finished)
                {
                    if (pulsarOrder.Continue)
                    {
                        pulsarOrder.SetFinished(true);
                    }
                    else
                    {
                        pulsarOrder.SetCancelled(true);
                    }
                }
            });
        }

        /// <summary>
        /// Same loop as the older protocol, but reads byte blocks from the newest index of each
        /// kind, creates a fixed number of records per pass and adds them in order.
        /// </summary>
        private void ExecuteOrderNewDevice(IOrder order)
        {
            Task.Run(() =>
            {
                var pulsarOrder = order as PulsarOrder;

                byte devAddress = Convert.ToByte(DataHolder(DeviceDataHolderType.ConnectionData).
                    DeviceDataWithType(DeviceDataType.DevAddress).Value);

                byte[] registers = null;

                int executeProgress = 0;
                IPulsarOrderMessage message = null;

                while (executeProgress < 100 &&
                  pulsarOrder.Continue &&
                  WaitHandle.WaitAny(new WaitHandle[] { _keepConnectionSem }, 10) == WaitHandle.WaitTimeout)
                {
                    pulsarOrder.PauseIfSet();

                    try
                    {
                        List<PulsarOrderRecord> recordArray = null;

                        switch (order.SubType)
                        {
                            case OrderSubType.AkkuTest:
                                try
                                {
                                    // The finally guarantees the semaphore is released even when
                                    // starting the test or the re-read throws.
                                    _OrderExecuteSem.WaitOne();

                                    _modbusMaster.StartAkkuTest(devAddress, ref message, false);
                                    recordArray = pulsarOrder.CreateNewRecord(0);
                                    pulsarOrder.SetFinished(true);
                                    Thread.Sleep(500);
                                    PrepareAndReadRegisters();
                                }
                                finally
                                {
                                    _OrderExecuteSem.Set();
                                }
                                break;

                            case OrderSubType.Chart:
                                var chartIdx = Convert.ToUInt16(
                                    DataHolder(DeviceDataHolderType.LastChartIndexData).
                                        Data.FirstOrDefault().Value);
                                // An index of 0 means nothing is stored: progress jumps to 100
                                // with no records, so the parse loop never touches registers.
                                if (chartIdx > 0)
                                {
                                    registers = _modbusMaster.ReadChartItemNew(devAddress, chartIdx, ref executeProgress, ref message);
                                    // Three chart records per pass here, six for events and
                                    // seventeen for the battery chart.
                                    recordArray = pulsarOrder.CreateNewRecord(3);
                                }
                                else
                                {
                                    executeProgress = 100; //nie ma rekordów
                                    recordArray = pulsarOrder.CreateNewRecord(0);
                                }
                                break;

                            case OrderSubType.Events:
                                var eventsIdx = Convert.ToUInt16(
                                            DataHolder(DeviceDataHolderType.LastFailureIndexData).
                                                Data.FirstOrDefault().Value);
                                if (eventsIdx > 0)
                                {
                                    registers = _modbusMaster.ReadFailureItemNew(devAddress, eventsIdx, ref executeProgress, ref message);
                                    recordArray = pulsarOrder.CreateNewRecord(6);
                                }
                                else
                                {
                                    executeProgress = 100; //nie ma rekordów
                                    recordArray = pulsarOrder.CreateNewRecord(0);
                                }
                                break;

                            case OrderSubType.BatteryChart:
                                var battchartIdx = Convert.ToUInt16(
                                    DataHolder(DeviceDataHolderType.LastTemperatureChartIndexData).
                                        Data.FirstOrDefault().Value);
                                if (battchartIdx > 0)
                                {
                                    registers = _modbusMaster.ReadBatteryChartItemNew(devAddress, battchartIdx, ref executeProgress, ref message);
                                    recordArray = pulsarOrder.CreateNewRecord(17);
                                }
                                else
                                {
                                    executeProgress = 100; //nie ma rekordów
                                    recordArray = pulsarOrder.CreateNewRecord(0);
                                }
                                break;

                            default:
                                // No other subtype is read here, so such an order ends cancelled.
                                pulsarOrder.CancelExecution();
                                recordArray = pulsarOrder.CreateNewRecord(0);
                                break;
                        }

                        int dataElementIndex = 0;
                        foreach (var record in recordArray)
                        {
                            dataElementIndex = record.ParseDataElements(registers, dataElementIndex);
                        }
                        // Invalid records are dropped before adding; unlike the older protocol,
                        // they are added in the order parsed.
                        recordArray.RemoveAll(r => !r.IsValid());
                        pulsarOrder.PauseIfSet();
                        pulsarOrder.AddRecords(recordArray);
                    }
                    catch (Exception e)
                    {
                        // As on an old device, a failed pass is read again; a lost connection
                        // pauses the order until the device is connected again.
                        Console.WriteLine(e.Message);
                    }

                    pulsarOrder.Progress = executeProgress;
                }
                // Same final marking as the older protocol: finished if still continuing,
                // cancelled otherwise.
                if (!pulsarOrder.Finished)
                {
                    if (pulsarOrder.Continue)
                    {
                        pulsarOrder.SetFinished(true);
                    }
                    else
                    {
                        pulsarOrder.SetCancelled(true);
                    }
                }
            });
        }

        /// <summary>
        /// Replaces any existing order with the same SubType; Remove of null, when there is none,
        /// just returns false. The order runs only after it raises BeginExecution.
        /// </summary>
        public void AddOrderToExecute(IOrder order)
        {
            if (_ordersToExecute == null)
            {
                _ordersToExecute = new ObservableCollection<IOrder>();
                _ordersToExecuteReadOnly = new ReadOnlyObservableCollection<IOrder>(_ordersToExecute);
            }
            else
            {
                _ordersToExecute.Remove(_ordersToExecute.Where(o =>
                    o.SubType == order.SubType).FirstOrDefault());
            }
            order.BeginExecution += Order_BeginExecution;
            _ordersToExecute.Add(order);
        }

        public ReadOnlyObservableCollection<IOrder> GetOrders()
        {
            return _ordersToExecuteReadOnly;
        }

        private void Order_BeginExecution(IOrder order)
        {
            // Unsubscribing first means a repeated BeginExecution from the same order does not
            // start a second task.
            order.BeginExecution -= Order_BeginExecution;
            ExecuteOrder(order);
        }
    }
}
