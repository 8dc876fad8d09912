/*
 * Shows the running assembly's version and build time, and turns the store and load commands into
 * StoreConfiguration and LoadConfiguration events without payload, left to their subscribers to
 * act on.
 */
using DeviceConfigurator.Enums;
using DeviceConfigurator.Interfaces;
using WelriTro_3.Events;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using System;
using System.Reflection;
using System.Windows;
using Version = System.Version;

namespace WelriTro_3.ViewModels
{
    public class SettingsViewModel : WelriTroViewModelBase
    {
        string _version;
        string _build;

        public DelegateCommand StoreConfiguration { get; set; }
        public DelegateCommand LoadConfiguration { get; set; }

        public string Version
        {
            get { return _version; }
            set { SetProperty(ref _version, value); }
        }

        public string Build
        {
            get { return _build; }
            set { SetProperty(ref _build, value); }
        }

        /// <summary>
        /// Leaves the commands, Version and Build unset.
        /// </summary>
        public SettingsViewModel() : base()
        {

        }

        public SettingsViewModel(IRegionManager regionManager, IEventAggregator eventAggregator) : base(regionManager, eventAggregator)
        {
            StoreConfiguration = new DelegateCommand(storeConfiguration);
            LoadConfiguration = new DelegateCommand(loadConfiguration);

            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            // Build counts days from the fixed base date and Revision counts two-second steps
            // since midnight, as in automatically numbered versions; e.g. Revision 18000 adds
            // 36000 s, which is ten hours.
            DateTime buildDateTime = new DateTime(2000, 1, 1).AddDays(version.Build);
            buildDateTime = buildDateTime.AddSeconds(version.Revision * 2);

            Version = version.ToString();
            Build = buildDateTime.ToString();
        }

        private void loadConfiguration()
        {
            EventAggregator.GetEvent<LoadConfiguration>().Publish();
        }

        private void storeConfiguration()
        {
            EventAggregator.GetEvent<StoreConfiguration>().Publish();
        }
    }
}
