/*
 * Internal Prism event that delivers an IOrder payload from ModbusConnector to subscribers.
 */
using Prism.Events;
using ModbusConnector.Interfaces;
using ModbusConnector;

namespace WelriTro_3.Events
{
    class UpdateEventsOrderEvent : PubSubEvent<IOrder>
    {
    }
}
