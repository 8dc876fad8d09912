/*
 * Extends the single device node: it forwards the device's battery test and alarm events, wired
 * once with the first device, and selects the parent node with a view parameter when asked.
 */
using DeviceConfigurator.Interfaces;
using WelriTro_3.Events;
using WelriTro_3.Interfaces;
using Prism.Events;
using Prism.Regions;
using System;
using System.Collections.Generic;

namespace WelriTro_3.ViewModels.TreeViewModels
{
    internal class SingleDeviceTreeItemViewModel : SingleDeviceBaseTreeItemViewModel
    {
        public SingleDeviceTreeItemViewModel(int index, IPulsarDeviceDataModel device, DevicesTreeItemViewModel parent, IRegionManager regionManager, IEventAggregator eventAggregator) : base(index, device, parent, regionManager, eventAggregator)
        {
            EventAggregator.GetEvent<SelectParent>().Subscribe(selectParent);
        }

        protected override void UpdateDevice(IPulsarDeviceDataModel device)
        {
            // Unlike the base, later calls do nothing at all, so UpdateDeviceEvent broadcasts do
            // not refresh this node; the device's own events still do.
            if (_device == null)
            {
                base.UpdateDevice(device);
                _device.AkkuTestRaisedEvent += Device_AkkuTestRaisedEvent;
                _device.AlarmRaisedEvent += Device_AlarmRaisedEvent;
            }
        }       

        private void Device_AkkuTestRaisedEvent(bool success, List<string> errors)
        {
            EventAggregator.GetEvent<AkkuTestRaisedEvent>().Publish(new Tuple<IPulsarDeviceDataModel, bool, List<string>>(_device, success, errors));
        }

        private void selectParent(ParentSelectionWithParams obj)
        {
            // Matches the request by data model, then selects the parent and passes the parameter
            // on to its navigation.
            if (_device.Equals(obj.DataModel))
            {
                Parent.SelectWithViewParam(obj.Param);
            }
        }
    }
}
