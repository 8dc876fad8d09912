/*
 * Feeds a device's event-history records into a grid, with columns built from the order's data
 * structure and rows added as order records arrive. Records come through AddItems or AddNewItems,
 * are marshalled onto the UI dispatcher, and are placed at the front or back of _members depending
 * on which end's timestamp they are nearer. Filter selections arrive via HistoryFilterItemEvent
 * and swap the Filter predicate on the Events view, matching each record's second data element
 * against FilterItem.ValueToCompare. Short failure report orders bypass filtering, and export
 * writes device details, visible headers and record values to a user-chosen CSV file.
 */
using DeviceConfigurator;
using DeviceConfigurator.Enums;
using DeviceConfigurator.Interfaces;
using Microsoft.Win32;
using ModbusConnector.Interfaces;
using OxyPlot;
using WelriTro_3.DataModels;
using WelriTro_3.Events;
using WelriTro_3.Properties;
using WelriTro_3.ViewModels.OrdersTab;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace WelriTro_3.ViewModels
{
    public class TabHistoryViewModel : OrdersTabViewModel
    {
        /// <summary>
        /// Backing store for Events; it is only changed inside dispatcher callbacks, so the view
        /// sees changes on the UI thread.
        /// </summary>
        private ObservableCollection<RecordElement> _members { get; set; }

        public ListCollectionView Events { get; set; }
        public DelegateCommand MouseDoubleClick { get; private set; }

        public ObservableCollection<DataGridColumn> Columns { get; private set; } = new ObservableCollection<DataGridColumn>();
        private object _recordsLock = new object();
        private object _itemsLock = new object();
        /// <summary>
        /// When true, Filter accepts every record; it is set for ShortFailureRaport orders.
        /// </summary>
        private bool _disableFilters;
        /// <summary>
        /// The selected subset from the latest UpdateFilter call, while _allFilters holds the
        /// device's full list, reloaded on every UpdateColumns.
        /// </summary>
        private List<FilterItem> _filters;
        private ObservableCollection<FilterItem> _allFilters;

        public TabHistoryViewModel(IRegionManager regionManager, IEventAggregator eventAggregator)
            : base(regionManager, eventAggregator, OrderSubType.Events)
        {
            EventAggregator.GetEvent<UpdateEventsOrderEvent>().Subscribe(NewOrder);
            EventAggregator.GetEvent<ExportHistoryToFile>().Subscribe(ExportToFile);
            eventAggregator.GetEvent<HistoryFilterItemEvent>().Subscribe(UpdateFilter);

            _members = new ObservableCollection<RecordElement>();
            Events = new ListCollectionView(_members);
            MouseDoubleClick = new DelegateCommand(ListDoubleClick);
        }

        protected override void OnExportToFile()
        {
            // Returning here also keeps the FirstOrDefault and LastOrDefault calls below from
            // seeing an empty collection.
            if (_members.Count == 0)
            {
                InfoDetails details = new InfoDetails()
                {
                    Message = Resources.NoRecordsToExport,
                    Image = MessageBoxImage.Asterisk,
                    Title = Resources.ExportDeviceHistory
                };
                EventAggregator.GetEvent<Info>().Publish(details);
                return;
            }

            string[] filters = new string[] { Resources.FileCsv };
            SaveFileDialog dlg = new SaveFileDialog { Filter = String.Join("", filters) };
            // The date range comes from the first and last members, which AddRecord keeps roughly
            // in time order.
            string fileName = string.Format("{0} - {1} {2} - {3}", Resources.History, _device.Name, _members.FirstOrDefault().GetDateTime(true).ToShortDateString(), _members.LastOrDefault().GetDateTime(true).ToShortDateString());
            dlg.FileName = fileName;

            if (dlg.ShowDialog() == true)
            {
                StringBuilder sb = new StringBuilder();
                WelriTro_3.Interfaces.IDeviceInfo deviceInfo = _device.GetDeviceInfo();
                // Joining a single-element array yields that element unchanged, so no delimiter
                // appears in these device-info lines.
                string line = String.Join(ExportRecordDelimiter, new string[] { deviceInfo.Name });
                sb.AppendLine(string.Format("{0} {1}", Resources.DeviceName, line));
                line = String.Join(ExportRecordDelimiter, new string[] { deviceInfo.PoverVersion });
                sb.AppendLine(string.Format("{0} {1}", Resources.DeviceType, line));
                line = String.Join(ExportRecordDelimiter, new string[] { deviceInfo.CurrentAddres });
                sb.AppendLine(string.Format("{0} {1}", Resources.DeviceAddressType, line));
                line = String.Join(ExportRecordDelimiter, new string[] { DateTime.Now.ToString() });
                sb.AppendLine(string.Format("{0} {1}", Resources.ExportTime, line));

                // Columns holds only the visible data items, and each row below also keeps only
                // visible elements, so headers and values line up.
                line = String.Join(ExportRecordDelimiter, Columns.Select(c => c.Header).ToArray());
                sb.AppendLine(line);
                foreach (RecordElement record in _members)
                {
                    line = String.Join(ExportRecordDelimiter, record.DataElements.Where(c => c.IsVisible).Select(c => c.Value).ToArray());
                    sb.AppendLine(line);
                }

                using (StreamWriter sw = new StreamWriter(dlg.FileName))
                {
                    sw.WriteLine(sb.ToString());
                }
            }
        }

        protected override void UpdateHolderOrder(IDeviceDataHolder holder)
        {
            // A null holder clears the columns and reapplies the selected filters but leaves
            // _disableFilters as it was.
            IList<IDeviceData> structure = holder?.Data;
            UpdateColumns(structure);

            if (holder != null)
            {
                if (((IDeviceDataOrderHolder)holder).TypeOrder == OrderType.ShortFailureRaport)
                {
                    _disableFilters = true;
                    return;
                }

                _disableFilters = false;
            }
        }

        private void UpdateColumns(IList<IDeviceData> datas)
        {
            Columns.Clear();

            if (datas != null)
            {
                // The binding index is the position in the full list, not the column position. For
                // example, if items 0 and 2 are visible and item 1 is hidden, the two columns bind
                // to DataElements[0] and DataElements[2].
                for (int i = 0; i < datas.Count; i++)
                {
                    IDeviceData row = datas[i];
                    if (!row.IsVisible)
                    {
                        continue;
                    }

                    // Only the text before the first '#' becomes the header, so a name like
                    // "Code#x" shows as "Code".
                    string name = row.Name.Split('#')[0];

                    Columns.Add(new DataGridTextColumn
                    {
                        Header = name,
                        Binding = new Binding(string.Format("DataElements[{0}].Value", i))
                    });
                }
            }

            _allFilters = _device.Filters;
            // This reapplies whichever device filters are currently selected, so a column rebuild
            // keeps the view's filter state in sync.
            UpdateFilter(_allFilters.Where(f => f.IsSelected).ToList());
        }

        protected override void NewOrder(IOrder obj)
        {
            UpdateOrder(obj);
        }

        protected override void OnBeforeOrderUpdated()
        {
            ClearMembers();
        }

        protected override void OnBeforeOrderExecuted()
        {
            UpdateColumns(_order.DataSource);

            if (_allFilters != null)
            {
                // This marks the "all values" item as selected, but it does not call UpdateFilter,
                // so the view's predicate is not changed here.
                _allFilters.Where(f => f.AllValues).First().IsSelected = true;
            }

            if (_order.OrderType == OrderType.ShortFailureRaport)
            {
                _disableFilters = true;
                return;
            }

            _disableFilters = false;
        }

        private void ClearMembers()
        {
            // The clear is queued on the dispatcher rather than run at once, so it runs in order
            // with record additions queued the same way.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                lock (_recordsLock)
                {
                    _members.Clear();
                }
            }));
        }

        private bool Filter(object obj)
        {
            if (_disableFilters)
            {
                return true;
            }

            RecordElement elem = (RecordElement)obj;
            IOrderRecord record = elem.Record;
            // The record code is the second data element converted to int. For example, with
            // selected filters {5} and all filters {5,7}, a record with code 5 is shown, 7 is
            // hidden, and 9 is shown because no filter covers it.
            List<FilterItem> filter = _filters.FindAll(f => (f.ValueToCompare) == Convert.ToInt32(record.DataElements[1].Value));
            List<FilterItem> allFilter = _allFilters.ToList().FindAll(f => (f.ValueToCompare) == Convert.ToInt32(record.DataElements[1].Value));

            return filter.Count > 0 || allFilter.Count == 0;
        }

        private void UpdateFilter(List<FilterItem> filters)
        {
            _filters = filters;
            // A null list, or a list holding only the all-values item, removes the predicate so
            // every record shows. Invoke blocks until the UI thread applies the change.
            if (filters == null || (_filters.Count == 1 && _filters[0].AllValues))
            {
                Application.Current.Dispatcher.Invoke(()=> Events.Filter = null);
            }
            else
            {
                Application.Current.Dispatcher.Invoke(() => Events.Filter = Filter);
            }
        }

        private void ListDoubleClick()
        {
        }

        protected override void AddNewItems(System.Collections.IList orderRecords)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                foreach (object obj in orderRecords)
                {
                    // Items that are not IOrderRecord become null here and are still passed to
                    // AddRecord.
                    IOrderRecord rec = obj as IOrderRecord;
                    AddRecord(rec);
                }
            }));
        }

        protected override void AddItems(IList<IOrderRecord> orderRecords)
        {
            // The lock is held only while the work is queued; the records themselves are added
            // later on the UI thread.
            lock (_itemsLock)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() => orderRecords.ToList().ForEach(r =>
                {
                    AddRecord(r);
                })));
            }
        }

        private void AddRecord(IOrderRecord record)
        {
            bool add = true;
            // For example, with the first record at 10:00 and the last at 12:00, a 09:30 record is
            // 30 minutes from the first and 2.5 hours from the last, so it is inserted at the
            // front. An 11:50 record is appended, and a tie also appends.
            if (_members.Count > 0)
            {
                DateTime firstTimeStamp = _members.First().GetDateTime(true);
                DateTime lastTimeStamp = _members.Last().GetDateTime(true);
                DateTime recordTimeStamp = record.GetDateTime(true);
                TimeSpan firstTimeSpan = recordTimeStamp - firstTimeStamp;
                TimeSpan secondTimeSpan = recordTimeStamp - lastTimeStamp;
                if (firstTimeSpan.Duration() < secondTimeSpan.Duration())
                {
                    add = false;
                }
            }

            InsertAddRecord(record, add);
        }

        private void InsertAddRecord(IOrderRecord rec, bool add)
        {
            // Enables the filter item matching this record's code so it becomes selectable; codes
            // with no matching filter item are skipped.
            FilterItem item = _allFilters.Where(i => (i.ValueToCompare) == Convert.ToInt32(rec.DataElements[1].Value)).FirstOrDefault();

            if (item != null)
            {
                item.IsEnabled = true;
            }

            if (add)
            {
                _members.Add(new RecordElement(rec));
            }
            else
            {
                _members.Insert(0, new RecordElement(rec));
            }
        }
    }
}
