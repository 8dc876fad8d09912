using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;
using DeviceConfigurator.Enums;
using DeviceConfigurator.Interfaces;
using ModbusConnector.Interfaces;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Legends;
using OxyPlot.Series;
using OxyPlot.Wpf;
using Prism.Events;
using Prism.Regions;
using WelriTro_3.Enums;

namespace WelriTro_3.ViewModels
{
    /// <summary>
    /// One chart tab: a time chart with a line series per record element of its settings, drawn
    /// from the records of the current order. Records are kept in time order, one per time stamp,
    /// since an order delivers them in batches that are not in time order.
    /// </summary>
    public class TabChartViewModel : WelriTroViewModelBase
    {
        /// <summary>
        /// Size of an exported chart, in pixels for PNG and XPS, in points for PDF and SVG.
        /// </summary>
        private const int ExportWidth = 1024;
        private const int ExportHeight = 600;

        private readonly ChartSettings _settings;
        private readonly Dictionary<RecordElementType, LineSeries> _series = new Dictionary<RecordElementType, LineSeries>();
        private readonly SortedList<DateTime, IOrderRecord> _records = new SortedList<DateTime, IOrderRecord>();

        /// <summary>
        /// A chart that is not active is not redrawn when records arrive; Activate redraws it.
        /// </summary>
        private bool _isActive = true;

        public TabChartViewModel(IRegionManager regionManager, IEventAggregator eventAggregator, ChartSettings settings)
            : base(regionManager, eventAggregator)
        {
            _settings = settings;
            Header = settings.Title;

            PlotModel = new PlotModel { Title = settings.Title };
            PlotModel.Legends.Add(new Legend { LegendPosition = LegendPosition.TopRight });
            PlotModel.Axes.Add(new DateTimeAxis { Position = AxisPosition.Bottom, StringFormat = "dd.MM HH:mm" });
            PlotModel.Axes.Add(new LinearAxis { Position = AxisPosition.Left, Minimum = settings.YMin, Maximum = settings.YMax, Title = settings.Unit });

            foreach (var element in settings.Elements)
            {
                LineSeries series = new LineSeries
                {
                    Color = element.Value.Item1,
                    IsVisible = element.Value.Item2,
                    Title = element.Value.Item3
                };
                _series.Add(element.Key, series);
                PlotModel.Series.Add(series);
            }
        }

        public string Header { get; private set; }

        public PlotModel PlotModel { get; private set; }

        public void Activate()
        {
            _isActive = true;
            Redraw();
        }

        public void Deactivate()
        {
            _isActive = false;
        }

        /// <summary>
        /// Replaces all records with the given ones; null leaves the chart empty.
        /// </summary>
        public void UpdateOrder(List<IOrderRecord> records)
        {
            lock (PlotModel.SyncRoot)
            {
                _records.Clear();
                if (records != null)
                {
                    AddRecords(records);
                }
                UpdateSeries();
            }
            Redraw();
        }

        /// <summary>
        /// Adds records that arrived while the order runs; called on the order's thread.
        /// </summary>
        public void UpdateOrderNew(IList records)
        {
            lock (PlotModel.SyncRoot)
            {
                AddRecords(records.Cast<IOrderRecord>());
                UpdateSeries();
            }
            Redraw();
        }

        public void OrderFinishedExecution(bool success)
        {
            Redraw();
        }

        /// <summary>
        /// Writes the chart to the file, with the device name as its subtitle.
        /// </summary>
        public void Export(string deviceName, string fileName, ExportFileTypes fileType)
        {
            lock (PlotModel.SyncRoot)
            {
                string subtitle = PlotModel.Subtitle;
                PlotModel.Subtitle = deviceName;
                try
                {
                    switch (fileType)
                    {
                        case ExportFileTypes.Png:
                            using (Stream stream = File.Create(fileName))
                            {
                                PngExporter.Export(PlotModel, stream, ExportWidth, ExportHeight);
                            }
                            break;
                        case ExportFileTypes.Pdf:
                            using (Stream stream = File.Create(fileName))
                            {
                                PdfExporter.Export(PlotModel, stream, ExportWidth, ExportHeight);
                            }
                            break;
                        case ExportFileTypes.Svg:
                            using (Stream stream = File.Create(fileName))
                            {
                                SvgExporter.Export(PlotModel, stream, ExportWidth, ExportHeight, true);
                            }
                            break;
                        case ExportFileTypes.Xps:
                            ExportToXps(fileName);
                            break;
                    }
                }
                finally
                {
                    PlotModel.Subtitle = subtitle;
                }
            }
            PlotModel.InvalidatePlot(false);
        }

        /// <summary>
        /// Prints the chart as drawn by a PlotView of the export size into a one-page XPS document.
        /// The PlotView draws on its dispatcher, so that is let run before the page is written.
        /// </summary>
        private void ExportToXps(string fileName)
        {
            PlotView view = new PlotView { Model = PlotModel, Background = Brushes.White };
            view.Measure(new Size(ExportWidth, ExportHeight));
            view.Arrange(new Rect(0, 0, ExportWidth, ExportHeight));
            view.Dispatcher.Invoke(DispatcherPriority.ContextIdle, new Action(() => { }));
            view.UpdateLayout();

            // An XPS package is opened, not replaced, so an old file would keep its pages.
            File.Delete(fileName);
            using (XpsDocument document = new XpsDocument(fileName, FileAccess.ReadWrite))
            {
                XpsDocument.CreateXpsDocumentWriter(document).Write(view);
            }
            view.Model = null;
        }

        /// <summary>
        /// A later record with the same time stamp replaces the earlier one.
        /// </summary>
        private void AddRecords(IEnumerable<IOrderRecord> records)
        {
            foreach (IOrderRecord record in records)
            {
                _records[record.GetDateTime(true)] = record;
            }
        }

        /// <summary>
        /// Rebuilds every series from the records. Where two records are more than twice the
        /// order's interval apart, the line is broken, so missing records show as a gap. A record
        /// without the series' element gives no point either.
        /// </summary>
        private void UpdateSeries()
        {
            TimeSpan gap = TimeSpan.FromMinutes(2 * _settings.MinutesInterval);

            foreach (var series in _series)
            {
                series.Value.Points.Clear();
                DateTime? previous = null;
                foreach (var record in _records)
                {
                    if (previous.HasValue && record.Key - previous.Value > gap)
                    {
                        series.Value.Points.Add(DataPoint.Undefined);
                    }
                    series.Value.Points.Add(new DataPoint(DateTimeAxis.ToDouble(record.Key), ElementValue(record.Value, series.Key)));
                    previous = record.Key;
                }
            }
        }

        private static double ElementValue(IOrderRecord record, RecordElementType type)
        {
            IDeviceData data = record.DataElements.Where(d => ((IOrderDeviceData)d).ElementType == type).FirstOrDefault();
            if (data == null || data.Value == null)
            {
                return double.NaN;
            }
            return Convert.ToDouble(data.Value);
        }

        private void Redraw()
        {
            if (_isActive)
            {
                PlotModel.InvalidatePlot(true);
            }
        }
    }
}
