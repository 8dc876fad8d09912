/*
 * Builds the regular chart tabs from one batch of device data. The constructor subscribes the
 * inherited NewOrder, ExportToFile and ExportToCSVFile handlers to the chart order and export
 * events, and sets MinutesInterval to 5. CreateCharts walks the data list. For each item whose
 * element type leads a group (uacSr, UauxSr, Uaux1Sr, IauxSr, Iaux10Sr, TakuSr, Raku, Aux1New,
 * Ibat, Rbat, Tbat), it collects that item and its related series into a colour map. It then wraps
 * the map in a TabChartViewModel with fixed settings and passes it to AddChart. Related series are
 * looked up in the same list with FindAvailable, so one tab can draw several items.
 */
using ModbusConnector.Interfaces;
using OxyPlot;
using Prism.Events;
using Prism.Ioc;
using Prism.Regions;
using System;
using System.Collections.Generic;
using WelriTro_3.ViewModels.TreeViewModels;
using WelriTro_3.Interfaces;
using System.Timers;
using WelriTro_3.ViewModels;
using DeviceConfigurator.Interfaces;
using DeviceConfigurator.Enums;


namespace WelriTro_3.ViewModels
{
    /// <summary>
    /// Differs from TabBatteryChartViewModel by subscribing to the non-battery events and using
    /// OrderSubType.Chart. It also builds one tab per group-leading item instead of one fixed tab.
    /// </summary>
    public class TabChartsViewModel : BaseTabChartsViewModel
    {
        /// <summary>
        /// Passed both to MinutesInterval and, directly, to every ChartSettings built below, so
        /// changing it changes all tabs at once.
        /// </summary>
        protected const int MINUTES_INTERVAL = 5;

        protected override int MinutesInterval { get; set; }

        public TabChartsViewModel(IRegionManager regionManager, IEventAggregator eventAggregator)
            : base(regionManager, eventAggregator, OrderSubType.Chart)
        {
            // The handlers are inherited. Only these event types tie this view model to plain
            // chart orders rather than battery chart orders.
            EventAggregator.GetEvent<Events.UpdateChartOrderEvent>().Subscribe(NewOrder);
            EventAggregator.GetEvent<Events.ExportChartToFile>().Subscribe(ExportToFile);
            EventAggregator.GetEvent<Events.ExportChartToCSVFile>().Subscribe(ExportToCSVFile);
            MinutesInterval = MINUTES_INTERVAL;
        }

        /// <summary>
        /// Unlike the battery variant, orderNumber is not read here, so the tabs depend only on the
        /// element types present in datas. This method removes no earlier tabs itself.
        /// </summary>
        protected override void CreateCharts(IList<IDeviceData> datas, int orderNumber)
        {
            // Only items whose type leads a group build a tab. Companion items such as UacMax or
            // IbatMin are picked up by FindAvailable from the same list.
            foreach (var data in datas)
            {
                TabChartViewModel tab = null;
                // Every item must implement IOrderDeviceData, or this cast throws
                // InvalidCastException.
                var chartData = (IOrderDeviceData)data;
                // A new map is built for each item. The keys within each branch are distinct, so
                // Dictionary.Add never throws for a duplicate.
                var elements = new Dictionary<RecordElementType, System.Tuple<OxyColor, bool, string>>();
                // Example: for a list holding uacSr, UacMax and UacMin, the uacSr item lands here.
                // It yields one Uac tab with UacMax in red, UacMin in blue and uacSr in green, and
                // the two companion names come from FindAvailable.
                if (chartData.ElementType == RecordElementType.uacSr)
                {
                    var currentType = RecordElementType.UacMax;
                    elements.Add(currentType, new System.Tuple<OxyColor, bool, string>(OxyColors.Red, true, FindAvailable(currentType, datas).Name));
                    currentType = RecordElementType.UacMin;
                    elements.Add(currentType, new System.Tuple<OxyColor, bool, string>(OxyColors.Blue, true, FindAvailable(currentType, datas).Name));
                    currentType = RecordElementType.uacSr;
                    // The leading series uses the current item's own Name, so no lookup is needed
                    // for it.
                    elements.Add(currentType, new System.Tuple<OxyColor, bool, string>(OxyColors.Green, true, data.Name));

                    // This is the only tab given the numbers 100 and 300.
                    tab = new TabChartViewModel(RegionManager, EventAggregator, new ChartSettings(elements, 100, 300, "Uac", "V") { MinutesInterval = MINUTES_INTERVAL}); 
                }
                else if (chartData.ElementType == RecordElementType.UauxSr)
                {
                    var currentType = RecordElementType.UauxSr;
                    // Uaku is the only companion here. The tab gets the same numbers 10 and 30 and
                    // title "Udc" as the Uaux1Sr and Aux1New tabs.
                    elements.Add(currentType, new System.Tuple<OxyColor, bool, string>(OxyColors.Red, true, data.Name));
                    currentType = RecordElementType.Uaku;
                    elements.Add(RecordElementType.Uaku, new System.Tuple<OxyColor, bool, string>(OxyColors.Green, true, FindAvailable(currentType, datas).Name));

                    tab = new TabChartViewModel(RegionManager, EventAggregator, new ChartSettings(elements, 10, 30, "Udc", "V") { MinutesInterval = MINUTES_INTERVAL});
                }
                else if (chartData.ElementType == RecordElementType.Uaux1Sr)
                {
                    // This branch combines ten series. The Sr entries and Ucnv pass true as the
                    // tuple's bool, and each Min or Max entry passes false, unlike the other
                    // branches, where every entry passes true.
                    elements.Add(RecordElementType.Uaux1Sr, new System.Tuple<OxyColor, bool, string>(OxyColors.ForestGreen, true, data.Name));
                    var currentType = RecordElementType.Uaux1Min;
                    elements.Add(RecordElementType.Uaux1Min, new System.Tuple<OxyColor, bool, string>(OxyColors.Blue, false, FindAvailable(currentType, datas).Name));

                    currentType = RecordElementType.Uaux1Max;
                    elements.Add(RecordElementType.Uaux1Max, new System.Tuple<OxyColor, bool, string>(OxyColors.Red, false, FindAvailable(currentType, datas).Name));

                    currentType = RecordElementType.Uaux2Sr;
                    elements.Add(RecordElementType.Uaux2Sr, new System.Tuple<OxyColor, bool, string>(OxyColors.ForestGreen, true, FindAvailable(currentType, datas).Name));
                    currentType = RecordElementType.Uaux2Min;
                    elements.Add(RecordElementType.Uaux2Min, new System.Tuple<OxyColor, bool, string>(OxyColors.AliceBlue, false, FindAvailable(currentType, datas).Name));

                    currentType = RecordElementType.Uaux2Max;
                    elements.Add(RecordElementType.Uaux2Max, new System.Tuple<OxyColor, bool, string>(OxyColors.IndianRed, false, FindAvailable(currentType, datas).Name));

                    currentType = RecordElementType.UakuSr;
                    elements.Add(RecordElementType.UakuSr, new System.Tuple<OxyColor, bool, string>(OxyColors.GreenYellow, true, FindAvailable(currentType, datas).Name));
                    currentType = RecordElementType.UakuMin;
                    elements.Add(RecordElementType.UakuMin, new System.Tuple<OxyColor, bool, string>(OxyColors.BlueViolet, false, FindAvailable(currentType, datas).Name));

                    currentType = RecordElementType.UakuMax;
                    elements.Add(RecordElementType.UakuMax, new System.Tuple<OxyColor, bool, string>(OxyColors.OrangeRed, false, FindAvailable(currentType, datas).Name));
                    currentType = RecordElementType.Ucnv;
                    elements.Add(RecordElementType.Ucnv, new System.Tuple<OxyColor, bool, string>(OxyColors.DarkOliveGreen, true, FindAvailable(currentType, datas).Name));

                    tab = new TabChartViewModel(RegionManager, EventAggregator, new ChartSettings(elements, 10, 30, "Udc", "V") { MinutesInterval = MINUTES_INTERVAL });
                }
                else if (chartData.ElementType == RecordElementType.IauxSr)
                {
                    // From here on, the key of the leading entry is taken from
                    // chartData.ElementType, which equals the type just tested.
                    elements.Add(chartData.ElementType, new System.Tuple<OxyColor, bool, string>(OxyColors.ForestGreen, true, data.Name));

                    var currentType = RecordElementType.IauxMin;
                    elements.Add(currentType, new System.Tuple<OxyColor, bool, string>(OxyColors.Blue, true, FindAvailable(currentType, datas).Name));
                    currentType = RecordElementType.IauxMax;
                    elements.Add(currentType, new System.Tuple<OxyColor, bool, string>(OxyColors.Red, true, FindAvailable(currentType, datas).Name));

                    // Uses the same title as the Iaux10Sr tab. The two differ only in the second
                    // number, 1 here and 10 there.
                    tab = new TabChartViewModel(RegionManager, EventAggregator, new ChartSettings(elements, 0, 1, "Iaux", "A") { MinutesInterval = MINUTES_INTERVAL });
                }
                else if (chartData.ElementType == RecordElementType.Iaux10Sr)
                {
                    elements.Add(chartData.ElementType, new System.Tuple<OxyColor, bool, string>(OxyColors.ForestGreen, true, data.Name));


                    var currentType = RecordElementType.Iaux10Min;
                    elements.Add(currentType, new System.Tuple<OxyColor, bool, string>(OxyColors.Blue, true, FindAvailable(currentType, datas).Name));
                    currentType = RecordElementType.Iaux10Max;
                    elements.Add(currentType, new System.Tuple<OxyColor, bool, string>(OxyColors.Red, true, FindAvailable(currentType, datas).Name));

                    tab = new TabChartViewModel(RegionManager, EventAggregator, new ChartSettings(elements, 0, 10, "Iaux", "A") { MinutesInterval = MINUTES_INTERVAL });
                }
                else if (chartData.ElementType == RecordElementType.TakuSr)
                {
                    elements.Add(chartData.ElementType, new System.Tuple<OxyColor, bool, string>(OxyColors.ForestGreen, true, data.Name));

                    var currentType = RecordElementType.TakuMin;
                    elements.Add(currentType, new System.Tuple<OxyColor, bool, string>(OxyColors.Blue, true, FindAvailable(currentType, datas).Name));
                    currentType = RecordElementType.TakuMax;
                    elements.Add(currentType, new System.Tuple<OxyColor, bool, string>(OxyColors.Red, true, FindAvailable(currentType, datas).Name));

                    // Uses the same title "Tbat" as the Tbat branch below, but with 60 instead of
                    // 80 as the second number.
                    tab = new TabChartViewModel(RegionManager, EventAggregator, new ChartSettings(elements, -20, 60, "Tbat", "°C") { MinutesInterval = MINUTES_INTERVAL });
                }
                else if (chartData.ElementType == RecordElementType.Raku)
                {
                    elements.Add(chartData.ElementType, new System.Tuple<OxyColor, bool, string>(OxyColors.ForestGreen, true, data.Name));
                    // The Raku and Rbat branches each give a one-series tab with the same numbers
                    // 0 and 0.5, title and unit.
                    tab = new TabChartViewModel(RegionManager, EventAggregator, new ChartSettings(elements, 0, 0.5, "Rbat", "Ω") { MinutesInterval = MINUTES_INTERVAL });
                }
                else if (chartData.ElementType == RecordElementType.Aux1New)
                {
                    // Mirrors the Uaux1Sr branch series by series, using the Aux1New, Aux2New and
                    // UBat types. It keeps the same colours, the same true/false pattern, and the
                    // numbers 10, 30 and title. It has nine entries because nothing takes the
                    // place of Ucnv.
                    elements.Add(RecordElementType.Aux1New, new System.Tuple<OxyColor, bool, string>(OxyColors.ForestGreen, true, data.Name));

                    var currentType = RecordElementType.Aux1NewMin;
                    elements.Add(currentType, new System.Tuple<OxyColor, bool, string>(OxyColors.Blue, false, FindAvailable(currentType, datas).Name));

                    currentType = RecordElementType.Aux1NewMax;
                    elements.Add(currentType, new System.Tuple<OxyColor, bool, string>(OxyColors.Red, false, FindAvailable(currentType, datas).Name));

                    currentType = RecordElementType.Aux2New;
                    elements.Add(currentType, new System.Tuple<OxyColor, bool, string>(OxyColors.ForestGreen, true, FindAvailable(currentType, datas).Name));
                    currentType = RecordElementType.Aux2NewMin;
                    elements.Add(currentType, new System.Tuple<OxyColor, bool, string>(OxyColors.AliceBlue, false, FindAvailable(currentType, datas).Name));

                    currentType = RecordElementType.Aux2NewMax;
                    elements.Add(currentType, new System.Tuple<OxyColor, bool, string>(OxyColors.IndianRed, false, FindAvailable(currentType, datas).Name));

                    currentType = RecordElementType.UBat;
                    elements.Add(currentType, new System.Tuple<OxyColor, bool, string>(OxyColors.GreenYellow, true, FindAvailable(currentType, datas).Name));
                    currentType = RecordElementType.UBatMin;
                    elements.Add(currentType, new System.Tuple<OxyColor, bool, string>(OxyColors.BlueViolet, false, FindAvailable(currentType, datas).Name));

                    currentType = RecordElementType.UBatMax;
                    elements.Add(currentType, new System.Tuple<OxyColor, bool, string>(OxyColors.OrangeRed, false, FindAvailable(currentType, datas).Name));

                    tab = new TabChartViewModel(RegionManager, EventAggregator, new ChartSettings(elements, 10, 30, "Udc", "V") { MinutesInterval = MINUTES_INTERVAL });
                }
                else if (chartData.ElementType == RecordElementType.Ibat)
                {
                    elements.Add(chartData.ElementType, new System.Tuple<OxyColor, bool, string>(OxyColors.ForestGreen, true, data.Name));

                    var currentType = RecordElementType.IbatMin;
                    elements.Add(currentType, new System.Tuple<OxyColor, bool, string>(OxyColors.Blue, true, FindAvailable(currentType, datas).Name));
                    currentType = RecordElementType.IbatMax;
                    elements.Add(currentType, new System.Tuple<OxyColor, bool, string>(OxyColors.Red, true, FindAvailable(currentType, datas).Name));

                    // The first number, -0.5, is the only negative one among the current tabs.
                    tab = new TabChartViewModel(RegionManager, EventAggregator, new ChartSettings(elements, -0.5, 10, "Ibat", "A") { MinutesInterval = MINUTES_INTERVAL });
                }
                else if (chartData.ElementType == RecordElementType.Rbat)
                {
                    elements.Add(chartData.ElementType, new System.Tuple<OxyColor, bool, string>(OxyColors.ForestGreen, true, data.Name));

                    tab = new TabChartViewModel(RegionManager, EventAggregator, new ChartSettings(elements, 0, 0.5, "Rbat", "Ω") { MinutesInterval = MINUTES_INTERVAL });
                }
                else if (chartData.ElementType == RecordElementType.Tbat)
                {
                    elements.Add(chartData.ElementType, new System.Tuple<OxyColor, bool, string>(OxyColors.ForestGreen, true, data.Name));

                    var currentType = RecordElementType.TbatMin;
                    elements.Add(currentType, new System.Tuple<OxyColor, bool, string>(OxyColors.Blue, true, FindAvailable(currentType, datas).Name));
                    currentType = RecordElementType.TbatMax;
                    elements.Add(currentType, new System.Tuple<OxyColor, bool, string>(OxyColors.Red, true, FindAvailable(currentType, datas).Name));

                    tab = new TabChartViewModel(RegionManager, EventAggregator, new ChartSettings(elements, -20, 80, "Tbat", "°C") { MinutesInterval = MINUTES_INTERVAL });
                }

                // Tabs are passed to AddChart inside the loop, in the order their leading items
                // appear in datas.
                AddChart(tab);
            }
        }
    }
}
