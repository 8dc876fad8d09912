// Stand-in for the Modbus master library that PulsarDevice uses; this file holds the master
// interface with the register functions (FC03, FC04, FC16) and the Pulsar record reads.
using System;
using Modbus.IO;
using PulsarModbus.Message;

namespace Modbus.Device
{
    /// <summary>
    /// A Modbus master on one connection. Requests are sent one at a time; the master may be used
    /// from several threads at once.
    /// </summary>
    public interface IModbusMaster : IDisposable
    {
        ModbusTransport Transport { get; }

        /// <summary>
        /// FC04. Blocks longer than 125 registers are read in several requests.
        /// </summary>
        ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);

        /// <summary>
        /// FC03. Blocks longer than 125 registers are read in several requests.
        /// </summary>
        ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);

        /// <summary>
        /// FC16, at most 123 registers.
        /// </summary>
        void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data);

        /// <summary>
        /// The 30 short failure records in one call, one word each.
        /// </summary>
        uint[] ReadShortendFailureItem(byte slaveAddress, ushort startIndex, ref int progress, ref IPulsarOrderMessage message);

        /// <summary>
        /// Old chart records, newest first, 4 records of 8 words per call, ending with an all-zero record.
        /// </summary>
        uint[] ReadChartItem(byte slaveAddress, ushort lastIndex, ref int progress, ref IPulsarOrderMessage message);

        /// <summary>
        /// Old event records, newest first, 4 records of 8 words per call, ending with an all-zero record.
        /// </summary>
        uint[] ReadFailureItem(byte slaveAddress, ushort lastIndex, ref int progress, ref IPulsarOrderMessage message);

        /// <summary>
        /// One of the 16 parts of the LCD image per call, 16 words each.
        /// </summary>
        uint[] ReadScreenItem(byte slaveAddress, ushort startIndex, ref int progress, ref IPulsarOrderMessage message);

        /// <summary>
        /// Starts the battery test; always returns null.
        /// </summary>
        uint[] StartAkkuTest(byte slaveAddress, ref IPulsarOrderMessage message, bool oldDevice);

        /// <summary>
        /// New chart records, 3 per call, from the newest back; an empty array when none are left.
        /// </summary>
        byte[] ReadChartItemNew(byte slaveAddress, ushort lastIndex, ref int progress, ref IPulsarOrderMessage message);

        /// <summary>
        /// New event records, 6 per call, from the newest back; an empty array when none are left.
        /// </summary>
        byte[] ReadFailureItemNew(byte slaveAddress, ushort lastIndex, ref int progress, ref IPulsarOrderMessage message);

        /// <summary>
        /// New battery chart records, 17 per call, from the newest back; an empty array when none are left.
        /// </summary>
        byte[] ReadBatteryChartItemNew(byte slaveAddress, ushort lastIndex, ref int progress, ref IPulsarOrderMessage message);
    }
}
