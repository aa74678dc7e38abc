// A stand-in for the Serilog.Sinks.EventLog package (not served for net10.0): only the
// WriteTo.EventLog form that RenvoVio.Logging.SerilogInitializer calls. Compiled into 015.
using Serilog.Configuration;
using Serilog.Formatting;
using Serilog.Sinks.EventLog;

namespace Serilog
{
    internal static class LoggerConfigurationEventLogExtensions
    {
        /// <summary>
        /// Writes each event, rendered by formatter, to the Windows event log logName under source.
        /// The source must already be registered; the caller creates it.
        /// </summary>
        public static LoggerConfiguration EventLog(
            this LoggerSinkConfiguration loggerConfiguration,
            string source,
            string logName,
            ITextFormatter formatter)
        {
            return loggerConfiguration.Sink(new EventLogSink(source, logName, formatter));
        }
    }
}
