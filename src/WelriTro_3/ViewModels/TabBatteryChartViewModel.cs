/*
 * Builds the battery history chart tab. The constructor connects the battery chart order and
 * export events to inherited handlers. When the order number is ReadRangeOperation3Arguments,
 * CreateCharts puts the Tbat, TbatMin and TbatMax series into one TabChartViewModel, adds it and
 * selects it.
 */
using DeviceConfigurator.Enums;
using DeviceConfigurator.Interfaces;
using ModbusConnector.Interfaces;
using OxyPlot;
using Prism.Events;
using Prism.Ioc;
using Prism.Regions;
using System.Collections.Generic;

namespace WelriTro_3.ViewModels
{
    public class TabBatteryChartViewModel : BaseTabChartsViewModel
    {
        /// <summary>
        /// The same value goes to the MinutesInterval property in the constructor and, directly, to
        /// the ChartSettings of the created tab.
        /// </summary>
        protected const int MINUTES_INTERVAL = 363;

        protected override int MinutesInterval { get; set; }

        public TabBatteryChartViewModel(IRegionManager regionManager, IEventAggregator eventAggregator)
            : base(regionManager, eventAggregator, OrderSubType.BatteryChart)
        {
            EventAggregator.GetEvent<Events.UpdateBatteryChartOrderEvent>().Subscribe(NewOrder);
            EventAggregator.GetEvent<Events.ExportBatteryChartToFile>().Subscribe(ExportToFile);
            EventAggregator.GetEvent<Events.ExportBatteryChartToCSVFile>().Subscribe(ExportToCSVFile);
            MinutesInterval = MINUTES_INTERVAL;
        }

      

        protected override void CreateCharts(IList<IDeviceData> datas, int orderNumber)
        {
            // Any other order number adds no tab.
            if (orderNumber == (int)FunctionNumber.ReadRangeOperation3Arguments)
            {
                TabChartViewModel tab = null;
                var elements = new Dictionary<RecordElementType, System.Tuple<OxyColor, bool, string>>();

                var currentType = RecordElementType.Tbat;
                // Each series name comes from FindAvailable over the received data. The three keys
                // are distinct, so Dictionary.Add does not throw for a duplicate.
                elements.Add(currentType, new System.Tuple<OxyColor, bool, string>(OxyColors.Red, true, FindAvailable(currentType, datas).Name));
                currentType = RecordElementType.TbatMin;
                elements.Add(currentType, new System.Tuple<OxyColor, bool, string>(OxyColors.Blue, true, FindAvailable(currentType, datas).Name));
                currentType = RecordElementType.TbatMax;
                elements.Add(currentType, new System.Tuple<OxyColor, bool, string>(OxyColors.Green, true, FindAvailable(currentType, datas).Name));

                tab = new TabChartViewModel(RegionManager, EventAggregator, new ChartSettings(elements, -40, 90, "TBat hist", "°C") { MinutesInterval = MINUTES_INTERVAL });

                AddChart(tab);
                // Index 0 selects the first tab in the collection.
                SelectedIndex = 0;
            }
        }
    }
}
