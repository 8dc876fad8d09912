/*
 * Declares two Prism events with no payload, so subscribers receive only the notification.
 */
using Prism.Events;
using WelriTro_3.Interfaces;

namespace WelriTro_3.Events
{
    public class RaiseCanExecuteEvent : PubSubEvent
    {

    }
    public class DisconnectAllDevicesEvent : PubSubEvent
    {

    }
}
