/*
 * Plain settings that list, for each output target, the event levels it should receive, plus file
 * and database tuning values. LoggerConfig treats a null target array as a disabled target.
 */
using Serilog.Events;

namespace RenvoVio.Logging
{
    public class DefaultLoggerConfig
    {
        public LogEventLevel[] ConsoleTarget { get; set; }

        public LogEventLevel[] DebugTarget { get; set; }

        public LogEventLevel[] EventLogTarget { get; set; }

        public LogEventLevel[] DatabaseTarget { get; set; }

        public LogEventLevel[] FileTarget { get; set; }

        public FileTargetProperties FileSettings { get; set; } = new FileTargetProperties();

        public DatabaseTargetProperties DatabaseSettings { get; set; } = new DatabaseTargetProperties();
    }
}
