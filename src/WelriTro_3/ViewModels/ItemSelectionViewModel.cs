/*
 * Backs an item selection dialog shown through a Prism interaction request. The host sets
 * Notification, which keeps only an ItemSelectionNotification, and FinishInteraction. The select
 * command copies SelectedItem into the notification and marks it confirmed, the cancel command
 * clears the selection and marks it unconfirmed, and both then call FinishInteraction to end the
 * dialog.
 */
using Prism.Commands;
using Prism.Events;
using Prism.Interactivity.InteractionRequest;
using Prism.Regions;

namespace WelriTro_3.ViewModels
{
    public class ItemSelectionViewModel : WelriTroViewModelBase, IInteractionRequestAware
    {
        private ItemSelection.ItemSelectionNotification notification;

        public DelegateCommand SelectItemCommand { get; private set; }

        public DelegateCommand CancelCommand { get; private set; }

        public ItemSelection.SelectableItem SelectedItem { get; set; }

        public bool SingleSelection { get; set; }

        public ItemSelectionViewModel(IRegionManager regionManager, IEventAggregator eventAggregator) : base(regionManager, eventAggregator)
        {
            SelectItemCommand = new DelegateCommand(acceptSelectedItem);
            CancelCommand = new DelegateCommand(cancelInteraction);
        }

        private void cancelInteraction()
        {
            if (notification != null)
            {
                notification.SelectedItem = null;
                notification.Confirmed = false;
            }
            // FinishInteraction is called even without a notification, so the host must have set
            // it before either command runs.
            FinishInteraction();
        }

        private void acceptSelectedItem()
        {
            if (notification != null)
            {
                notification.SelectedItem = SelectedItem;
                notification.Confirmed = true;
            }
            FinishInteraction();
        }

        public System.Action FinishInteraction { get; set; }

        public INotification Notification
        {
            get
            {
                return this.notification;
            }
            set
            {
                // Any other notification type is ignored, keeping the earlier one.
                if (value is ItemSelection.ItemSelectionNotification)
                {
                    this.notification = value as ItemSelection.ItemSelectionNotification;
                    RaisePropertyChanged("Notification");
                }
            }
        }
    }
}
