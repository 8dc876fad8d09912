// Stand-in for the Modbus master library that PulsarDevice uses; this file holds the byte pipe a
// transport sends frames through.
namespace Modbus.IO
{
    /// <summary>
    /// A TCP stream or a serial port.
    /// </summary>
    internal interface IByteChannel
    {
        int ReadTimeout { get; set; }

        int WriteTimeout { get; set; }

        void Write(byte[] data);

        /// <summary>
        /// Reads exactly count bytes or throws: IOException on TCP, TimeoutException on a serial
        /// port when the time-out passes.
        /// </summary>
        void Read(byte[] buffer, int offset, int count);

        /// <summary>
        /// Drops bytes already received, e.g. a late answer to a timed-out request.
        /// </summary>
        void DiscardInput();

        /// <summary>
        /// Closes the connection, which also ends a pending read; may be called more than once.
        /// </summary>
        void Close();
    }
}
