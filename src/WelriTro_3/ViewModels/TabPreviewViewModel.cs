/*
 * Builds and maintains the graphic preview of the current device. When an UpdateDeviceEvent
 * arrives, the device model on the data binder is swapped, and each status change of that model
 * clears RectItems and rebuilds it from the binder's graphic holder. Each item is wired to the
 * device model's enable events and to this class's button and error handlers. ClearGraphicItems
 * must unhook those while DataBinder.DeviceModel still refers to the model they were hooked to.
 * Button presses either toggle an input value or queue and run an order, and error indicators
 * reorder items within their group.
 */
namespace WelriTro_3.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Reflection;
    using System.Windows;

    using DeviceConfigurator.Impl.Data.TypeData;
    using Interfaces;


    using global::Prism.Events;
    using global::Prism.Regions;

    internal class TabPreviewViewModel : WelriTroViewModelBase
    {
        private string _imagePath;

        #region Realized methods
        public delegate void PreviewDataChanged(TabPreviewViewModel sender);

        /// <summary>
        /// Raised with this view model on every holder change the binder reports; it carries no
        /// details of the change.
        /// </summary>
        public event PreviewDataChanged DataChanged;

        public ObservableCollection<DeviceData.GraphicDataViewModel> RectItems { get; set; }

        #endregion

        public IDeviceDataBinder DataBinder { get; private set; }

        public string ImagePath
        {
            get { return _imagePath; }
            set { SetProperty(ref _imagePath, value); }
        }

        public TabPreviewViewModel(IRegionManager regionManager, IEventAggregator eventAggregator) : base(regionManager, eventAggregator)
        {
            RectItems = new ObservableCollection<DeviceData.GraphicDataViewModel>();

            DataBinder = DeviceDataInterface.CreateDataBinder();
            DataBinder.HolderChanged += DataBinder_HolderChanged;
            EventAggregator.GetEvent<Events.UpdateDeviceEvent>().Subscribe(DeviceChanged);
            ImagePath = string.Empty;
        }

        private void DataBinder_HolderChanged(IDeviceDataBinder binder, DeviceConfigurator.Interfaces.IDeviceDataHolder holder)
        {
            DataChanged?.Invoke(this);
        }

        private void DeviceChanged(IPulsarDeviceDataModel obj)
        {
            // Clearing has to run before the new model is assigned, because ClearGraphicItems
            // unsubscribes the items from whatever DataBinder.DeviceModel holds at that moment.
            if (DataBinder.DeviceModel != null)
            {
                DataBinder.DeviceModel.StatusChanged -= DeviceModel_StatusChanged;
                ClearGraphicItems();
            }

            DataBinder.DeviceModel = obj;
            DataBinder.DeviceModel.StatusChanged += DeviceModel_StatusChanged;
            // Items are only rebuilt if the new model is already connected; otherwise the image is
            // cleared and RectItems stays empty.
            UpdateState();
        }

        private void DeviceModel_StatusChanged(object sender, Enums.DeviceModelConnectionState e)
        {
            Console.WriteLine($"{GetType().ToString()} device status changed with state {e}");
            // The clear and rebuild are queued on the application's dispatcher rather than run in
            // the handler. With no Application.Current, the change is only logged and the items
            // are left as they are.
            if (Application.Current != null)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    ClearGraphicItems();
                    UpdateState();
                }));
            }
        }

        private void ClearGraphicItems()
        {
            foreach (var RectItem in RectItems)
            {
                RectItem.ButtonPressedEvent -= ViewModel_ButtonPressedEvent;
                RectItem.ErrorIndicatorEvent -= ViewModel_ErrorIndicatorEvent;
                // Each item is unhooked from both enable events because UpdateState subscribed it
                // to only one of them, depending on its holder type.
                DataBinder.DeviceModel.OrderElementEnabledEvent -= RectItem.Device_OrderElementEnabledEvent;
                DataBinder.DeviceModel.DataElementEnabledEvent -= RectItem.Device_DataElementEnabledEvent;
            }
            RectItems.Clear();
        }
        private void UpdateState()
        {
            // ReSharper disable once InconsistentNaming
            var deviceModel = DataBinder.DeviceModel;
            // Returning here adds no items, and every caller clears RectItems first, so a
            // disconnected device shows an empty list and no image.
            if (deviceModel == null || !deviceModel.IsConnected)
            {
                ImagePath = string.Empty;
                return;
            }
            ImagePath = DataBinder.DeviceImage;
            
            foreach (var data in DataBinder.GraphicHolder.Data)
            {
                // ReSharper disable once InconsistentNaming
                var graph = data as DeviceConfigurator.Interfaces.IGraphicDeviceData;
                DeviceConfigurator.Interfaces.IDeviceData connectedData = null;
                bool hasProblem = false;
                bool isOrder = false;
                bool isInput = false;
                // With an empty HolderId the item has no connected data and is neither order nor
                // input, so it becomes a plain non-clickable view model. A missing holder or data
                // id only sets DataProblem; other exceptions propagate.
                if (graph.HolderId != Guid.Empty)
                {
                    try
                    {
                        var dataHolder = deviceModel.DataHolder(graph.HolderId);
                        connectedData = dataHolder.DeviceData(graph.DataId);
                        isOrder = dataHolder is DeviceConfigurator.Interfaces.IDeviceDataOrderHolder;
                        isInput = dataHolder.IsInput;
                    }
                    catch (KeyNotFoundException ex)
                    {
                        Console.WriteLine(ex.Message);
                        hasProblem = true;
                    }
                }

                var creator = new DeviceData.GraphicDataViewModel.Creator
                {
                    Data = graph,
                    ConnectedData = connectedData,
                    DataProblem = hasProblem,
                    Enabled = true,
                    IsHitTestVisible = isOrder || isInput
                };


                // Only items linked to an order holder or an input holder get the clickable button
                // view model.
                var viewModel = creator.IsHitTestVisible
                    ? new DeviceData.GraphicDataButtonViewModel(creator)
                    : new DeviceData.GraphicDataViewModel(creator);

                viewModel.ButtonPressedEvent += ViewModel_ButtonPressedEvent;
                viewModel.ErrorIndicatorEvent += ViewModel_ErrorIndicatorEvent;

                // Order-holder items listen to OrderElementEnabledEvent; every other item,
                // including unlinked ones, listens to DataElementEnabledEvent.
                if (isOrder) deviceModel.OrderElementEnabledEvent += viewModel.Device_OrderElementEnabledEvent;
                else DataBinder.DeviceModel.DataElementEnabledEvent += viewModel.Device_DataElementEnabledEvent;

                RectItems.Add(viewModel);
            }
            // The items are notified only after all of them are in RectItems, and the device model
            // is notified last.
            RectItems.ToList().ForEach(i => i.OnAfterConnectedToView());
            deviceModel.OnAfterConnectedToView();
        }

        private void ViewModel_ErrorIndicatorEvent(DeviceData.GraphicDataViewModel model)
        {
            // Collects the other members of the model's group and rebuilds their order with the
            // non-always-on-top members first, then the model, then the always-on-top members. For
            // example, the group A, B (always on top), C with model M becomes A, C, M, B.
            var currentGroup = 
                RectItems.
                Where(r => !r.Equals(model) && r.GroupName == model.GroupName);
            var sorted = new List<DeviceData.GraphicDataViewModel>();
            var alwaysOnTopGroup = currentGroup.Where(r => r.AlwaysOnTopInGroup);
            List<DeviceData.GraphicDataViewModel> items = currentGroup.ToList();
            items.RemoveAll(r => alwaysOnTopGroup.Contains(r)); 
            sorted.AddRange(items);
            sorted.Add(model);
            sorted.AddRange(alwaysOnTopGroup);

            // The new order is applied later on the dispatcher: the group's items are removed and
            // appended at the end of RectItems, so items of other groups keep their relative order
            // ahead of them.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                sorted.ForEach(e => RectItems.Remove(e));
                RectItems.AddRange(sorted);
            }));
        }

        private void ViewModel_ButtonPressedEvent(DeviceData.GraphicDataViewModel model)
        {
            DeviceConfigurator.Interfaces.IDeviceDataHolder dataHolder = null;
            IList<DeviceConfigurator.Interfaces.IDeviceDataHolder> holders = DataBinder.DeviceModel.DeviceDataHolders();
            var found = false;
            // Finds the first holder containing data with the same InternalId as the pressed
            // item's connected data. If none matches, dataHolder stays null and the press does
            // nothing.
            foreach (var holder in holders)
            {
                foreach (var data in holder.Data)
                {
                    if (data.InternalId == model.ConnectedData.InternalId)
                    {
                        dataHolder = holder;
                        found = true;
                        break;
                    }
                    if (found) break;
                }
                if (found) break;
            }
            if (dataHolder != null && dataHolder.IsInput)
            {
                // An input's value is toggled by reading it as a boolean and writing back the
                // negation.
                model.ConnectedData.Value = !Convert.ToBoolean(model.ConnectedData.Value);
            }
            else if (dataHolder is DeviceConfigurator.Interfaces.IDeviceDataOrderHolder)
            {
                DeviceConfigurator.Interfaces.IDeviceDataOrderHolder orderHolder = dataHolder as DeviceConfigurator.Interfaces.IDeviceDataOrderHolder;
                // An order holder press creates a new order from the holder's implementation and
                // sets its subtype. The order is added to the device model's execution list before
                // it is executed.
                var order = ModbusConnector.Interfaces.Connector.FactoryInstance().CreateOrder(orderHolder.HolderImpl);
                order.SubType = DeviceConfigurator.Enums.OrderSubType.AkkuTest;

                DataBinder.DeviceModel.AddOrderToExecute(order);
                order.Execute();
            }
        }

    }
}
