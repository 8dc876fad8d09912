/*
 * Adds an order type and an order number to a device data holder. Both are copied from an
 * `OrderCreator` after the base constructor has run. `HolderImpl` returns this same object through
 * the plain holder interface.
 */
using DeviceConfigurator.Interfaces;
using DeviceConfigurator.Enums;

namespace DeviceConfigurator.Impl.Data
{
    class DeviceDataOrder : DeviceDataHolder, IDeviceDataOrderHolder
    {
        public DeviceDataOrder(OrderCreator creator) : base(creator)
        {
            TypeOrder = creator.TypeOrder;
            OrderNumber = creator.OrderNumber;
        }

        private OrderType _orderType;
        /// <summary>
        /// Unlike `ImagePath` in the graphic holder, setting this never calls `SetDataUpdated`.
        /// </summary>
        public OrderType TypeOrder
        {
            get
            {
                return _orderType;
            }

            set
            {
                _orderType = value;
            }
        }

        private int _orderNumber;
        public int OrderNumber
        {
            get
            {
                return _orderNumber;
            }

            set
            {
                _orderNumber = value;
            }
        }

        public IDeviceDataHolder HolderImpl { get { return this; } }

        /// <summary>
        /// `new` hides the base `Creator` type. The two extra properties are what the constructor
        /// reads to fill the order fields.
        /// </summary>
        new public class OrderCreator : Creator
        {
            public OrderType TypeOrder { get; set; }
            public int OrderNumber { get; set; }
        } 
    }
}
