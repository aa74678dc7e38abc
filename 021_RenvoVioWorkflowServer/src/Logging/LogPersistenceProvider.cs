/*
 * Turns Serilog events into LogEntry rows tagged with the runtime's id and saves them through
 * DatabaseOperations. Levels collapse onto three stored levels. An ExceptionInfo property goes
 * into its own JSON field, and the other properties are written as one JSON object.
 */
using System.Text;
using RenvoVio.Logging.Database;
using RenvoVio.Workflow.Core.Runtime;
using Serilog.Events;
using Serilog.Formatting.Json;

namespace RenvoVio.WorkflowServer.Logging;

public class LogPersistenceProvider(WorkflowRuntime runtime) : ILogPersistenceProvider
{
    private readonly WorkflowRuntime _runtime = runtime;

    public Task SaveMessagesAsync(IEnumerable<LogEvent> messages)
    {
        // Select is lazy, so entries are built while SaveLogMessagesAsync enumerates them, and a
        // level GetLevel cannot map throws at that point.
        return DatabaseOperations.SaveLogMessagesAsync(_runtime, messages.Select(GetEntry));
    }

    private LogEntry GetEntry(LogEvent logEvent)
    {
        return new LogEntry
        {
            Exception = GetExceptionInfoProperty(logEvent.Properties),
            Timestamp = logEvent.Timestamp.DateTime,
            Level = GetLevel(logEvent.Level),
            PropertiesJson = GetPropertiesAsJsonString(logEvent.Properties),
            MessageTemplate = logEvent.MessageTemplate.Text,
            Message = logEvent.RenderMessage(),
            RuntimeId = _runtime.Id
        };
    }

    private static RenvoVio.Logging.LogLevels GetLevel(LogEventLevel logEventLevel)
    {
        // Verbose, Debug and Information all become Info, so they cannot be told apart once
        // stored.
        return logEventLevel switch
        {
            LogEventLevel.Debug or LogEventLevel.Verbose or LogEventLevel.Information => RenvoVio.Logging.LogLevels.Info,
            LogEventLevel.Error or LogEventLevel.Fatal => RenvoVio.Logging.LogLevels.Exception,
            LogEventLevel.Warning => RenvoVio.Logging.LogLevels.Warn,
            _ => throw new Exception($"Unknown log level: {logEventLevel}")
        };
    }

    private static string? GetExceptionInfoProperty(IReadOnlyDictionary<string, LogEventPropertyValue> properties)
    {
        // Returns null when the event has no ExceptionInfo property; otherwise its value is
        // written as JSON text.
        if (!properties.ContainsKey("ExceptionInfo"))
        {
            return null;
        }

        var jsonFormatter = new JsonValueFormatter(null);
        var result = new StringBuilder();

        using (StringWriter writer = new(result))
        {
            jsonFormatter.Format(properties["ExceptionInfo"], writer);
        }

        return result.ToString();
    }

    private static string GetPropertiesAsJsonString(IReadOnlyDictionary<string, LogEventPropertyValue> properties)
    {
        var jsonFormatter = new JsonValueFormatter(null);
        var result = new StringBuilder();

        using (StringWriter writer = new(result))
        {
            // The separator starts empty so the first property gets no comma: properties A=1 and
            // B="x" give "{", then a tabbed "A": 1 line ending in a comma, then a tabbed "B": "x"
            // line, then "}" on its own line.
            var separator = string.Empty;
            writer.Write("{");

            foreach (var (propertyKey, value) in properties)
            {
                // Skipped here because GetExceptionInfoProperty stores it in its own field.
                if (propertyKey == "ExceptionInfo")
                {
                    continue;
                }

                writer.WriteLine(separator);
                separator = ",";
                writer.Write("\t");
                JsonValueFormatter.WriteQuotedJsonString(propertyKey, writer);
                writer.Write(": ");
                jsonFormatter.Format(value, writer);
            }

            // With no properties left the result is "{", a newline and "}", still a valid JSON
            // object.
            writer.WriteLine();
            writer.Write("}");
        }

        return result.ToString();
    }
}
