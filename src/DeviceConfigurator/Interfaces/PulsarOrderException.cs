using System;

namespace DeviceConfigurator.Interfaces
{
    /// <summary>
    /// Thrown while a record is parsed: its data are invalid, or the record marks the end of the data.
    /// </summary>
    public class PulsarOrderException : Exception
    {
        public enum Cause
        {
            invalidData,
            EndOfData
        }

        /// <param name="dataLength">Width of the element that threw, in bits.</param>
        public PulsarOrderException(Cause cause, int dataLength) : base(cause.ToString())
        {
            Ocause = cause;
            DataLength = dataLength;
        }

        public Cause Ocause { get; private set; }
        public int DataLength { get; private set; }
    }
}
