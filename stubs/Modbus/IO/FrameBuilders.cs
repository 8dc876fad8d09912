// Stand-in for the Modbus master library that PulsarDevice uses; this file holds the two frame
// kinds: MBAP (Modbus TCP) and RTU (address, PDU, CRC16).
using System;
using System.IO;

namespace Modbus.IO
{
    /// <summary>
    /// Chooses how a master frames its PDUs on a TCP connection.
    /// </summary>
    public interface IModbusFrameBuilder
    {
    }

    /// <summary>
    /// Wraps a PDU in a frame and reads the answer frame from a byte pipe.
    /// </summary>
    internal interface IFraming
    {
        byte[] BuildRequest(byte slaveAddress, byte[] pdu, ushort transactionId);

        /// <summary>
        /// Reads one whole answer frame; responsePduLength is the length of a normal (not
        /// exception) answer PDU. Throws IOException for a frame that does not belong to the request.
        /// </summary>
        byte[] ReadResponse(IByteChannel channel, byte slaveAddress, int responsePduLength, ushort transactionId);

        byte[] Pdu(byte[] frame);
    }

    /// <summary>
    /// Modbus TCP: transaction id, protocol id 0, length, unit id, then the PDU.
    /// </summary>
    public class ModbusIpFrameBuilder : IModbusFrameBuilder, IFraming
    {
        private const int HeaderLength = 7;

        byte[] IFraming.BuildRequest(byte slaveAddress, byte[] pdu, ushort transactionId)
        {
            var frame = new byte[HeaderLength + pdu.Length];
            frame[0] = (byte)(transactionId >> 8);
            frame[1] = (byte)transactionId;
            frame[4] = (byte)((pdu.Length + 1) >> 8);
            frame[5] = (byte)(pdu.Length + 1);
            frame[6] = slaveAddress;
            Array.Copy(pdu, 0, frame, HeaderLength, pdu.Length);
            return frame;
        }

        byte[] IFraming.ReadResponse(IByteChannel channel, byte slaveAddress, int responsePduLength, ushort transactionId)
        {
            var header = new byte[HeaderLength];
            channel.Read(header, 0, HeaderLength);
            var length = header[4] << 8 | header[5];
            if (header[2] != 0 || header[3] != 0 || length < 2 || length > 254)
                throw new IOException("Bad MBAP header " + Hex.Dump(header) + ".");

            // The whole frame is read before it is checked, so the stream stays in step.
            var frame = new byte[HeaderLength - 1 + length];
            Array.Copy(header, frame, HeaderLength);
            channel.Read(frame, HeaderLength, length - 1);
            if ((header[0] << 8 | header[1]) != transactionId)
                throw new IOException("Wrong transaction id in " + Hex.Dump(frame) + ", expected " + transactionId + ".");
            if (header[6] != slaveAddress)
                throw new IOException("Wrong unit id in " + Hex.Dump(frame) + ", expected " + slaveAddress + ".");
            return frame;
        }

        byte[] IFraming.Pdu(byte[] frame)
        {
            var pdu = new byte[frame.Length - HeaderLength];
            Array.Copy(frame, HeaderLength, pdu, 0, pdu.Length);
            return pdu;
        }
    }

    /// <summary>
    /// RTU frames (address, PDU, CRC16 low byte first) sent over TCP as a transparent serial
    /// gateway passes them; the serial master uses the same frames. An answer is read by its
    /// expected length: FC03/04 5 + 2N bytes, FC16 8, an exception 5.
    /// </summary>
    public class ModbusRTUOverTcpFrameBuilder : IModbusFrameBuilder, IFraming
    {
        byte[] IFraming.BuildRequest(byte slaveAddress, byte[] pdu, ushort transactionId)
        {
            var frame = new byte[pdu.Length + 3];
            frame[0] = slaveAddress;
            Array.Copy(pdu, 0, frame, 1, pdu.Length);
            var crc = Crc16(frame, frame.Length - 2);
            frame[frame.Length - 2] = (byte)crc;
            frame[frame.Length - 1] = (byte)(crc >> 8);
            return frame;
        }

        byte[] IFraming.ReadResponse(IByteChannel channel, byte slaveAddress, int responsePduLength, ushort transactionId)
        {
            var head = new byte[2];
            channel.Read(head, 0, 2);
            var isException = (head[1] & 0x80) != 0;
            var frame = new byte[isException ? 5 : responsePduLength + 3];
            Array.Copy(head, frame, 2);
            channel.Read(frame, 2, frame.Length - 2);

            var crc = Crc16(frame, frame.Length - 2);
            if (frame[frame.Length - 2] != (byte)crc || frame[frame.Length - 1] != (byte)(crc >> 8))
                throw new IOException("Bad CRC in " + Hex.Dump(frame) + ".");
            if (frame[0] != slaveAddress)
                throw new IOException("Wrong slave address in " + Hex.Dump(frame) + ", expected " + slaveAddress + ".");
            return frame;
        }

        byte[] IFraming.Pdu(byte[] frame)
        {
            var pdu = new byte[frame.Length - 3];
            Array.Copy(frame, 1, pdu, 0, pdu.Length);
            return pdu;
        }

        /// <summary>
        /// CRC-16 of Modbus RTU: start 0xFFFF, reflected polynomial 0xA001.
        /// </summary>
        private static ushort Crc16(byte[] data, int count)
        {
            var crc = 0xFFFF;
            for (var i = 0; i < count; i++)
            {
                crc ^= data[i];
                for (var bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
            }
            return (ushort)crc;
        }
    }

    internal static class Hex
    {
        public static string Dump(byte[] data)
        {
            return BitConverter.ToString(data).Replace('-', ' ');
        }
    }
}
