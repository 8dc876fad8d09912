// Stand-in for the Modbus master library that PulsarDevice uses; this file holds the exception
// raised for a Modbus exception response.
using System;

namespace Modbus
{
    /// <summary>
    /// The device answered with an exception response (function code with bit 7 set).
    /// </summary>
    public class SlaveException : Exception
    {
        public SlaveException(byte functionCode, byte slaveExceptionCode)
            : base(string.Format("Function {0}: slave exception code {1}.", functionCode, slaveExceptionCode))
        {
            SlaveExceptionCode = slaveExceptionCode;
        }

        /// <summary>
        /// The exception code the device sent, e.g. 2 for an illegal data address.
        /// </summary>
        public byte SlaveExceptionCode { get; }
    }
}
