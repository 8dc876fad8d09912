using System;
using System.Collections.Generic;
using System.Linq;
using DeviceConfigurator.Enums;
using DeviceConfigurator.Interfaces;

namespace DeviceConfigurator.Impl.Data
{
    /// <summary>
    /// A named group of device values laid out back to back, bit by bit, from StartRegister on.
    /// A negative StartRegister means the values are not read from registers.
    /// </summary>
    public class DeviceDataHolder : IDeviceDataHolder
    {
        private readonly List<IDeviceData> _data = new List<IDeviceData>();
        /// <summary>
        /// Set while the current thread parses what it read from the device; a value set on
        /// another thread meanwhile is still a change to write.
        /// </summary>
        [ThreadStatic]
        private static bool _parsing;

        public event DeviceDataHolderEvent DataChanged;
        public event DeviceDataHolderUpdated DataUpdated;

        public DeviceDataHolder(Creator creator)
        {
            Name = creator.Name;
            HolderDataType = creator.Type;
            InternalId = creator.InternalId;
            StartRegister = creator.StartRegister;
            IsInput = creator.IsInput;
            IsHigh = creator.IsHigh;
        }

        public string Name { get; private set; }
        public Guid InternalId { get; private set; }
        public DeviceDataHolderType HolderDataType { get; private set; }
        public int StartRegister { get; private set; }

        /// <summary>
        /// True for holding registers: settings the user may write.
        /// </summary>
        public bool IsInput { get; private set; }

        /// <summary>
        /// High registers are skipped while the device answers only the low ones.
        /// </summary>
        public bool IsHigh { get; private set; }

        public IList<IDeviceData> Data => _data;

        public ushort RegistersCount =>
            (ushort)((_data.Where(d => d.DataEndIndex != EndIndex.Infinity).Sum(d => d.ModbusLength) + 15) / 16);

        public IDeviceData DeviceDataWithType(DeviceDataType type)
        {
            var data = _data.FirstOrDefault(d => d.DataType == type);
            if (data == null)
                throw new KeyNotFoundException($"{Name} holds no data of type {type}");
            return data;
        }

        public IDeviceData DeviceData(Guid internalId)
        {
            var data = _data.FirstOrDefault(d => d.InternalId == internalId);
            if (data == null)
                throw new KeyNotFoundException($"{Name} holds no data {internalId}");
            return data;
        }

        public void AddDeviceData(IDeviceData data, bool fireEventWhenChanged)
        {
            _data.Add(data);
            if (fireEventWhenChanged)
            {
                data.ValueChanged += (sender, value) =>
                {
                    // Values read from the device are not changes to write back.
                    if (!_parsing)
                        DataChanged?.Invoke(this, sender);
                };
            }
        }

        /// <summary>
        /// Parses this holder's values from a block read from startAddress, gaps included, and
        /// returns the bit position after them.
        /// </summary>
        public int ParseData(ushort[] inputs, ushort startAddress, int offset)
        {
            var position = (StartRegister - startAddress) * 16;
            _parsing = true;
            try
            {
                foreach (var data in _data)
                    position = data.ParseData(inputs, position);
            }
            finally
            {
                _parsing = false;
            }
            return position;
        }

        /// <summary>
        /// Packs the values into registers as ParseData reads them.
        /// </summary>
        public IEnumerable<ushort> GetRegisterValues()
        {
            var registers = new ushort[RegistersCount];
            var position = 0;
            foreach (var data in _data.Where(d => d.DataEndIndex != EndIndex.Infinity))
            {
                var width = (int)data.DataEndIndex;
                var bits = data.GetBitArray();
                var count = Math.Max(1, width / 16);
                var inverted = (data as BaseData.DeviceData)?.InvertDataInLongRegisters ?? false;
                for (var k = 0; k < width; k++)
                {
                    // GetBitArray puts the lowest bit first.
                    if (!bits[k])
                        continue;
                    var bit = width < 16 ? position + k
                        : position + (inverted ? k / 16 : count - 1 - k / 16) * 16 + k % 16;
                    registers[bit / 16] |= (ushort)(1 << (bit % 16));
                }
                position += width;
            }
            return registers;
        }

        /// <summary>
        /// Tells listeners the values were refreshed from the device; raises no DataChanged.
        /// </summary>
        public void SetDataUpdated()
        {
            DataUpdated?.Invoke(this);
        }

        public override string ToString()
        {
            return $"DeviceDataHolder {Name} type {HolderDataType} start {StartRegister} input {IsInput} high {IsHigh}";
        }

        public class Creator
        {
            public DeviceDataHolderType Type { get; set; }
            public string Name { get; set; }
            public Guid InternalId { get; set; }
            public int StartRegister { get; set; } = -1;
            public bool IsInput { get; set; }
            public bool IsHigh { get; set; }
        }
    }
}
