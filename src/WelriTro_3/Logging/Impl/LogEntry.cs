using System;
using DeviceConfigurator.Enums;

namespace WelriTro_3.Logging.Impl
{
    /// <summary>
    /// Entrada del registro
    /// </summary>
    public class LogEntry
    {
        /// <summary>
        /// Marca de tiempo de la aparición del evento
        /// </summary>
        public DateTime DateTime { get; set; }

        /// <summary>
        /// Index is the second field of the text form written by ToString.
        /// </summary>
        public Int32 Index { get; set; }
        /// <summary>
        /// Texto
        /// </summary>
        public string Message { get; set; }
        public DiagnosticEventType EventType { get; set; }

        #region Utilidades

        /// <summary>
        /// Devuelve el texto de la entrada del registro
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // The form is date;index;message, separated by semicolons; EventType is left out, and
            // a message that contains semicolons makes the fields ambiguous.
            return String.Format("{0};{1};{2}", 
                DateTime.ToString(), 
                Index,
                Message);
        }
        #endregion
    }
}
