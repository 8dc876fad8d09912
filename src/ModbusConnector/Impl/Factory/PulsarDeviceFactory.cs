/*
 * Singleton factory that builds PulsarDevice objects from data holders supplied by
 * GlobalConfLoader.Instance. CreateDevice seeds a new device with the startup holders for its
 * device type, and FillDataHolderType appends only the startup holders of one holder type.
 * FillWithDataHolders reads the device's info and connection holders, replaces all holders with
 * the additional configuration found for that info holder, then hands the two saved holders back
 * through UpdateSystemDataHolders. CreateOrder turns an order holder's data into a PulsarOrder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DeviceConfigurator.Enums;
using DeviceConfigurator.Interfaces;
using ModbusConnector.Impl.Device;
using ModbusConnector.Impl.Orders;
using ModbusConnector.Interfaces;

namespace ModbusConnector.Impl.Factory
{
    public class PulsarDeviceFactory : IPulsarDeviceFactory
    {
        private static PulsarDeviceFactory _thisInstance;
        /// <summary>
        /// Creates the shared instance on the first call and returns that same object on later
        /// calls.
        /// </summary>
        public static PulsarDeviceFactory Instance()
        {
            if (_thisInstance == null)
            {
                _thisInstance = new PulsarDeviceFactory();
            }

            return _thisInstance;
        }

        private PulsarDeviceFactory()
        {

        }
		public IPulsarDevice CreateDevice(CreateDeviceType type)
		{
			PulsarDevice device = new PulsarDevice(type);

			var holders = GlobalConfLoader.Instance.LoadStartupConfiguration(type);
			foreach (IDeviceDataHolder holder in holders)
				device.AddDataHolder(holder);

			return device;
		}

		public IDeviceData CreateDeviceData(DeviceDataType dataType)
		{
			return null;
		}

	    public void FillDataHolderType(PulsarDevice device, DeviceDataHolderType holderType, CreateDeviceType type)
	    {
	        // Reloads the startup configuration for the device type and appends only the holders
	        // whose HolderDataType equals holderType.
	        GlobalConfLoader.Instance.LoadStartupConfiguration(type)
	            .Where(d => d.HolderDataType == holderType)
	            .ToList()
                .ForEach(h => device.AddDataHolder(h));
	    }

	    public void FillWithDataHolders(PulsarDevice device)
	    {
            // Both holders are captured before ClearDataHolders so they can be handed back after
            // the swap.
            var infoHolder = device.DataHolder(DeviceDataHolderType.InfosData);
            var connectionHolder = device.DataHolder(DeviceDataHolderType.ConnectionData);

            var additionalDataHolders = GlobalConfLoader.Instance.LoadAdditionalConfiguration(infoHolder);

	        if (additionalDataHolders == null)
	        {
	            // Lists every info datum in the error text, one per line and each ending with ';',
	            // e.g. data [a, b] gives "\na;\nb;".
	            string data = string.Empty;
	            foreach (var d in infoHolder.Data)
	            {
	                data += "\n" + string.Format("{0};", d);
	            }

	            throw new Exception(string.Format("Nie znaleziono konfiguracji: {0}", data));
	        }

            // Clearing first means the device ends up holding only the additional holders plus the
            // restored system holders.
            device.ClearDataHolders();

	        foreach (var holder in additionalDataHolders)
	            device.AddDataHolder(holder);

            device.UpdateSystemDataHolders(new List<IDeviceDataHolder> { infoHolder, connectionHolder });

	    }

	    public IOrder CreateOrder(IDeviceDataHolder orderHolder)
	    {
	        var orderData = orderHolder as IDeviceDataOrderHolder;
	        PulsarOrder order = null;
            // A holder that is not an IDeviceDataOrderHolder yields null rather than an exception.
            if(orderData != null)
	            order = new PulsarOrder(orderData.TypeOrder, orderHolder.Data);
	       
            return order;
	    }
	}
}
