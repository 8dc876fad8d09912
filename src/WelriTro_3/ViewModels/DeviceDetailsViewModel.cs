/*
 * Drives the details view of one device. It holds the tab selection and visibility flags, mirrors
 * the device's filter and error collections onto the UI thread, and starts, cancels and tracks
 * download orders keyed by subtype. OnNavigatedTo is the entry point: it moves event subscriptions
 * from any previous device to the new one, adopts that device's existing orders, and then calls
 * UpdateDeviceState to refresh the connection flags and the enabled state of the data, filter,
 * status and save commands. User actions arrive through DelegateCommands built in the constructor,
 * and results leave mostly as Prism events published on the EventAggregator. Order progress and
 * completion come back through handlers that AddOrder attaches and RemoveOrder detaches.
 */
using DeviceConfigurator.Enums;
using DeviceConfigurator.Impl.Data.TypeData;
using DeviceConfigurator.Interfaces;
using ModbusConnector.Interfaces;
using WelriTro_3.DataModels;
using WelriTro_3.Enums;
using WelriTro_3.Events;
using WelriTro_3.Interfaces;
using WelriTro_3.ItemSelection;
using WelriTro_3.ViewModels.DetailsViewmodel;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace WelriTro_3.ViewModels
{
    /// <summary>
    /// Tab flags are exposed through the indexer. IsConfigurationVisible, IsPreviewVisible,
    /// IsHistoryVisible and IsScreenVisible also jump SelectedIndex to their tab when they change
    /// to true.
    /// </summary>
    public class DeviceDetailsViewModel : DetailsViewModelBase, INavigationAware
    {
        #region Members
        private bool _deviceConnected;
        private DeviceModelConnectionState _deviceConnectionState;
        private bool _isAlarm;
        /// <summary>
        /// It is static, so every instance shares it. The configuration tab is index 0.
        /// </summary>
        private static int _configurationTabIndex = 0;
        private bool _isExtendedChartVisible;
        private bool _isConfigurationVisible;
        private bool _isPreviewVisible;
        private bool _isChartVisible;
        private bool _isHistoryVisible;
        private bool _isScreenVisible;

        /// <summary>
        /// Holds one flag per tab, and after UpdateSelectedTab only the flag at SelectedIndex is
        /// true. The indices this class sets are 0 configuration, 1 preview, 2 chart, 3 battery
        /// chart, 4 history and 5 screen. The initializer must hold exactly TABSCOUNT values.
        /// </summary>
        private bool[] _tabs = new bool[TABSCOUNT] { true, false, false, false, false, false, false, };
        private const int TABSCOUNT = 7;
        private int _selectedIndex = 0;

        /// <summary>
        /// Each download kind has a running flag, an integer step and a percentage string.
        /// UpdateStopIcon and Percentage write them by OrderSubType.
        /// </summary>
        private bool _isChartOrderRunning;
        private int _chartProgressStep;

        private bool _isBatteryChartOrderRunning;
        private int _batteryChartProgressStep;

        private bool _isHistoryOrderRunning;
        private int _historyProgressStep;

        private int _screenProgressStep;

        private bool _isConnectionPossible;

        private bool _isOldDeviceType;

        private string _screenLoadPercentage;
        private string _historyLoadPercentage;
        private string _chartLoadPercentage;
        private string _batteryChartLoadPercentage;

        /// <summary>
        /// These are local copies of the device's Filters and Errors. Filters_CollectionChanged and
        /// Errors_CollectionChanged keep them in step on the UI thread.
        /// </summary>
        private ObservableCollection<FilterItem> _filtersCollection;
        private ObservableCollection<SelectableItem> _errorsCollection;

        private IPulsarDeviceDataModel _device;

        private bool _chartToolbarVisible;
        private bool _batteryChartToolbarVisible;
        private bool _historyToolbarVisible;
        private bool _devActionMenuVisible;

        /// <summary>
        /// This multi-select list is published by selectFilters, and updateFilters refills it from
        /// _filtersCollection.
        /// </summary>
        private Items _filterItems;

        private Lazy<Dictionary<OrderSubType, IOrder>> _orders = new Lazy<Dictionary<OrderSubType, IOrder>>();
        #endregion

        #region Properties
        public bool IsConnected
        {
            get { return _deviceConnected; }
            set { SetProperty(ref _deviceConnected, value); }
        }

        public DeviceModelConnectionState DeviceConnectionState
        {
            get { return _deviceConnectionState; }
            set { SetProperty(ref _deviceConnectionState, value); }
        }

        /// <summary>
        /// Only _device_AlarmRaisedEvent sets it, forwarding the device's alarm event.
        /// </summary>
        public bool IsAlarm
        {
            get 
            { 
                return _isAlarm; 
            }
            set 
            { 
                SetProperty(ref _isAlarm, value); 
            }
        }

        #region ItemVisibleShow
        public bool IsConfigurationVisible
        {
            get
            {
                return _isConfigurationVisible;
            }
            set
            {
                // SetProperty returns true only when the value actually changes, so setting the
                // flag to true again does not pull the view back to the configuration tab.
                bool changed = SetProperty(ref _isConfigurationVisible, value);
                if (changed && value)
                {
                    this.SelectedIndex = _configurationTabIndex;
                }
            }
        }

        public bool IsPreviewVisible
        {
            get
            {
                return _isPreviewVisible; 
            }
            set 
            {
                // Follows the same rule as the configuration flag, landing on tab 1, the preview.
                bool changed = SetProperty(ref _isPreviewVisible, value);
                if (changed && value)
                {
                    this.SelectedIndex = 1;
                }
            }
        }

        public bool IsChartVisible
        {
            get 
            { 
                return _isChartVisible; 
            }
            set 
            { 
                SetProperty(ref _isChartVisible, value); 
            }
        }

        /// <summary>
        /// UpdateDeviceState sets it to the inverse of IsOldDeviceType.
        /// </summary>
        public override bool IsExtendedChartVisible
        {
            get
            {
                return _isExtendedChartVisible;
            }
            set
            {
                SetProperty(ref _isExtendedChartVisible, value);
            }
        }

        public bool IsHistoryVisible
        {
            get 
            { 
                return _isHistoryVisible; 
            }
            set 
            {
                // Follows the same rule, landing on the history tab at index 4.
                bool changed = SetProperty(ref _isHistoryVisible, value);
                if (changed && value)
                {
                    this.SelectedIndex = 4;
                }
            }
        }

        public bool IsScreenVisible
        {
            get 
            { 
                return _isScreenVisible; 
            }
            set 
            { 
                // Follows the same rule, landing on the screen tab at index 5.
                bool changed = SetProperty(ref _isScreenVisible, value);
                if (changed && value)
                {
                    this.SelectedIndex = 5;
                }
            }
        }
        #endregion

        #region Tabs
        /// <summary>
        /// The index must be 0 to TABSCOUNT - 1, or the array access throws. Passing "Item[]" as
        /// the property name is the WPF convention that refreshes indexer bindings such as [2], so
        /// each tab's binding sees the change.
        /// </summary>
        public bool this[int index]
        {
            get { return _tabs[index]; }
            set { SetProperty(ref _tabs[index], value, "Item[]"); }
        }

        public int SelectedIndex
        {
            get { return _selectedIndex; }
            set
            {
                // UpdateSelectedTab runs only on a real change. OnNavigatedTo therefore calls it
                // directly too, so the flags match even when the index stays the same.
                bool changed = SetProperty(ref _selectedIndex, value);
                if (changed)
                {
                    UpdateSelectedTab();
                }
            }
        }

        /// <summary>
        /// Clears all seven flags before setting the selected one, so exactly one flag ends up
        /// true. With SelectedIndex 3, flags 0 to 6 go false and then flag 3 becomes true, and each
        /// step raises a change notification.
        /// </summary>
        private void UpdateSelectedTab()
        {
            for (int i = 0; i < TABSCOUNT; i++)
            {
                this[i] = false;
            }

            this[_selectedIndex] = true;
        }
        #endregion

        #region Loaders
        public bool IsChartOrderRunning
        {
            get
            {
                return _isChartOrderRunning;
            }
            set
            {
                SetProperty(ref _isChartOrderRunning, value);
            }
        }

        public int ChartProgressStep
        {
            get { return _chartProgressStep; }
            set { SetProperty(ref _chartProgressStep, value); }
        }

        public string ChartLoadPercentage
        {
            get { return _chartLoadPercentage; }
            set { SetProperty(ref _chartLoadPercentage, value); }
        }

        public bool IsBatteryChartOrderRunning
        {
            get
            {
                return _isBatteryChartOrderRunning;
            }
            set
            {
                SetProperty(ref _isBatteryChartOrderRunning, value);
            }
        }

        public int BatteryChartProgressStep
        {
            get { return _batteryChartProgressStep; }
            set { SetProperty(ref _batteryChartProgressStep, value); }
        }

        public string BatteryChartLoadPercentage
        {
            get { return _batteryChartLoadPercentage; }
            set { SetProperty(ref _batteryChartLoadPercentage, value); }
        }

        public bool IsHistoryOrderRunning
        {
            get
            {
                return _isHistoryOrderRunning;
            }
            set
            {
                SetProperty(ref _isHistoryOrderRunning, value);
            }
        }

        public int HistoryProgressStep
        {
            get { return _historyProgressStep; }
            set { SetProperty(ref _historyProgressStep, value); }
        }

        public string HistoryLoadPercentage
        {
            get { return _historyLoadPercentage; }
            set { SetProperty(ref _historyLoadPercentage, value); }
        }

        public int ScreenProgressStep
        {
            get { return _screenProgressStep; }
            set { SetProperty(ref _screenProgressStep, value); }
        }

        public string ScreenLoadPercentage
        {
            get { return _screenLoadPercentage; }
            set { SetProperty(ref _screenLoadPercentage, value); }
        }
        #endregion

        /// <summary>
        /// UpdateDeviceState copies it from the device, and so does _device_PropertyChanged on any
        /// device property change.
        /// </summary>
        public bool IsConnectionPossible
        {
            get { return _isConnectionPossible; }
            set { SetProperty(ref _isConnectionPossible, value); }
        }

        public bool IsOldDeviceType
        {
            get
            {
                return _isOldDeviceType;
            }
            set
            {
                SetProperty(ref _isOldDeviceType, value);
            }
        }

        /// <summary>
        /// This is a plain auto-property, so changing it raises no change notification.
        /// </summary>
        public override bool DevMenuVisible { get; set; } = true;

        /// <summary>
        /// The dictionary is keyed by order subtype, which means only one order per subtype is
        /// tracked at a time. Both loadStopLoadData and RemoveOrder read it under _orderLock.
        /// </summary>
        protected Dictionary<OrderSubType, IOrder> Orders
        {
            get
            {
                return _orders.Value;
            }
        }

        #endregion
        #region Constructors
        /// <summary>
        /// This constructor builds none of the commands or collections; only the other constructor
        /// wires them.
        /// </summary>
        public DeviceDetailsViewModel()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceDetailsViewModel"/> class.
        /// </summary>
        /// <param name="regionManager">The region manager.</param>
        /// <param name="eventAggregator">The event aggregator.</param>
        public DeviceDetailsViewModel(IRegionManager regionManager, IEventAggregator eventAggregator) : base(regionManager, eventAggregator)
        {
            // Where a second delegate is given, it is the CanExecute check. UpdateDeviceState,
            // UpdateSaveButtons and the filter handlers re-query these checks through
            // RaiseCanExecuteChanged.
            this.ConnectDisconnect = new DelegateCommand(this.connectDisconnectDevice);
            this.BreakConnection = new DelegateCommand(this.breakConnectionDevice);
            // The command parameter is a string that must name an OrderSubType member, because
            // loadStopLoadData parses it with Enum.Parse. CanLoadData ignores the parameter.
            this.LoadStopLoadData = new DelegateCommand<string>(this.loadStopLoadData, this.CanLoadData);
            this.SetFilters = new DelegateCommand(this.selectFilters, this.hasFilters);
            this.ResetFilters = new DelegateCommand(this.resetFilters, this.isAllFilterSelected);
            this.AboutDevice = new DelegateCommand(this.aboutDevice);
            this.SaveChart = new DelegateCommand(this.saveChart, this.CanExportChart);
            this.SaveHistory = new DelegateCommand(this.saveHistory, this.CanExportHistory);
            this.SaveChartData = new DelegateCommand(this.saveChartData, this.CanExportChart);
            this.SaveBatteryChart = new DelegateCommand(this.saveBatteryChart, this.CanExportBatteryChart);
            this.SaveBatteryChartData = new DelegateCommand(this.saveBatteryChartData, this.CanExportBatteryChart);

            this.ShowDeviceStatus = new DelegateCommand(this.showDeviceStatus, this.CanShowStatus);

            this.ShowPreview = new DelegateCommand(this.showPreview);
            this.ShowChart = new DelegateCommand(this.showChart);
            this.ShowBatteryChart = new DelegateCommand(this.showBatteryChart);
            this.ShowHistory = new DelegateCommand(this.showHistory);
            this.ShowConfig = new DelegateCommand(this.showConfig);

            RemoveDevice = Remove;

            this.ShowList = new DelegateCommand(this.showList);
            this.ShowSynopticTable = new DelegateCommand(this.showSynopticTable);

            _filtersCollection = new ObservableCollection<FilterItem>();
            // The view binds to this CollectionView over _filtersCollection, so items mirrored
            // from the device appear without any further step.
            Filters = new CollectionView(_filtersCollection);

            _errorsCollection = new ObservableCollection<SelectableItem>();

            // The chained assignment sets all four percentage texts to "0%" before any order
            // reports progress.
            ScreenLoadPercentage = BatteryChartLoadPercentage = HistoryLoadPercentage = ChartLoadPercentage = "0%";

            // These setters run in order. Configuration, history and then preview each move
            // SelectedIndex, to 0, 4 and then 1. OnNavigatedTo later overrides this when a tab
            // parameter is passed.
            IsConfigurationVisible = true;
            IsChartVisible = true;
            IsHistoryVisible = true;
            IsScreenVisible = false;
            IsPreviewVisible = true;

            DevActionMenuVisible = true;

            // HistoryItemEnable carries a filter value string, and enableFilter turns the matching
            // filter back on.
            EventAggregator.GetEvent<HistoryItemEnable>().Subscribe(this.enableFilter);
            // This is the list selectFilters publishes. Its items are filled by updateFilters once
            // a device has been navigated to.
            _filterItems = new Items(Properties.Resources.Filtering, false);
            _filterItems.SelectMessage = Properties.Resources.ChooseEvents;
            _filterItems.MultiSelection = true;

        }
        #endregion
        public override bool ChartToolbarVisible
        {
            get { return this._chartToolbarVisible; }
            set { this.SetProperty(ref _chartToolbarVisible, value); }
        }

        public override bool BatteryChartToolbarVisible
        {
            get { return this._batteryChartToolbarVisible; }
            set { this.SetProperty(ref _batteryChartToolbarVisible, value); }
        }

        public override bool HistoryToolbarVisible
        {
            get { return this._historyToolbarVisible; }
            set { this.SetProperty(ref _historyToolbarVisible, value); }
        }

        public override bool DevActionMenuVisible
        {
            get
            {
                return this._devActionMenuVisible;
            }
            set
            {
                this.SetProperty(ref _devActionMenuVisible, value);
            }
        }

        /// <summary>
        /// Returns the device set by OnNavigatedTo. The setter discards its value, so the model
        /// changes only through navigation.
        /// </summary>
        protected override IShareableDataModel DataModel
        {
            get
            {
                return this._device;
            }

            set
            {
            }
        }

        #region Navigation
        private void showList()
        {
            // Param is 0 here and 1 in showSynopticTable, which lets the SelectParent subscriber
            // tell the two requests apart for the same device.
            ParentSelectionWithParams navigationParams = new ParentSelectionWithParams
            {
                DataModel = this.DataModel,
                Param = 0
            };

            SelectParent(navigationParams);
        }

        private void showSynopticTable()
        {
            ParentSelectionWithParams navigationParams = new ParentSelectionWithParams
            {
                DataModel = this.DataModel,
                Param = 1
            };

            SelectParent(navigationParams);
        }

        private void SelectParent(ParentSelectionWithParams parentParams)
        {
            EventAggregator.GetEvent<WelriTro_3.Events.SelectParent>().Publish(parentParams);
        }

        /// <summary>
        /// Each show method pairs a tab index with its toolbar. Configuration (0) and preview (1)
        /// show no toolbar, while history (4), chart (2) and battery chart (3) each show their own.
        /// </summary>
        private void showConfig()
        {
            this.SelectedIndex = 0;
            this.ShowHideHistoryChartToolbar(false, false, false);
        }

        private void showHistory()
        {
            this.SelectedIndex = 4;
            this.ShowHideHistoryChartToolbar(true, false, false);
        }

        private void showChart()
        {
            this.SelectedIndex = 2;
            this.ShowHideHistoryChartToolbar(false, true, false);
        }

        private void showBatteryChart()
        {
            this.SelectedIndex = 3;
            this.ShowHideHistoryChartToolbar(false, false, true);
        }

        private void showPreview()
        {
            this.SelectedIndex = 1;
            this.ShowHideHistoryChartToolbar(false, false, false);
        }

        /// <summary>
        /// The device action menu is shown only when no toolbar is. For example, showChart passes
        /// (false, true, false), which hides the menu, and showPreview passes all false, which
        /// shows it again.
        /// </summary>
        private void ShowHideHistoryChartToolbar(bool history = false, bool chart = false, bool batteryChart = false)
        {
            this.HistoryToolbarVisible = history;
            this.ChartToolbarVisible = chart;
            this.BatteryChartToolbarVisible = batteryChart;

            if (this.HistoryToolbarVisible || this.ChartToolbarVisible || this.BatteryChartToolbarVisible)
            {
                this.DevActionMenuVisible = false;
            }
            else
            {
                this.DevActionMenuVisible = true;
            }
        }
        #endregion


        #region SaveChart
        /// <summary>
        /// Chart export is disabled while a chart download runs or while the device is
        /// disconnected, because CanLoadData just returns IsConnected. UpdateSaveButtons re-queries
        /// it after each order change.
        /// </summary>
        private bool CanExportChart()
        {
            return !this.IsChartOrderRunning && CanLoadData(string.Empty);
        }

        private void saveChart()
        {
            EventAggregator.GetEvent<ExportChartToFile>().Publish();
        }

        private void saveChartData()
        {
            EventAggregator.GetEvent<ExportChartToCSVFile>().Publish();
        }

        /// <summary>
        /// Follows the same rule as chart export, using the battery chart running flag.
        /// </summary>
        private bool CanExportBatteryChart()
        {
            return !this.IsBatteryChartOrderRunning && CanLoadData(string.Empty);
        }

        private void saveBatteryChart()
        {
            EventAggregator.GetEvent<ExportBatteryChartToFile>().Publish();
        }

        private void saveBatteryChartData()
        {
            EventAggregator.GetEvent<ExportBatteryChartToCSVFile>().Publish();
        }
        #endregion
        #region SaveHistory
        /// <summary>
        /// Follows the same rule, using the history running flag.
        /// </summary>
        private bool CanExportHistory()
        {
            return !this.IsHistoryOrderRunning && CanLoadData(string.Empty);
        }

        private void saveHistory()
        {
            EventAggregator.GetEvent<ExportHistoryToFile>().Publish();
        }
        #endregion

        #region DeviceStatus
        /// <summary>
        /// It returns true unconditionally, so the status command stays enabled even while
        /// disconnected.
        /// </summary>
        private bool CanShowStatus()
        {
            return true;
        }

        /// <summary>
        /// Dispatcher.Invoke runs the change on the UI thread, where the view reads
        /// _errorsCollection, and blocks the caller until it is done. Add and Remove copy the first
        /// item of each notification. Replace and Move fall into the default case and change
        /// nothing.
        /// </summary>
        void Errors_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                switch (e.Action)
                {
                    case NotifyCollectionChangedAction.Add:
                        this._errorsCollection.Add(e.NewItems[0] as SelectableItem);
                        break;
                    case NotifyCollectionChangedAction.Remove:
                        this._errorsCollection.Remove(e.OldItems[0] as SelectableItem);
                        break;
                    case NotifyCollectionChangedAction.Reset:
                        this._errorsCollection.Clear();
                        break;
                    default:
                        break;
                }
            });
        }

        /// <summary>
        /// Hands over the live _errorsCollection rather than a copy, so the published list keeps
        /// showing errors that Errors_CollectionChanged adds later.
        /// </summary>
        private void showDeviceStatus()
        {
            Items itemList = new Items(WelriTro_3.Properties.Resources.EventsList);
            itemList.ItemsList = this._errorsCollection;

            EventAggregator.GetEvent<ItemsListEvent>().Publish(itemList);
        }

        /// <summary>
        /// Builds a multi-line text from the device name and its connection state. While connected,
        /// it adds device type and connection type lines read through DataByType, then publishes
        /// everything as an information message.
        /// </summary>
        private void aboutDevice()
        {
            String message = String.Format("Urządzenie: {0}{1}", _device.Name, Environment.NewLine);

            String connect = _device.IsConnected ? "Tak" : "Nie";

            message += String.Format("Połączone: {0}{1}", connect, Environment.NewLine);

            if (_device.IsConnected)
            {
                message += String.Format("Typ urządzenia:  {0}{1}", _device.DataByType(DeviceDataType.DevTypeName).Value, Environment.NewLine);
                message += String.Format("Typ połączenia:  {0}{1}", _device.DataByType(DeviceDataType.ConnectionType).Value, Environment.NewLine);
            }

            InfoDetails info = new InfoDetails { Title = "Informacja o urządzeniu", Message = message, Image = MessageBoxImage.Information };


            EventAggregator.GetEvent<Info>().Publish(info);
        }
        #endregion

        #region Flitering
        public CollectionView Filters { get; set; }

        /// <summary>
        /// Snapshots _filtersCollection into a list before clearing the published items, then
        /// refills them in one step so the picker reflects the mirrored device filters.
        /// </summary>
        private void updateFilters()
        {
            List<SelectableItem> list = new List<SelectableItem>();
            list.AddRange(_filtersCollection);

            _filterItems.ItemsList.Clear();
            _filterItems.ItemsList.AddRange(list);
        }

        private void selectFilters()
        {
            EventAggregator.GetEvent<ItemsListEvent>().Publish(this._filterItems);
        }

        /// <summary>
        /// A filter change can flip whether reset is allowed, so its CanExecute is re-queried
        /// before the selection is forwarded through HistoryFilterItemEvent.
        /// </summary>
        private void _device_FiltersChangedEvent(List<FilterItem> selected)
        {
            this.ResetFilters.RaiseCanExecuteChanged();
            EventAggregator.GetEvent<HistoryFilterItemEvent>().Publish(selected);
        }

        /// <summary>
        /// Resetting means selecting the filter whose AllValues is true. The collection is expected
        /// to hold such an entry, since First throws on an empty match.
        /// </summary>
        private void resetFilters()
        {
            _filtersCollection.Where(i => i.AllValues).First().IsSelected = true;
        }

        /// <summary>
        /// Returns true when the all-values filter is not selected. Reset is therefore enabled only
        /// while a narrower selection is active and hasFilters holds.
        /// </summary>
        private bool isAllFilterSelected()
        {
            if (!hasFilters())
            {
                return false;
            }

            return !(_filtersCollection.Where(i => i.AllValues).First().IsSelected);
        }

        /// <summary>
        /// Filters are usable only with a non-empty list, a connected device and an LCD present.
        /// The null check comes first, so Count is never read on null.
        /// </summary>
        private bool hasFilters()
        {
            return (_filtersCollection != null && _filtersCollection.Count > 0 && CanLoadData(string.Empty) && _device.LCDPresent);
        }

        /// <summary>
        /// Does nothing when no filter has the given Value.
        /// </summary>
        private void enableFilter(string obj)
        {
            FilterItem filter = _filtersCollection.Where(i => i.Value == obj).FirstOrDefault();
            if (filter != null)
            {
                filter.IsEnabled = true;
            }
        }

        /// <summary>
        /// Mirrors the device's Filters the same way errors are mirrored. For every notification,
        /// including Replace and Move, it then rebuilds the picker through updateFilters.
        /// </summary>
        void Filters_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                switch (e.Action)
                {
                    case NotifyCollectionChangedAction.Add:
                        this._filtersCollection.Add(e.NewItems[0] as FilterItem);
                        break;
                    case NotifyCollectionChangedAction.Remove:
                        this._filtersCollection.Remove(e.OldItems[0] as FilterItem);
                        break;
                    case NotifyCollectionChangedAction.Reset:
                        this._filtersCollection.Clear();
                        break;
                    default:
                        break;
                }
                this.updateFilters();
            });
        }
        #endregion

        #region Downloader
        /// <summary>
        /// The kind argument is not used, so every download and export check depends only on the
        /// connection flag.
        /// </summary>
        private bool CanLoadData(string kind)
        {
            return IsConnected;
        }

        /// <summary>
        /// Guards the Orders lookup in loadStopLoadData, the removals in RemoveOrder, and the
        /// rebuild in OnNavigatedTo.
        /// </summary>
        private object _orderLock = new object();
        /// <summary>
        /// Toggles a download. If the subtype's tracked order is still continuing, it is cancelled
        /// and its flag cleared; otherwise a new order is built from a matching data holder,
        /// registered and published. For example, pressing Chart once starts a read on tab 2 with
        /// IsChartOrderRunning true, and pressing it again cancels that read and clears the flag.
        /// </summary>
        private void loadStopLoadData(string kind)
        {
            // Enum.Parse throws ArgumentException for a string that names no OrderSubType.
            OrderSubType subType = (OrderSubType)Enum.Parse(typeof(OrderSubType), kind);

            IOrder order = null;

            lock (_orderLock)
            {
                // TryGetValue leaves order null when this subtype has never been tracked.
                Orders.TryGetValue(subType, out order);
            }

            // An order that is tracked but no longer continuing takes the start branch, and
            // UpdateOrder replaces it.
            if (order != null && order.Continue)
            {
                order.CancelExecution();
                UpdateStopIcon(subType, false);
            }
            else
            {
                IDeviceDataHolder dataHolder = null;

                // Only holders of the Order type are candidates. Each case casts them to
                // IDeviceDataOrderHolder to read TypeOrder and OrderNumber.
                IEnumerable<IDeviceDataHolder> devDataHolders = _device.DeviceDataHolders().Where(h => h.HolderDataType == DeviceDataHolderType.Order);

                switch (subType)
                {
                    case OrderSubType.Events:
                        // Prefers the MemoryRead holder with this specific order number. If there
                        // is none, it falls back to the first MemoryRead holder when an LCD is
                        // present, and otherwise to the first ShortFailureRaport holder.
                        dataHolder = devDataHolders.Where(h => ((IDeviceDataOrderHolder)h).TypeOrder == OrderType.MemoryRead && ((IDeviceDataOrderHolder)h).OrderNumber == 0x42).FirstOrDefault();
                        if (dataHolder == null)
                        {
                            if (_device.LCDPresent)
                            {
                                dataHolder = devDataHolders.Where(h => ((IDeviceDataOrderHolder)h).TypeOrder == OrderType.MemoryRead).FirstOrDefault();
                            }
                            else
                            {
                                dataHolder = devDataHolders.Where(h => ((IDeviceDataOrderHolder)h).TypeOrder == OrderType.ShortFailureRaport).FirstOrDefault();
                            }
                        }

                        // Moves the view to the history tab before the order starts.
                        this.SelectedIndex = 4;
                        break;
                    case OrderSubType.Chart:
                        // Uses the same preference and fallback as events, but without the LCD
                        // branch, and moves the view to chart tab 2.
                        dataHolder = devDataHolders.Where(h => ((IDeviceDataOrderHolder)h).TypeOrder == OrderType.MemoryRead && ((IDeviceDataOrderHolder)h).OrderNumber == 0x4D).FirstOrDefault();
                        if (dataHolder == null)
                        {
                            dataHolder = devDataHolders.Where(h => ((IDeviceDataOrderHolder)h).TypeOrder == OrderType.MemoryRead).FirstOrDefault();
                        }
                        this.SelectedIndex = 2;
                        break;
                    case OrderSubType.AkkuTest:
                        // AkkuTest uses the first SpecialFunc holder and changes no tab.
                        // UpdateStopIcon and Percentage have no case for it, so it shows no
                        // running flag or progress.
                        dataHolder = devDataHolders.Where(h => ((IDeviceDataOrderHolder)h).TypeOrder == OrderType.SpecialFunc).FirstOrDefault();
                        break;
                    case OrderSubType.BatteryChart:
                        // Uses the same preference and fallback as the chart, landing on battery
                        // chart tab 3.
                        dataHolder = devDataHolders.Where(h => ((IDeviceDataOrderHolder)h).TypeOrder == OrderType.MemoryRead && ((IDeviceDataOrderHolder)h).OrderNumber == 0x44).FirstOrDefault();
                        if (dataHolder == null)
                        {
                            dataHolder = devDataHolders.Where(h => ((IDeviceDataOrderHolder)h).TypeOrder == OrderType.MemoryRead).FirstOrDefault();
                        }
                        this.SelectedIndex = 3;
                        break;
                    // Other subtypes such as Screen find no holder here and end in the error
                    // message below.
                    default:
                        break;
                }

                // The running flag is set before it is known whether a holder exists, and cleared
                // again below when no holder is found.
                UpdateStopIcon(subType, true);

                if (dataHolder != null)
                {
                    // SubType must be set before UpdateOrder, which keys the dictionary and picks
                    // the event by it.
                    order = Connector.FactoryInstance().CreateOrder(dataHolder);
                    order.SubType = subType;
                    _device.AddOrderToExecute(order);
                    UpdateOrder(order, true);
                }
                else
                {
                    // Undoes the running flag set above, then publishes an error message instead
                    // of starting an order.
                    UpdateStopIcon(subType, false);
                    InfoDetails info = new InfoDetails { Message = "W konfiguracji brak obsługi rozkazów", Image = MessageBoxImage.Error };
                    EventAggregator.GetEvent<Info>().Publish(info);
                }
            }
            // Runs on every path, because the running flag may have changed and the export buttons
            // depend on it.
            UpdateSaveButtons();
        }

        private void Order_ProgressChanged(IOrder order, int Value)
        {
            this.Percentage(order, Value);
        }

        /// <summary>
        /// Formats a value such as 35 as "35%" and writes both the text and the step for the
        /// order's subtype. AkkuTest and any other subtype are ignored.
        /// </summary>
        private void Percentage(IOrder order, int value)
        {
            String percentage = value + "%";

            switch (order.SubType)
            {
                case OrderSubType.Chart:
                    this.ChartLoadPercentage = percentage;
                    this.ChartProgressStep = value;
                    break;
                case OrderSubType.Events:
                    this.HistoryLoadPercentage = percentage;
                    this.HistoryProgressStep = value;
                    break;
                case OrderSubType.Screen:
                    this.ScreenLoadPercentage = percentage;
                    this.ScreenProgressStep = value;
                    break;
                case OrderSubType.BatteryChart:
                    this.BatteryChartLoadPercentage = percentage;
                    this.BatteryChartProgressStep = value;
                    break;
            }
        }

        /// <summary>
        /// Screen and AkkuTest have no running flag, so the default case ignores them.
        /// </summary>
        private void UpdateStopIcon(OrderSubType subType, bool isRunning)
        {
            switch (subType)
            {
                case OrderSubType.Chart:
                    this.IsChartOrderRunning = isRunning;
                    break;
                case OrderSubType.Events:
                    this.IsHistoryOrderRunning = isRunning;
                    break;
                case OrderSubType.BatteryChart:
                    this.IsBatteryChartOrderRunning = isRunning;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Only logs. loadStopLoadData clears the running flag itself when it requests the cancel.
        /// </summary>
        void Order_CancelledExecution(IOrder order, bool success)
        {
            Console.WriteLine("Order {0} {1} cancelled with {2}", order.OrderType, order.SubType, success);
        }

        /// <summary>
        /// Clears the running flag and re-queries the export buttons. The order stays in Orders
        /// until RemoveOrder takes it out.
        /// </summary>
        void Order_FinishedExecution(IOrder order, bool success)
        {
            Console.WriteLine("Order {0} {1} executed with {2}", order.OrderType, order.SubType, success);
            UpdateStopIcon(order.SubType, false);
            UpdateSaveButtons();
        }

        /// <summary>
        /// Picks the update event for the order's subtype and throws ArgumentOutOfRangeException
        /// for an unknown subtype before Orders is touched. It then swaps the tracked order.
        /// AkkuTest is tracked but publishes nothing.
        /// </summary>
        private void UpdateOrder(IOrder order, bool publish)
        {
            PubSubEvent<IOrder> ev = null;
            switch (order.SubType)
            {
                case OrderSubType.Chart:
                    ev = EventAggregator.GetEvent<WelriTro_3.Events.UpdateChartOrderEvent>();
                    break;
                case OrderSubType.Events:
                    ev = EventAggregator.GetEvent<WelriTro_3.Events.UpdateEventsOrderEvent>();
                    break;
                case OrderSubType.Screen:
                    ev = EventAggregator.GetEvent<WelriTro_3.Events.UpdateScreenOrderEvent>();
                    break;
                case OrderSubType.BatteryChart:
                    ev = EventAggregator.GetEvent<WelriTro_3.Events.UpdateBatteryChartOrderEvent>();
                    break;
                case OrderSubType.AkkuTest:
                    break;
                default:
                    throw new ArgumentOutOfRangeException(String.Format("Unknown order type {0}", order.SubType));
            }

            // RemoveOrder runs first because Dictionary.Add throws on a key that is already
            // present.
            RemoveOrder(order.SubType);
            AddOrder(order);
            if (publish && ev != null)
            {
                ev.Publish(order);
            }
        }

        /// <summary>
        /// Iterates a ToList snapshot, because removing from a Dictionary while enumerating it
        /// throws. Each removed order has its progress display reset to 0 and its handlers
        /// detached, so a replaced order no longer updates this view model.
        /// </summary>
        private void RemoveOrder(OrderSubType subType)
        {
            lock (_orderLock)
            {
                foreach (var kvp in Orders.Where(o => o.Key == subType).ToList())
                {
                    this.Orders.Remove(kvp.Key);
                    IOrder order = kvp.Value;
                    Percentage(order, 0);
                    order.ProgressChanged -= Order_ProgressChanged;
                    order.FinishedExecution -= Order_FinishedExecution;
                    order.CancelledExecution -= Order_CancelledExecution;
                }
            }
        }

        /// <summary>
        /// Shows the order's current progress at once, which matters for orders adopted in
        /// OnNavigatedTo that are already partway through. The caller must first remove any order
        /// of the same subtype.
        /// </summary>
        private void AddOrder(IOrder order)
        {
            Orders.Add(order.SubType, order);
            Percentage(order, order.Progress);
            order.ProgressChanged += Order_ProgressChanged;
            order.FinishedExecution += Order_FinishedExecution;
            order.CancelledExecution += Order_CancelledExecution;
        }

        #endregion
        /// <summary>
        /// Decides on the device's own IsConnected. The view model's IsConnected follows later
        /// through StatusChanged and UpdateDeviceState.
        /// </summary>
        private void connectDisconnectDevice()
        {
            if (_device.IsConnected)
            {
                _device.Disconnect();
            }
            else
            {
                _device.ConnectAndRun();
            }
        }

        private void breakConnectionDevice()
        {
            _device.StopConnecting();
        }

        /// <summary>
        /// Runs on each StatusChanged and at the end of OnNavigatedTo. It copies the device flags
        /// and re-queries every CanExecute that depends on them.
        /// </summary>
        private void UpdateDeviceState()
        {
            IsConnectionPossible = _device.IsConnectionPossible;
            IsConnected = _device.IsConnected;

            // Index 3 is the battery chart tab, which an old-type device lacks, so the device's
            // own flag is read here and an old device leaves it for the chart or the preview.
            if (_device.IsOldDeviceType)
            {
                if (SelectedIndex == 3)
                {
                    if (IsChartVisible)
                    {
                        showChart();
                    }
                    else
                    {
                        showPreview();
                    }
                }
            }

            IsOldDeviceType = _device.IsOldDeviceType;
            // The extended chart is shown only for devices that are not old-type.
            IsExtendedChartVisible = !IsOldDeviceType;
            DeviceConnectionState = _device.DeviceDataConnectionState;
            this.LoadStopLoadData.RaiseCanExecuteChanged();
            ResetFilters.RaiseCanExecuteChanged();
            SetFilters.RaiseCanExecuteChanged();
            ShowDeviceStatus.RaiseCanExecuteChanged();
            UpdateSaveButtons();
        }

        private void UpdateSaveButtons()
        {
            this.SaveChart.RaiseCanExecuteChanged();
            this.SaveHistory.RaiseCanExecuteChanged();
            this.SaveChartData.RaiseCanExecuteChanged();
            this.SaveBatteryChart.RaiseCanExecuteChanged();
            this.SaveBatteryChartData.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// The event argument is ignored, and the state is re-read from the device.
        /// </summary>
        private void _device_StatusChanged(object sender, DeviceModelConnectionState e)
        {
            this.UpdateDeviceState();
        }

        /// <summary>
        /// Reacts to every device property change but refreshes only IsConnectionPossible.
        /// </summary>
        private void _device_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            IsConnectionPossible = _device.IsConnectionPossible;
        }

        #region Navigation

        /// <summary>
        /// Returning true makes Prism reuse this instance for each navigation to the view, which is
        /// why OnNavigatedTo detaches from the previous device.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {

        }

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            // Detaching first keeps the old device's events and collection changes from reaching
            // this view model after the switch.
            if (null != this._device)
            {
                _device.StatusChanged -= _device_StatusChanged;
                _device.FiltersChangedEvent -= _device_FiltersChangedEvent;
                _device.PropertyChanged -= _device_PropertyChanged;
                _device.Filters.CollectionChanged -= Filters_CollectionChanged;
                _device.Errors.CollectionChanged -= Errors_CollectionChanged;
                _device.DeviceLCDEvent -= _device_DeviceLCDEvent;
                _device.AlarmRaisedEvent -= _device_AlarmRaisedEvent;
                this._filtersCollection.Clear();
            }

            // Expects the value of the first navigation parameter to be the device, since every
            // following line dereferences _device.
            _device = navigationContext.Parameters.FirstOrDefault().Value as IPulsarDeviceDataModel;
            _device.StatusChanged += _device_StatusChanged;
            _device.FiltersChangedEvent += _device_FiltersChangedEvent;
            _device.PropertyChanged += _device_PropertyChanged;

            _device.DeviceLCDEvent += _device_DeviceLCDEvent;
            _device.AlarmRaisedEvent += _device_AlarmRaisedEvent;

            // Subscribing before copying the current items means changes that arrive afterwards
            // are mirrored as they happen.
            _device.Filters.CollectionChanged += Filters_CollectionChanged;
            _device.Filters.ToList().ForEach(f => this._filtersCollection.Add(f));

            // Errors are cleared on every navigation, while filters are cleared above only when a
            // previous device existed.
            this._errorsCollection.Clear();
            _device.Errors.CollectionChanged += Errors_CollectionChanged;
            _device.Errors.ToList().ForEach(e => this._errorsCollection.Add(e));

            UpdateLcdVisibility();

            this.updateFilters();

            // Drops the previous device's tracked orders and flags, then adopts the new device's
            // orders with running flags taken from Continue. When the device has no orders, every
            // subtype's flag is cleared. RemoveOrder takes the same lock again, which a C# lock
            // allows on the same thread.
            lock (_orderLock)
            {
                if (Orders != null)
                {
                    foreach (IOrder order in Orders.Values.ToList())
                    {
                        RemoveOrder(order.SubType);
                        UpdateStopIcon(order.SubType, false);
                    }
                    Orders.Clear();
                }
                ReadOnlyObservableCollection<IOrder> orders = _device.GetOrders();

                if (orders != null && orders.Count() > 0)
                {
                    foreach (var order in orders)
                    {
                        AddOrder(order);
                        UpdateStopIcon(order.SubType, order.Continue);

                    }
                }
                else
                {
                    foreach (OrderSubType subtype in Enum.GetValues(typeof(OrderSubType)).Cast<OrderSubType>())
                    {
                        UpdateStopIcon(subtype, false);
                    }
                }
            }

            // Subscribers receive the new device before the tab and state updates below.
            EventAggregator.GetEvent<UpdateDeviceEvent>().Publish(_device);

            // An optional tab index passed under DataModelNavigationParam overrides the
            // constructor's default tab. The value must be a boxed int for the cast to succeed.
            var param = navigationContext.Parameters[DataModelHelper.DataModelNavigationParam];
            if (null != param)
            {
                this.SelectedIndex = (int)param;
            }
            // UpdateDeviceState can still move an old-type device off tab 3. UpdateSelectedTab
            // then forces the tab flags to match, even when SelectedIndex did not change.
            this.UpdateDeviceState();
            this.UpdateSelectedTab();

            // Announces this view model through DataContextViewModel once it is set up for the new
            // device.
            EventAggregator.GetEvent<DataContextViewModel>().Publish(this);
        }

        private void _device_AlarmRaisedEvent(bool on)
        {
            IsAlarm = on;
        }

        private void _device_DeviceLCDEvent(IPulsarDeviceDataModel device, bool present)
        {
            UpdateLcdVisibility();
        }

        /// <summary>
        /// The chart tab is visible only with an LCD, and if it disappears while selected, the view
        /// moves to preview. SetFilters depends on LCDPresent, so it is re-queried.
        /// </summary>
        private void UpdateLcdVisibility()
        {
            IsChartVisible = _device.LCDPresent;
            ShowPreviewIfLcdIsNotPresent();
            this.SetFilters.RaiseCanExecuteChanged();
        }

        private void ShowPreviewIfLcdIsNotPresent()
        {
            if (!IsChartVisible && SelectedIndex == 2)
            {
                showPreview();
            }
        }
        #endregion
    }
}
