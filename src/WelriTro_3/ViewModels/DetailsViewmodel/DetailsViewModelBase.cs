using DeviceConfigurator.Interfaces;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using WelriTro_3.Events;

namespace WelriTro_3.ViewModels.DetailsViewmodel
{
    /// <summary>
    /// Base of the view models of the main content views, which their ribbon tabs share as
    /// DataContext. It declares the commands and toolbar flags the tabs bind; a derived view model
    /// creates the commands it serves, the others stay null. Remove is created here: it asks the
    /// devices tree to remove the shown device or group.
    /// </summary>
    public abstract class DetailsViewModelBase : WelriTroViewModelBase
    {
        /// <summary>
        /// Like the base's parameterless form, this leaves the services and Remove null.
        /// </summary>
        public DetailsViewModelBase() : base()
        {
        }

        public DetailsViewModelBase(IRegionManager regionManager, IEventAggregator eventAggregator) : base(regionManager, eventAggregator)
        {
            Remove = new DelegateCommand(remove);
        }

        /// <summary>
        /// The device or group the view shows.
        /// </summary>
        protected abstract IShareableDataModel DataModel { get; set; }

        #region Toolbar flags
        public virtual bool IsExtendedChartVisible { get; set; }

        public virtual bool DevMenuVisible { get; set; }

        public virtual bool ChartToolbarVisible { get; set; }

        public virtual bool BatteryChartToolbarVisible { get; set; }

        public virtual bool HistoryToolbarVisible { get; set; }

        public virtual bool DevActionMenuVisible { get; set; }
        #endregion

        #region Commands
        public DelegateCommand ConnectDisconnect { get; protected set; }

        public DelegateCommand BreakConnection { get; protected set; }

        public DelegateCommand AboutDevice { get; protected set; }

        public DelegateCommand ShowDeviceStatus { get; protected set; }

        /// <summary>
        /// Starts, or stops while it runs, the download named by the parameter, an OrderSubType
        /// name such as "Chart", "BatteryChart" or "Events".
        /// </summary>
        public DelegateCommand<string> LoadStopLoadData { get; protected set; }

        public DelegateCommand SetFilters { get; protected set; }

        public DelegateCommand ResetFilters { get; protected set; }

        public DelegateCommand SaveChart { get; protected set; }

        public DelegateCommand SaveChartData { get; protected set; }

        public DelegateCommand SaveBatteryChart { get; protected set; }

        public DelegateCommand SaveBatteryChartData { get; protected set; }

        public DelegateCommand SaveHistory { get; protected set; }

        public DelegateCommand ShowConfig { get; protected set; }

        public DelegateCommand ShowPreview { get; protected set; }

        public DelegateCommand ShowChart { get; protected set; }

        public DelegateCommand ShowBatteryChart { get; protected set; }

        public DelegateCommand ShowHistory { get; protected set; }

        public DelegateCommand ShowList { get; protected set; }

        public DelegateCommand ShowSynopticTable { get; protected set; }

        public DelegateCommand Remove { get; protected set; }

        public DelegateCommand RemoveDevice { get; protected set; }
        #endregion

        /// <summary>
        /// The tree item of DataModel answers RemoveEvent: it asks for confirmation and removes
        /// itself, unless it cannot be removed (the root group).
        /// </summary>
        private void remove()
        {
            EventAggregator.GetEvent<RemoveEvent>().Publish(DataModel);
        }
    }
}
