using System.Collections.Generic;

namespace WelriTro_3.Logging.Impl
{
    /// <summary>
    /// The entry's own fields act as a summary line, and Contents holds the entries grouped beneath
    /// it.
    /// </summary>
    class CollapsibleLogEntry : LogEntry
    {
        /// <summary>
        /// Colección de entradas contenidas
        /// </summary>
        public List<LogEntry> Contents { get; set; }
    }
}
