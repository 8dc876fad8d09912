using System;
using Prism.Commands;
using Prism.Events;
using Prism.Interactivity.InteractionRequest;
using Prism.Regions;

namespace WelriTro_3.ViewModels.Notifications
{
    /// <summary>
    /// Base of dialog view models: the dialog host hands over the notification the dialog was
    /// opened with and the way to close it, which CloseCommand uses.
    /// </summary>
    public class ClosableNotificationViewModel : WelriTroViewModelBase, IInteractionRequestAware
    {
        protected INotification _notification;

        public ClosableNotificationViewModel(IRegionManager regionManager, IEventAggregator eventAggregator) : base(regionManager, eventAggregator)
        {
            CloseCommand = new DelegateCommand(close);
        }

        public DelegateCommand CloseCommand { get; private set; }

        /// <summary>
        /// Set by the dialog host; closes the dialog.
        /// </summary>
        public Action FinishInteraction { get; set; }

        public virtual INotification Notification
        {
            get { return _notification; }
            set { SetProperty(ref _notification, value); }
        }

        private void close()
        {
            FinishInteraction?.Invoke();
        }
    }
}
