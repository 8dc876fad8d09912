/*
 * Integer limits and step for a device value, with a check that a value lies strictly inside the
 * limits.
 */
namespace DeviceConfigurator.Impl.Data.BaseData
{
    using DeviceConfigurator.Interfaces;

    class DeviceDataRange : IDeviceDataRange
    {
        /// <summary>
        /// All three values are assigned here, so the property initializers' defaults never survive
        /// this constructor.
        /// </summary>
        public DeviceDataRange(int max, int min, int step)
        {
            this.Max = max;
            this.Min = min;
            this.Step = step;
        }

        public int Max { get; set; } = int.MaxValue;

        public int Min { get; set; } = int.MinValue;

        public int Step { get; set; }

        public IDeviceDataRange Clone()
        {
            return (DeviceDataRange)this.MemberwiseClone();
        }

        /// <summary>
        /// Both bounds are exclusive: with Min 0 and Max 10, 5 is valid but 0 and 10 are not; Step
        /// is not checked.
        /// </summary>
        public bool IsValid(decimal value)
        {
            return this.IsDetectable() &&
                (value < this.Max) &&
                (value > this.Min);
        }

        private bool IsDetectable()
        {
            return true;
        }
    }
}
