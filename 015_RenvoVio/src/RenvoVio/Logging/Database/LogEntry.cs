/*
 * Data shape for one stored log record: text and template, JSON properties, exception text, level,
 * time and runtime and process ids.
 */
namespace RenvoVio.Logging.Database
{
    using System;

    public class LogEntry
    {
        public string PropertiesJson { get; set; }

        public string MessageTemplate { get; set; }

        public string Message { get; set; }

        public DateTime Timestamp { get; set; }

        public string Exception { get; set; }

        public LogLevels Level { get; set; }

        public string RuntimeId { get; set; }

        public Guid ProcessId { get; set; }
    }
}
