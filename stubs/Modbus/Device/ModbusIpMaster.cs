// Stand-in for the Modbus master library that PulsarDevice uses; this file holds the factory of
// a master on a TCP connection.
using System;
using System.Net.Sockets;
using Modbus.IO;

namespace Modbus.Device
{
    public static class ModbusIpMaster
    {
        /// <summary>
        /// A master on a TcpClient that may not be connected yet; its stream is taken on the first
        /// request. The master owns the client and closes it.
        /// </summary>
        /// <param name="frameBuilder">ModbusIpFrameBuilder for MBAP frames, ModbusRTUOverTcpFrameBuilder for RTU frames with CRC.</param>
        public static IModbusMaster CreateIp(TcpClient client, IModbusFrameBuilder frameBuilder)
        {
            if (client == null)
                throw new ArgumentNullException(nameof(client));
            var framing = frameBuilder as IFraming;
            if (framing == null)
                throw new ArgumentException("Unknown frame builder.", nameof(frameBuilder));

            return new ModbusMaster(new ModbusTransport(new TcpByteChannel(client), framing));
        }
    }
}
