// Stand-in for the Modbus master library that PulsarDevice uses; this file holds the serial port
// wrapper an RTU master runs on.
using System.IO.Ports;
using Modbus.IO;

namespace Modbus.Serial
{
    /// <summary>
    /// An open SerialPort as the byte pipe of an RTU master. A read time-out surfaces as the
    /// port's own TimeoutException.
    /// </summary>
    public class SerialPortAdapter : IByteChannel
    {
        private readonly SerialPort _port;

        public SerialPortAdapter(SerialPort port)
        {
            _port = port ?? throw new System.ArgumentNullException(nameof(port));
        }

        int IByteChannel.ReadTimeout
        {
            get { return _port.ReadTimeout; }
            set { _port.ReadTimeout = value; }
        }

        int IByteChannel.WriteTimeout
        {
            get { return _port.WriteTimeout; }
            set { _port.WriteTimeout = value; }
        }

        void IByteChannel.Write(byte[] data)
        {
            _port.Write(data, 0, data.Length);
        }

        void IByteChannel.Read(byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                var read = _port.Read(buffer, offset, count);
                offset += read;
                count -= read;
            }
        }

        void IByteChannel.DiscardInput()
        {
            _port.DiscardInBuffer();
        }

        void IByteChannel.Close()
        {
            _port.Close();
        }
    }
}
