/*
 * Settings bag for formatting a device value: the empty-value marker, scaling factor, precision,
 * padding, decimal separator, and the prefix and suffix with separate flags for showing them when
 * the value is empty.
 */
namespace DeviceConfigurator.Impl.Data.BaseData
{
    using DeviceConfigurator.Interfaces;

    class DeviceDataFormatter : IDeviceDataFormatter
    {
        public bool? IsEmptyValueVisible { get; set; }

        public string EmptyValueStr { get; set; } = "--";

        public double? Factor { get; set; }

        public int? Precision { get; set; }

        public int? Padding { get; set; }

        public string Suffix { get; set; }

        public bool? EmptyStringOutOfRange { get; set; }

        public string DecimalSeparator { get; set; }

        public string Prefix { get; set; }

        public bool PrefixVisibleWhenEmpty { get; set; }
        public bool SuffixVisibleWhenEmpty { get; set; }
        /// <summary>
        /// A MemberwiseClone suffices because every field is a value type, a nullable value type or
        /// an immutable string.
        /// </summary>
        public IDeviceDataFormatter Clone()
        {
            return (DeviceDataFormatter)this.MemberwiseClone();
        }
    }
}
