/*
 * Exception type with only a parameterless constructor, whose Message override always returns the
 * same fixed text.
 */
using System;

namespace ModbusConnector.Impl.Device
{
    class BreakConnectionException : Exception
    {
        public override string Message
        {
            get
            {
                return "Użytkownik przerwał próbę połączenia";
            }
        }
    }
}
