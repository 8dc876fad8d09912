// Stand-in for the Modbus master library that PulsarDevice uses; this file holds the master
// behind IModbusMaster: the register functions FC03, FC04 and FC16.
using System;
using Modbus.IO;

namespace Modbus.Device
{
    /// <summary>
    /// The master the factories return. It builds the request PDUs and decodes the responses;
    /// framing, locking, retries and logging are the transport's.
    /// </summary>
    internal sealed partial class ModbusMaster : IModbusMaster
    {
        private const byte ReadHoldingRegistersFunction = 3;
        private const byte ReadInputRegistersFunction = 4;
        private const byte WriteMultipleRegistersFunction = 16;
        private const int MaxReadCount = 125;
        private const int MaxWriteCount = 123;

        internal ModbusMaster(ModbusTransport transport)
        {
            Transport = transport;
        }

        public ModbusTransport Transport { get; }

        public ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            return ReadRegisters(ReadInputRegistersFunction, slaveAddress, startAddress, numberOfPoints);
        }

        public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            return ReadRegisters(ReadHoldingRegistersFunction, slaveAddress, startAddress, numberOfPoints);
        }

        public void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data)
        {
            if (data == null)
                throw new ArgumentNullException(nameof(data));
            if (data.Length == 0 || data.Length > MaxWriteCount || startAddress + data.Length > 0x10000)
                throw new ArgumentOutOfRangeException(nameof(data), "A write takes 1 to 123 registers inside the address space.");

            var pdu = new byte[6 + 2 * data.Length];
            pdu[0] = WriteMultipleRegistersFunction;
            PutWord(pdu, 1, startAddress);
            PutWord(pdu, 3, data.Length);
            pdu[5] = (byte)(2 * data.Length);
            for (var i = 0; i < data.Length; i++)
                PutWord(pdu, 6 + 2 * i, data[i]);

            // The answer echoes the function, start address and count: 5 bytes.
            var response = Transport.Execute(slaveAddress, pdu, 5);
            for (var i = 1; i < 5; i++)
            {
                if (response[i] != pdu[i])
                    throw new System.IO.IOException("The write response does not echo the request.");
            }
        }

        public void Dispose()
        {
            Transport.Dispose();
        }

        /// <summary>
        /// Reads a block of any length in requests of at most 125 registers.
        /// </summary>
        private ushort[] ReadRegisters(byte function, byte slaveAddress, int startAddress, int count)
        {
            if (count == 0 || startAddress + count > 0x10000)
                throw new ArgumentOutOfRangeException(nameof(count), "A read takes at least 1 register inside the address space.");

            var values = new ushort[count];
            for (var done = 0; done < count; done += MaxReadCount)
            {
                var part = Math.Min(MaxReadCount, count - done);
                var pdu = new byte[5];
                pdu[0] = function;
                PutWord(pdu, 1, startAddress + done);
                PutWord(pdu, 3, part);

                // The answer is the function, a byte count and the registers, high byte first.
                var response = Transport.Execute(slaveAddress, pdu, 2 + 2 * part);
                if (response[1] != 2 * part)
                    throw new System.IO.IOException("The byte count of the response does not match the request.");
                for (var i = 0; i < part; i++)
                    values[done + i] = (ushort)(response[2 + 2 * i] << 8 | response[3 + 2 * i]);
            }
            return values;
        }

        private static void PutWord(byte[] buffer, int offset, int value)
        {
            buffer[offset] = (byte)(value >> 8);
            buffer[offset + 1] = (byte)value;
        }
    }
}
