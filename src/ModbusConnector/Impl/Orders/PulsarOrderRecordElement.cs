using System;
using ModbusConnector.Interfaces;

namespace ModbusConnector.Impl.Orders
{
    public abstract class PulsarOrderRecordElement : IOrderRecordElement
    {
        /// <summary>
        /// Reads this element at offset and returns the position after it.
        /// </summary>
        public abstract int Parse(byte[] data, int offset);

        private double _value;

        public event EventHandler ValueChanged;
        public string Name => ElementType.ToString();

        public DeviceConfigurator.Enums.RecordElementType ElementType { get; protected set; }

        public string StringValue => Value.ToString();

        public double Value
        {
            get { return _value; }
            set
            {
                // ValueChanged fires only on an actual change.
                if (_value.Equals(value))
                    return;

                _value = value;

                ValueChanged?.Invoke(this, EventArgs.Empty);

            }
        }

        protected int _dataLength;

        public byte[] RawValue
        {
            get
            {
                // The rounded value is cut to one byte, or to four for wider elements, so a
                // negative value such as a temperature of -5 gives its two's complement, 251.
                if(_dataLength == 1)
                    return new byte[] { unchecked((byte)Convert.ToInt64(Value)) };

                return BitConverter.GetBytes(unchecked((uint)Convert.ToInt64(Value)));

            }
        }

        public override string ToString()
        {
            return $"PulsarOrderRecordElement named {ElementType} with value {Value}";
        }
    }
}
