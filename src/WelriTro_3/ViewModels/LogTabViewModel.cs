/*
 * Keeps the log of one device in a diagnostics tab. Setting DataModel subscribes to the device's
 * log line event; each line becomes a numbered, time-stamped entry added on the UI thread under
 * _lockLog and, when auto-store is on, appended to the chosen text file. Commands clear the list,
 * save it or copy it to the clipboard from a snapshot taken under the same lock, and closing the
 * tab hides it and tells the diagnostics container through DiagnosticTabStateEvent.
 * UpdateDeviceEvent keeps the tab header equal to the device name.
 */
using DeviceConfigurator.Enums;
using Microsoft.Win32;
using ModbusConnector.Interfaces;
using WelriTro_3.Events;
using WelriTro_3.Interfaces;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;

namespace WelriTro_3.ViewModels
{
    public class LogTabViewModel : WelriTroViewModelBase
    {
        IPulsarDeviceDataModel _dataModel;
        Visibility _visibleTab;
        bool _autoStoreToFileChecked = false;
        string _header;

        /// <summary>
        /// Guards LogEntries between the dispatcher callback that adds entries and the commands
        /// that read or clear them.
        /// </summary>
        object _lockLog = new object();

        public DelegateCommand Clear { get; set; }

        public DelegateCommand Save { get; set; }

        public DelegateCommand Close { get; set; }

        public DelegateCommand CopyToClipboard { get; set; }

        public DelegateCommand<Object> AutoStoreToFile { get; set; }

        public ObservableCollection<Logging.Impl.LogEntry> LogEntries
        {
            get;
            set;
        }

        public bool AutoStoreToFileChecked
        {
            get { return _autoStoreToFileChecked; }
            set { SetProperty(ref _autoStoreToFileChecked, value); }
        }

        /// <summary>
        /// Path of the auto-store file; it is kept after auto-store is turned off, so turning it on
        /// again offers the same file name.
        /// </summary>
        string AutoStoreFileName
        {
            get;
            set;
        }

        /// <summary>
        /// Leaves the commands and LogEntries null and subscribes to nothing; only the constructor
        /// below gives a working tab.
        /// </summary>
        public LogTabViewModel()
        {

        }

        public LogTabViewModel(IRegionManager regionManager, IEventAggregator eventAggregator) : base(regionManager, eventAggregator)
        {
            Clear = new DelegateCommand(clearLog);
            Save = new DelegateCommand(saveLog);
            CopyToClipboard = new DelegateCommand(copyToClipboard);
            Close = new DelegateCommand(closeThisTab);
            AutoStoreToFile = new DelegateCommand<Object>(autostoreToFile);

            EventAggregator.GetEvent<UpdateDeviceEvent>().Subscribe(updateDevice);

            LogEntries = new ObservableCollection<Logging.Impl.LogEntry>();

            // The first entry is created before any device is attached, going through the running
            // application's dispatcher like any other entry.
            CreateEntry("Rozpoczęcie logowania", DiagnosticEventType.Info);
        }

        private void autostoreToFile(Object obj)
        {
            // The command parameter must be the new checkbox state as a bool; any other value
            // makes the cast throw.
            AutoStoreToFileChecked = (bool)obj;
            if(AutoStoreToFileChecked)
            {
                SaveFileDialog saveFileDialog = new SaveFileDialog();
                saveFileDialog.Filter = "Text|*.txt";
                saveFileDialog.Title = "Zapisz log jako...";
                // The first time the device name is proposed; later the file picked last time.
                saveFileDialog.FileName = string.IsNullOrEmpty(this.AutoStoreFileName) ? DataModel.Name : this.AutoStoreFileName;
                var result = saveFileDialog.ShowDialog();
                if (result != null && result.Value == true)
                {
                    AutoStoreFileName = saveFileDialog.FileName;
                }
                else
                {
                    // A cancelled dialog leaves auto-store off.
                    AutoStoreToFileChecked = false;
                }
            }
        }

        private void closeThisTab()
        {
            // Hidden, not Collapsed, so the VisibleTab setter publishes AllVisible; the
            // diagnostics container then checks which tabs are still Visible and moves the
            // selection or hides the diagnostics.
            VisibleTab = System.Windows.Visibility.Hidden;
        }

        private void copyToClipboard()
        {
            List<Logging.Impl.LogEntry> logentries = null;
            // The entries are copied under the lock and joined outside it, so a long join does not
            // hold back new entries.
            lock (_lockLog)
            {
                logentries = this.LogEntries.ToList();
            }
            string joinedLines = string.Empty;
            foreach (var row in logentries)
            {
                joinedLines += string.Format("{0}{1}", row.ToString(), Environment.NewLine);
            }
            Clipboard.SetText(joinedLines);
        }

        private void saveLog()
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.Filter = "Text|*.txt";
            saveFileDialog.Title = "Zapisz log jako...";
            saveFileDialog.ShowDialog();

            // If the file name is not an empty string open it for saving.
            if (!string.IsNullOrEmpty(saveFileDialog.FileName))
            {
                // OpenFile opens the file picked in the dialog; the writer closes it at the end of
                // the using block after one line per entry, written from a snapshot taken under
                // the lock.
                using (StreamWriter file = new StreamWriter(saveFileDialog.OpenFile()))
                {
                    List<Logging.Impl.LogEntry> entries = null;
                    lock (_lockLog)
                    {
                        entries = this.LogEntries.ToList();
                    }
                    foreach (var row in entries)
                    {
                        var line = row.ToString();
                        file.WriteLine(line);
                    }
                }
            }
        }

        private void clearLog()
        {
            lock (_lockLog)
            {
                LogEntries.Clear();
            }
        }

        void updateDevice(IPulsarDeviceDataModel obj)
        {
            // UpdateDeviceEvent is shared by all tabs; the reference check keeps only updates for
            // this tab's device.
            if (DataModel == obj)
            {
                UpdateDeviceParam(obj);
            }
        }

        void UpdateDeviceParam(IPulsarDeviceDataModel model)
        {
            Header = model.Name;
        }

        public IPulsarDeviceDataModel DataModel
        {
            get
            {
                return _dataModel;
            }
            set
            {
                // Only a changed, non-null device sets the header and gets the log line handler
                // attached.
                if (SetProperty(ref _dataModel, value))
                {
                    if (value != null)
                    {
                        UpdateDeviceParam(_dataModel);
                        _dataModel.DeviceLogLineEvent += _dataModel_DeviceLogLineEvent;
                    }
                }
            }
        }

        private void _dataModel_DeviceLogLineEvent(ModbusConnector.Interfaces.IPulsarDevice device, string line, DeviceConfigurator.Enums.DiagnosticEventType type)
        {
            CreateEntry(line, type);
        }

        private void CreateEntry(string logLine, DiagnosticEventType type)
        {
            var entry = new Logging.Impl.LogEntry();
            entry.DateTime = DateTime.Now;
            entry.Message = logLine;
            entry.EventType = type;

            try
            {
                // Invoke runs synchronously on the UI thread, so entries from the device event are
                // added to the bound collection on that thread whatever thread raises the event.
                Application.Current.Dispatcher.Invoke(()=> 
                {
                    lock (_lockLog)
                    {
                        // Index is 1-based from the count before adding, read under the lock, so
                        // after Clear numbering starts again at 1.
                        entry.Index = LogEntries.Count + 1;
                        LogEntries.Add(entry);
                    }
                });

                // The file is opened in append mode and closed after each entry, so it gathers the
                // lines logged while auto-store is on; any exception from the dispatcher or the
                // file is caught and dropped, and that log line then goes unrecorded without
                // notice.
                if (_autoStoreToFileChecked)
                {
                    using (StreamWriter file = new StreamWriter(AutoStoreFileName,true))
                    {
                        var line = entry.ToString();
                        file.WriteLine(line);
                    }
                }
            }
            catch(Exception)
            { }
        }

        public string Header
        {
            get { return _header; }
            set { SetProperty(ref _header, value); }
        }

        public Visibility VisibleTab
        {
            get { return _visibleTab; }
            set
            {
                SetProperty(ref _visibleTab, value);

                // Only Collapsed maps to AllHidden; Hidden and Visible both publish AllVisible.
                // The event is published on every set, even when the value did not change.
                DiagnosticTabState newTabState = _visibleTab == Visibility.Collapsed ? DiagnosticTabState.AllHidden : DiagnosticTabState.AllVisible;

                EventAggregator.GetEvent<DiagnosticTabStateEvent>().Publish(newTabState);
            }
        }
    }
}
