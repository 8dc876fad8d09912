// Stand-in for the Modbus master library that PulsarDevice uses; this file holds the factory of
// an RTU master on a serial port.
using System;
using Modbus.IO;
using Modbus.Serial;

namespace Modbus.Device
{
    public static class ModbusSerialMaster
    {
        /// <summary>
        /// An RTU master on an open serial port. RTU frames are the same on a serial line as over
        /// TCP. The master owns the port and closes it.
        /// </summary>
        public static IModbusMaster CreateRtu(SerialPortAdapter adapter)
        {
            if (adapter == null)
                throw new ArgumentNullException(nameof(adapter));

            return new ModbusMaster(new ModbusTransport(adapter, new ModbusRTUOverTcpFrameBuilder()));
        }
    }
}
