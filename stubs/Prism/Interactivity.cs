// Stand-in for Prism's interaction request types (Prism.Interactivity.InteractionRequest): the
// notification objects a dialog's view model receives, and the interface through which the
// dialog host hands it the notification and a way to close. There is no InteractionRequest or
// popup action: the shell opens its dialogs itself.
using System;

namespace Prism.Interactivity.InteractionRequest
{
    public interface INotification
    {
        string Title { get; set; }

        object Content { get; set; }
    }

    public class Notification : INotification
    {
        public string Title { get; set; }

        public object Content { get; set; }
    }

    public interface IConfirmation : INotification
    {
        bool Confirmed { get; set; }
    }

    public class Confirmation : Notification, IConfirmation
    {
        public bool Confirmed { get; set; }
    }

    /// <summary>Implemented by a dialog's view model; the host sets both members.</summary>
    public interface IInteractionRequestAware
    {
        INotification Notification { get; set; }

        Action FinishInteraction { get; set; }
    }
}
