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
                // One-byte elements use Convert.ToByte, which throws OverflowException outside
                // 0..255, for example at a temperature of -5. Wider elements use Convert.ToUInt32,
                // which rejects negative values as well.
                if(_dataLength == 1)
                    return new byte[] { Convert.ToByte(Value) };

                return BitConverter.GetBytes(Convert.ToUInt32(Value));

            }
        }

        public override string ToString()
        {
            return $"PulsarOrderRecordElement named {ElementType} with value {Value}";
        }
    }
}
