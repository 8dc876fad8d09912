using DeviceConfigurator.Enums;
using DeviceConfigurator.Interfaces;
using ModbusConnector.Interfaces;
using Prism.Events;
using Prism.Regions;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using WelriTro_3.Enums;
using WelriTro_3.Events;
using WelriTro_3.Interfaces;

namespace WelriTro_3.ViewModels.OrdersTab
{
    /// <summary>
    /// Base of the tabs that show the records of one kind of order (charts, battery chart,
    /// history). It follows the device shown in the details view: the derived tab gets the
    /// device's order holder for its subtype, the device's LCD presence and the device's current
    /// order of that subtype. Records of the current order reach the derived tab as they arrive.
    /// </summary>
    public abstract class OrdersTabViewModel : WelriTroViewModelBase
    {
        /// <summary>
        /// Separator of the values within one line of an exported CSV file.
        /// </summary>
        protected const string ExportRecordDelimiter = ";";

        protected IOrder _order;
        protected IPulsarDeviceDataModel _device;

        private readonly OrderSubType _subType;
        private IDeviceDataHolder _holder;
        private Visibility _visible = Visibility.Visible;

        public OrdersTabViewModel(IRegionManager regionManager, IEventAggregator eventAggregator, OrderSubType subType)
            : base(regionManager, eventAggregator)
        {
            _subType = subType;
            EventAggregator.GetEvent<UpdateDeviceEvent>().Subscribe(DeviceChanged);
        }

        public Visibility Visible
        {
            get { return _visible; }
            set { SetProperty(ref _visible, value); }
        }

        /// <summary>
        /// Makes the order current and starts it. The details view queues a download's order on
        /// the device and publishes it, but nothing else starts it (the screen tab starts its own
        /// orders the same way). The previous order is let go first; records the order already
        /// holds are shown before it runs. A null order only clears the tab.
        /// </summary>
        public void UpdateOrder(IOrder order)
        {
            SetOrder(order);
            if (_order != null)
            {
                _order.Execute();
            }
        }

        /// <summary>
        /// Subscribed to the tab's export event.
        /// </summary>
        protected void ExportToFile()
        {
            OnExportToFile();
        }

        protected virtual void OnExportToFile()
        {
        }

        protected virtual void OnDeviceLcdEvent(bool present)
        {
        }

        protected virtual void OnOrderFinishedExecution(bool success)
        {
        }

        /// <summary>
        /// Runs after the current order has been replaced, before its existing records are added.
        /// </summary>
        protected virtual void OnBeforeOrderUpdated()
        {
        }

        /// <summary>
        /// Runs on the UI thread when the current order starts, before its first record arrives.
        /// </summary>
        protected virtual void OnBeforeOrderExecuted()
        {
        }

        /// <summary>
        /// Receives the device's order holder for this subtype, or null when the device has none,
        /// whenever it changes; the tab lays itself out from it.
        /// </summary>
        protected abstract void UpdateHolderOrder(IDeviceDataHolder holder);

        /// <summary>
        /// Receives the records the current order held when it became current.
        /// </summary>
        protected abstract void AddItems(IList<IOrderRecord> items);

        /// <summary>
        /// Receives records added to the current order while it runs, on the order's thread.
        /// </summary>
        protected abstract void AddNewItems(IList orderRecords);

        /// <summary>
        /// Subscribed to the tab's update event, which carries a new download's order; the tab
        /// passes it to UpdateOrder.
        /// </summary>
        protected abstract void NewOrder(IOrder order);

        /// <summary>
        /// Runs on every navigation to a device's details, for the same device too. The derived
        /// tab is given the new device's holder and LCD presence, and the device's own order of
        /// this subtype, if any, becomes the current one without being started again.
        /// </summary>
        private void DeviceChanged(IPulsarDeviceDataModel device)
        {
            if (_device != null)
            {
                _device.StatusChanged -= Device_StatusChanged;
                _device.DeviceLCDEvent -= Device_DeviceLCDEvent;
            }

            _device = device;
            _device.StatusChanged += Device_StatusChanged;
            _device.DeviceLCDEvent += Device_DeviceLCDEvent;

            _holder = FindHolder();
            UpdateHolderOrder(_holder);
            OnDeviceLcdEvent(_device.LCDPresent);

            ReadOnlyObservableCollection<IOrder> orders = _device.GetOrders();
            SetOrder(orders == null ? null : orders.FirstOrDefault(o => o.SubType == _subType));
        }

        private void SetOrder(IOrder order)
        {
            if (_order != null)
            {
                _order.Records.CollectionChanged -= Records_CollectionChanged;
                _order.FinishedExecution -= Order_FinishedExecution;
                _order.BeginExecution -= Order_BeginExecution;
            }

            _order = order;
            OnBeforeOrderUpdated();

            if (_order != null)
            {
                // Hooked before the existing records are copied, so none added in between is
                // lost; such a record may then come twice.
                _order.Records.CollectionChanged += Records_CollectionChanged;
                _order.FinishedExecution += Order_FinishedExecution;
                _order.BeginExecution += Order_BeginExecution;
                AddItems(_order.Records.ToList());
            }
        }

        /// <summary>
        /// The device's order holders are only known once it is connected, and they are rebuilt
        /// on every connection; which one serves the history also depends on the LCD. So the
        /// holder is looked up again on these events, and the tab is rebuilt only when it changed.
        /// Both events come from the connection thread.
        /// </summary>
        private void Device_StatusChanged(IPulsarDeviceDataModel sender, DeviceModelConnectionState state)
        {
            if (Application.Current != null)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(CheckHolder));
            }
        }

        private void Device_DeviceLCDEvent(IPulsarDeviceDataModel device, bool present)
        {
            if (Application.Current != null)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    CheckHolder();
                    OnDeviceLcdEvent(present);
                }));
            }
        }

        /// <summary>
        /// Runs on the UI thread, since the derived tabs rebuild bound collections.
        /// </summary>
        private void CheckHolder()
        {
            IDeviceDataHolder holder = FindHolder();
            if (holder != _holder)
            {
                _holder = holder;
                UpdateHolderOrder(_holder);
                // The rebuilt tab is given the current order's records again.
                SetOrder(_order);
            }
        }

        /// <summary>
        /// The same choice the details view makes when it starts a download: the memory read with
        /// the subtype's own order number (0x4D chart, 0x42 events, 0x44 battery chart), else any
        /// memory read; for the events of a device without LCD, the short failure report.
        /// </summary>
        private IDeviceDataHolder FindHolder()
        {
            if (_device == null)
            {
                return null;
            }

            IEnumerable<IDeviceDataHolder> holders = _device.DeviceDataHolders().Where(h => h.HolderDataType == DeviceDataHolderType.Order);
            IEnumerable<IDeviceDataHolder> memoryReads = holders.Where(h => ((IDeviceDataOrderHolder)h).TypeOrder == OrderType.MemoryRead);
            int orderNumber;

            switch (_subType)
            {
                case OrderSubType.Chart:
                    orderNumber = 0x4D;
                    break;
                case OrderSubType.Events:
                    orderNumber = 0x42;
                    break;
                case OrderSubType.BatteryChart:
                    orderNumber = 0x44;
                    break;
                default:
                    return null;
            }

            IDeviceDataHolder holder = memoryReads.Where(h => ((IDeviceDataOrderHolder)h).OrderNumber == orderNumber).FirstOrDefault();
            if (holder == null)
            {
                if (_subType == OrderSubType.Events && !_device.LCDPresent)
                {
                    holder = holders.Where(h => ((IDeviceDataOrderHolder)h).TypeOrder == OrderType.ShortFailureRaport).FirstOrDefault();
                }
                else
                {
                    holder = memoryReads.FirstOrDefault();
                }
            }

            return holder;
        }

        private void Records_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Records are only ever added to an order, one at a time.
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                AddNewItems(e.NewItems);
            }
        }

        private void Order_FinishedExecution(IOrder order, bool success)
        {
            OnOrderFinishedExecution(success);
        }

        private void Order_BeginExecution(IOrder order)
        {
            OnBeforeOrderExecuted();
        }
    }
}
