using System;
using System.Collections.Generic;
using DeviceConfigurator.Enums;
using OxyPlot;

namespace WelriTro_3.ViewModels
{
    /// <summary>
    /// What one chart tab shows: a series per record element, its fixed value axis, its title
    /// and unit, and the time between two records of its order.
    /// </summary>
    public class ChartSettings
    {
        /// <summary>
        /// Each element's tuple holds the series colour, whether the series is shown at first and
        /// the series name.
        /// </summary>
        public ChartSettings(Dictionary<RecordElementType, Tuple<OxyColor, bool, string>> elements, double yMin, double yMax, string title, string unit)
        {
            Elements = elements;
            YMin = yMin;
            YMax = yMax;
            Title = title;
            Unit = unit;
        }

        public Dictionary<RecordElementType, Tuple<OxyColor, bool, string>> Elements { get; private set; }

        public double YMin { get; private set; }

        public double YMax { get; private set; }

        public string Title { get; private set; }

        public string Unit { get; private set; }

        /// <summary>
        /// Minutes between two consecutive records of the order; a longer gap means records are
        /// missing there.
        /// </summary>
        public int MinutesInterval { get; set; }
    }
}
