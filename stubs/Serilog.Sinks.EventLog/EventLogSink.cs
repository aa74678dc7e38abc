// A stand-in for the Serilog.Sinks.EventLog package (not served for net10.0): the sink behind
// WriteTo.EventLog. The Windows event log exists only on Windows; elsewhere the caller never
// adds this sink (EventLogChecker.CanUseEventLog).
using System.Diagnostics;
using System.IO;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting;

namespace Serilog.Sinks.EventLog
{
    internal class EventLogSink : ILogEventSink
    {
        // The event log refuses longer entry texts.
        private const int MaximumPayloadLength = 31839;

        private readonly string _source;
        private readonly string _logName;
        private readonly ITextFormatter _formatter;

        public EventLogSink(string source, string logName, ITextFormatter formatter)
        {
            _source = source;
            _logName = logName;
            _formatter = formatter;
        }

        public void Emit(LogEvent logEvent)
        {
            var writer = new StringWriter();
            _formatter.Format(logEvent, writer);
            var message = writer.ToString();
            if (message.Length > MaximumPayloadLength)
                message = message.Substring(0, MaximumPayloadLength);

            using (var log = new System.Diagnostics.EventLog(_logName, ".", _source))
            {
                log.WriteEntry(message, GetEntryType(logEvent.Level));
            }
        }

        private static EventLogEntryType GetEntryType(LogEventLevel level)
        {
            switch (level)
            {
                case LogEventLevel.Error:
                case LogEventLevel.Fatal:
                    return EventLogEntryType.Error;
                case LogEventLevel.Warning:
                    return EventLogEntryType.Warning;
                default:
                    return EventLogEntryType.Information;
            }
        }
    }
}
