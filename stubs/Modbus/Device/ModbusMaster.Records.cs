// Stand-in for the Modbus master library that PulsarDevice uses; this file holds the Pulsar
// record reads, served as plain FC04 blocks at fixed record base addresses.
using System;
using PulsarModbus.Message;

namespace Modbus.Device
{
    /// <summary>
    /// Record n (1 = oldest .. index = newest) of an area sits at base + (n - 1) * registers per
    /// record. The message made on the first call of an order keeps the cursor; the index passed
    /// on later calls is not used.
    /// </summary>
    internal sealed partial class ModbusMaster
    {
        private const int FailureNewBase = 0x1000;
        private const int ChartNewBase = 0x2000;
        private const int BatteryChartNewBase = 0x3000;
        private const int FailureOldBase = 0x4000;
        private const int ChartOldBase = 0x5000;
        private const int ShortFailureBase = 0x6000;
        private const int ScreenBase = 0x7000;
        private const int AkkuTestRegister = 0x7F00;

        private const int OldRecordRegisters = 16;
        private const int OldRecordsPerCall = 4;
        private const int ShortFailureRecords = 30;
        private const int ScreenPartRegisters = 32;
        private const int ScreenParts = 16;

        public uint[] ReadShortendFailureItem(byte slaveAddress, ushort startIndex, ref int progress, ref IPulsarOrderMessage message)
        {
            CursorOf(ref message, startIndex, 0);
            var registers = ReadRegisters(ReadInputRegistersFunction, slaveAddress, ShortFailureBase, 2 * ShortFailureRecords);
            progress = 100;
            return ToWords(registers);
        }

        public uint[] ReadChartItem(byte slaveAddress, ushort lastIndex, ref int progress, ref IPulsarOrderMessage message)
        {
            return ReadOldRecords(slaveAddress, lastIndex, ChartOldBase, ref progress, ref message);
        }

        public uint[] ReadFailureItem(byte slaveAddress, ushort lastIndex, ref int progress, ref IPulsarOrderMessage message)
        {
            return ReadOldRecords(slaveAddress, lastIndex, FailureOldBase, ref progress, ref message);
        }

        public uint[] ReadScreenItem(byte slaveAddress, ushort startIndex, ref int progress, ref IPulsarOrderMessage message)
        {
            var cursor = CursorOf(ref message, startIndex, 0);
            var part = Math.Min(cursor.Position, ScreenParts - 1);
            var registers = ReadRegisters(ReadInputRegistersFunction, slaveAddress,
                ScreenBase + part * ScreenPartRegisters, ScreenPartRegisters);
            cursor.Take(part + 1);
            progress = (part + 1) * 100 / ScreenParts;
            return ToWords(registers);
        }

        public uint[] StartAkkuTest(byte slaveAddress, ref IPulsarOrderMessage message, bool oldDevice)
        {
            CursorOf(ref message, 0, 0);
            WriteMultipleRegisters(slaveAddress, AkkuTestRegister, new ushort[] { 1 });
            return null;
        }

        public byte[] ReadChartItemNew(byte slaveAddress, ushort lastIndex, ref int progress, ref IPulsarOrderMessage message)
        {
            return ReadNewRecords(slaveAddress, lastIndex, ChartNewBase, 16, 3, ref progress, ref message);
        }

        public byte[] ReadFailureItemNew(byte slaveAddress, ushort lastIndex, ref int progress, ref IPulsarOrderMessage message)
        {
            return ReadNewRecords(slaveAddress, lastIndex, FailureNewBase, 4, 6, ref progress, ref message);
        }

        public byte[] ReadBatteryChartItemNew(byte slaveAddress, ushort lastIndex, ref int progress, ref IPulsarOrderMessage message)
        {
            return ReadNewRecords(slaveAddress, lastIndex, BatteryChartNewBase, 4, 17, ref progress, ref message);
        }

        /// <summary>
        /// The old stream is records index..1 and then one all-zero terminator record, 4 records
        /// per call; the cursor is the stream position. Progress is 100 exactly on the batch that
        /// holds the terminator.
        /// </summary>
        private uint[] ReadOldRecords(byte slaveAddress, ushort lastIndex, int baseAddress, ref int progress, ref IPulsarOrderMessage message)
        {
            var cursor = CursorOf(ref message, lastIndex, 0);
            var index = cursor.Index;
            var length = index + 1;
            var first = Math.Min(cursor.Position, index);
            var end = Math.Min(first + OldRecordsPerCall, length);
            var records = Math.Min(end, index) - first;

            var words = new uint[(end - first) * OldRecordRegisters / 2];
            if (records > 0)
            {
                // The block is read in ascending order and handed out newest first.
                var newest = index - first;
                var registers = ReadRecordRegisters(slaveAddress, baseAddress, OldRecordRegisters, newest - records + 1, records);
                for (var r = 0; r < records; r++)
                {
                    var source = ToWords(registers, (records - 1 - r) * OldRecordRegisters, OldRecordRegisters);
                    Array.Copy(source, 0, words, r * source.Length, source.Length);
                }
            }

            cursor.Take(end);
            progress = end == length ? 100 : Math.Min(99, end * 100 / length);
            return words;
        }

        /// <summary>
        /// Each call reads the records [max(1, hi - count + 1) .. hi] in ascending order and moves
        /// hi back by count; the cursor is hi. Each register gives its high byte, then its low byte.
        /// </summary>
        private byte[] ReadNewRecords(byte slaveAddress, ushort lastIndex, int baseAddress, int recordRegisters, int recordsPerCall,
            ref int progress, ref IPulsarOrderMessage message)
        {
            var cursor = CursorOf(ref message, lastIndex, lastIndex);
            var index = cursor.Index;
            var high = cursor.Position;

            var bytes = new byte[0];
            if (high >= 1)
            {
                var low = Math.Max(1, high - recordsPerCall + 1);
                var registers = ReadRecordRegisters(slaveAddress, baseAddress, recordRegisters, low, high - low + 1);
                bytes = new byte[2 * registers.Length];
                for (var i = 0; i < registers.Length; i++)
                {
                    bytes[2 * i] = (byte)(registers[i] >> 8);
                    bytes[2 * i + 1] = (byte)registers[i];
                }
                cursor.Take(high - recordsPerCall);
            }

            high = cursor.Position;
            progress = high < 1 ? 100 : Math.Min(99, (index - high) * 100 / index);
            return bytes;
        }

        private ushort[] ReadRecordRegisters(byte slaveAddress, int baseAddress, int recordRegisters, int firstRecord, int records)
        {
            var address = baseAddress + (firstRecord - 1) * recordRegisters;
            var count = records * recordRegisters;
            if (address + count > 0x10000)
                throw new ArgumentOutOfRangeException(nameof(firstRecord), "The record lies beyond the register address space.");
            return ReadRegisters(ReadInputRegistersFunction, slaveAddress, address, count);
        }

        /// <summary>
        /// The message of an order is made on its first call and keeps the index given then.
        /// </summary>
        private static DataMessage CursorOf(ref IPulsarOrderMessage message, int index, int position)
        {
            if (message == null)
                message = new PulsarOrderMessage(index, position);
            return message.DataMessageImpl;
        }

        private static uint[] ToWords(ushort[] registers)
        {
            return ToWords(registers, 0, registers.Length);
        }

        /// <summary>
        /// Word k is register 2k in the low half and register 2k + 1 in the high half.
        /// </summary>
        private static uint[] ToWords(ushort[] registers, int offset, int count)
        {
            var words = new uint[count / 2];
            for (var k = 0; k < words.Length; k++)
                words[k] = registers[offset + 2 * k] | (uint)registers[offset + 2 * k + 1] << 16;
            return words;
        }
    }
}
