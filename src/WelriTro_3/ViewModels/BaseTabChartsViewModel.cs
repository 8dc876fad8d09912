/*
 * Maintains a set of chart view models for order data and keeps them in step with incoming
 * records. When a device holder arrives, the existing charts are dropped and a derived class
 * builds new ones through CreateCharts. Each new chart is added through AddChart and seeded with
 * the buffered records. Later record batches from AddItems and AddNewItems go to every chart under
 * the shared _chartsLock. Records can also be saved as CSV, and the selected chart can be exported
 * as an image or document through a save dialog.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using DeviceConfigurator.Enums;
using DeviceConfigurator.Interfaces;
using ModbusConnector.Enums;
using ModbusConnector.Interfaces;
using Prism.Events;
using Prism.Regions;
using WelriTro_3.Enums;
using WelriTro_3.Events;
using WelriTro_3.Interfaces;
using WelriTro_3.Properties;
using WelriTro_3.Views;
using Microsoft.Win32;
using System.IO;
using System.Text;
using WelriTro_3.ViewModels.OrdersTab;

namespace WelriTro_3.ViewModels
{
    public abstract class BaseTabChartsViewModel : OrdersTabViewModel
    {
        ObservableCollection<TabChartViewModel> _charts;

        int _selectedIndex;

        /// <summary>
        /// Keyed by time, so its Values come out in ascending date order when they seed a new
        /// chart.
        /// </summary>
        SortedList<DateTime, IOrderRecord> _sortedList = new SortedList<DateTime, IOrderRecord>();

        public BaseTabChartsViewModel(IRegionManager regionManager, IEventAggregator eventAggregator, OrderSubType subType)
            :base(regionManager, eventAggregator, subType)
        {
            _charts = new ObservableCollection<TabChartViewModel>();
            // The view wraps the same collection, so every add or clear on _charts reaches the
            // bound tabs.
            Charts = new ListCollectionView(_charts);
        }

        /// <summary>
        /// Serialises adding, clearing and feeding records to _charts so these steps never
        /// interleave.
        /// </summary>
        object _chartsLock = new object();

        public ListCollectionView Charts { get; set; }
        public int SelectedIndex
        {
            get { return _selectedIndex; }
            set
            {
                SetProperty(ref _selectedIndex, value);
            }
        }

        void ActivateChartTab(int tabIdx)
        {
            // Activates only the chart at the selected index and deactivates every other one.
            for (int i = 0; i < _charts.Count; i++)
            {
                TabChartViewModel chart = _charts[i];
                if (i == _selectedIndex)
                {
                    chart.Activate();
                }
                else
                {
                    chart.Deactivate();
                }
            }
        }

        protected override void OnDeviceLcdEvent(bool present)
        {
            // Collapsed rather than Hidden, so the tabs take no layout space when the device
            // reports no LCD.
            Visible = present ? Visibility.Visible : Visibility.Collapsed;
        }

        protected override void UpdateHolderOrder(IDeviceDataHolder holder)
        {
            // Old charts go first, so a null holder or a short failure report leaves the tab with
            // no charts.
            ClearCharts();
            if (holder != null)
            {
                // Throws InvalidCastException if the holder is not an order holder.
                IDeviceDataOrderHolder dataOrderHolder = (IDeviceDataOrderHolder)holder;
                if (dataOrderHolder.TypeOrder != OrderType.ShortFailureRaport)
                {
                    CreateCharts(holder.Data, dataOrderHolder.OrderNumber);
                }
            }
        }

        protected IDeviceData FindAvailable(RecordElementType type, IList<IDeviceData> orderDatas)
        {
            // Returns the first element of the requested type, or null when none matches. Every
            // element must be an IOrderDeviceData or the cast throws.
            return orderDatas.Where(d => ((IOrderDeviceData)d).ElementType == type).FirstOrDefault<IDeviceData>();   
        }

        protected void AddChart(TabChartViewModel chartViewToAdd)
        {
            if(chartViewToAdd != null)
            {
                lock (_chartsLock)
                {
                    Console.WriteLine(String.Format("Adding charts"));
                    _charts.Add(chartViewToAdd);
                    // Seeds the new chart with the buffered records in time order, so a chart
                    // created after data has arrived starts populated.
                    chartViewToAdd.UpdateOrder(_sortedList.Values.ToList());
                }
            }
        }

        protected override void AddItems(IList<IOrderRecord> items)
        {
            // Both record entry points funnel into the same locked update.
            AddRecordsToChart((IList)items);
        }

        protected override void AddNewItems(IList orderRecords)
        {
            AddRecordsToChart(orderRecords);
        }

        void AddRecordsToChart(IList orderRecords)
        {
            Console.WriteLine(String.Format("AddRecordsToChart charts"));
            lock (_chartsLock)
            {
                // An exception from one chart is logged and ends the loop, so the charts after it
                // miss this batch.
                try
                {
                    foreach (var chart in _charts)
                    {
                        chart.UpdateOrderNew(orderRecords);
                    }
                }catch (Exception exc)
                {
                    Console.WriteLine(String.Format("{0} {1}", "AddRecordsToChart", exc.Message));
                }
            }
        }

        void ClearCharts()
        {
            lock (_chartsLock)
            {
                Console.WriteLine(String.Format("ClearCharts charts"));
                _charts.Clear();
            }
        }

        void ClearChartsValues()
        {
            foreach (var chart in _charts)
            {
                // Passing null resets each chart's data. The buffer is emptied too, so AddChart
                // will not reseed records from the previous order.
                chart.UpdateOrder(null);
            }
            _sortedList.Clear();
        }

        protected void ExportToCSVFile()
        {
            // With no order or no records, an informational message is published instead of
            // opening a dialog.
            if ((_order == null) || (_order.Records.Count == 0))
            {
                InfoDetails info = new InfoDetails
                {
                    Message = Resources.NoRecordsToExport,
                    Image = MessageBoxImage.Asterisk,
                    Title = Resources.ExportParameters
                };
                EventAggregator.GetEvent<Info>().Publish(info);
                return;
            }

            string[] filters =
                {
                    Resources.FileCsv
                };

            SaveFileDialog saveFileDialog = new SaveFileDialog()
            {
                Filter = string.Join("", filters)
            };

            List<IOrderRecord> recordsList = _order.Records.ToList();
            // The sorted copy supplies the earliest and latest dates and the header row.
            recordsList.Sort(delegate (IOrderRecord x, IOrderRecord y) { return x.GetDateTime(true).CompareTo(y.GetDateTime(true)); });

            // For example, records spanning two days put both dates in the name, while a single
            // record repeats the same date.
            string fileName = string.Format("{0} - {1} {2} - {3}", Resources.Data, _device.Name, recordsList.FirstOrDefault().GetDateTime(true).ToShortDateString(), recordsList.LastOrDefault().GetDateTime(true).ToShortDateString());
            saveFileDialog.FileName = fileName;
            if (saveFileDialog.ShowDialog() == true)
            {
                StringBuilder sb = new StringBuilder();

                IDeviceInfo deviceInfo = _device.GetDeviceInfo();

                string line = String.Join(ExportRecordDelimiter, deviceInfo.Name);
                sb.AppendLine(string.Format("{0} {1}", Resources.DeviceName, line));
                line = String.Join(ExportRecordDelimiter, deviceInfo.PoverVersion);
                sb.AppendLine(string.Format("{0} {1}", Resources.DeviceType, line));
                line = String.Join(ExportRecordDelimiter, deviceInfo.CurrentAddres);
                sb.AppendLine(string.Format("{0} {1}", Resources.DeviceAddressType, line));
                line = String.Join(ExportRecordDelimiter, DateTime.Now.ToString());
                sb.AppendLine(string.Format("{0} {1}", Resources.ExportTime, line));

                // Column names come from the earliest record and pass the same filter as the rows,
                // so columns line up when every record has the same element layout.
                line = String.Join(ExportRecordDelimiter, (from c in recordsList[0].DataElements where AvailableToExport(c) select c.Name).ToArray());
                sb.AppendLine(line);
                foreach (IOrderRecord record in _order.Records)
                {
                    line = String.Join(ExportRecordDelimiter, (from c in record.DataElements where AvailableToExport(c) select c.StringValueProp).ToArray());
                    sb.AppendLine(line);
                }

                // StreamWriter replaces any existing file at the chosen path.
                using (StreamWriter sw = new StreamWriter(saveFileDialog.FileName))
                {
                    sw.WriteLine(sb.ToString());
                }
            }
        }

        bool AvailableToExport(IDeviceData data)
        {
            bool available = false;
            // Only visible elements are exported, and the Type element is always left out.
            if (data.IsVisible && (((IOrderDeviceData)data).ElementType != RecordElementType.Type))
            {
                available = true;
            }
            return available;
        }

        protected override void NewOrder(IOrder obj)
        {
            // Chart values are cleared before the new order loads, so points from the previous
            // order do not mix in.
            ClearChartsValues();
            UpdateOrder(obj);
        }

        protected override void OnOrderFinishedExecution(bool success)
        {
            foreach (TabChartViewModel chart in _charts)
            {
                // Each chart is told whether the order that just ran succeeded.
                chart.OrderFinishedExecution(success);
            }
        }

        protected abstract void CreateCharts(IList<IDeviceData> datas, int orderNumber);

        protected abstract int MinutesInterval { get; set; }

        protected override void OnExportToFile()
        {
            // The base handling runs before this class shows its own export dialog.
            base.OnExportToFile();

            string[] filters =
                {
                    Resources.FilePng,
                    Resources.FilePdf,
                    Resources.FileSvg,
                    Resources.FileXps
                };

            SaveFileDialog saveFileDialog = new SaveFileDialog()
            {
                Filter = string.Join("|", filters),
                FilterIndex = 1,
            };

            // With no charts built (a short failure report or no order) there is nothing to export.
            TabChartViewModel chartVm = _charts.ElementAtOrDefault(SelectedIndex);
            if (chartVm == null)
            {
                return;
            }
            // The suggested name joins the device name and the tab header of the selected chart.
            saveFileDialog.FileName = string.Format("{0} - {1}", _device.Name, chartVm.Header);

            if (saveFileDialog.ShowDialog() == true)
            {
                // Subtracting one maps the first filter to enum value 0, so the filter order above
                // must match the ExportFileTypes order.
                ExportFileTypes fileType = (ExportFileTypes)(saveFileDialog.FilterIndex - 1);
                chartVm.Export(_device.Name, saveFileDialog.FileName, fileType);
            }
        }
    }
}
