using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using RenvoVio.Workflow.Core.Logging;

namespace RenvoVio.Workflow.Core.Runtime
{
    public sealed partial class WorkflowRuntime : IWorkflowRuntimeLogger
    {
        /// <summary>
        /// Writes nothing when Logger is null.
        /// </summary>
        public void LogDebugIfLoggerExists(string message, Dictionary<string, string> parameters = null)
        {
            if (Logger == null)
                return;

            LogDebug(message, parameters);
        }

        public void LogInfoIfLoggerExists(string message, Dictionary<string, string> parameters = null)
        {
            if (Logger == null)
                return;

            LogInfo(message, parameters);
        }

        public void LogErrorIfLoggerExists(string message, Dictionary<string, string> parameters = null)
        {
            if (Logger == null)
                return;

            LogError(message, parameters);
        }

        public void LogExceptionIfLoggerExists(Exception exception, string message, Dictionary<string, string> parameters = null)
        {
            if (Logger == null)
                return;

            LogException(exception, message, parameters);
        }

        /// <summary>
        /// Unlike LogDebugIfLoggerExists, this needs a logger and throws when none is set.
        /// </summary>
        public void LogDebug(string message, Dictionary<string, string> parameters = null)
        {
            var (template, values) = ToMessageTemplate(message, parameters);
            GetLoggerOrThrow().Debug(template, values);
        }

        public void LogInfo(string message, Dictionary<string, string> parameters = null)
        {
            var (template, values) = ToMessageTemplate(message, parameters);
            GetLoggerOrThrow().Info(template, values);
        }

        public void LogError(string message, Dictionary<string, string> parameters = null)
        {
            var (template, values) = ToMessageTemplate(message, parameters);
            GetLoggerOrThrow().Error(template, values);
        }

        public void LogException(Exception exception, string message, Dictionary<string, string> parameters = null)
        {
            var (template, values) = ToMessageTemplate(message, parameters);
            GetLoggerOrThrow().Error(exception, template, values);
        }

        /// <summary>
        /// Writes an entry to the process log of the process. Does nothing when no process logger
        /// is set; a failing write is logged to the engine log instead of thrown. The timestamp
        /// defaults to RuntimeDateTimeNow.
        /// </summary>
        public void TryLogProcess(Guid processId, string message, Dictionary<string, object> parameters, DateTime? timestamp = null,
            Exception ex = null)
        {
            var processLogger = ProcessLogger;
            if (processLogger == null)
                return;

            try
            {
                processLogger.Write(new ProcessLogEntry
                {
                    ProcessId = processId,
                    Timestamp = timestamp ?? RuntimeDateTimeNow,
                    Message = message,
                    Properties = parameters == null ? new JObject() : JObject.FromObject(parameters),
                    Exception = ex
                });
            }
            catch (Exception e)
            {
                LogExceptionIfLoggerExists(e, "Exception during writing to the process log.", new Dictionary<string, string>
                {
                    { WorkflowLoggingKeys.RuntimeId, Id },
                    { "ProcessId", processId.ToString() }
                });
            }
        }

        private ILogger GetLoggerOrThrow() =>
            Logger ?? throw new InvalidOperationException("Logger is not set.");

        /// <summary>
        /// The message is kept as literal text (braces are escaped), and each parameter becomes a
        /// named property appended to it, e.g. "Timer started {RuntimeId}" with the id as value.
        /// Characters a property name cannot hold are replaced by '_'.
        /// </summary>
        private static (string Template, object[] Values) ToMessageTemplate(string message, Dictionary<string, string> parameters)
        {
            var template = new StringBuilder((message ?? string.Empty).Replace("{", "{{").Replace("}", "}}"));

            if (parameters == null || parameters.Count == 0)
                return (template.ToString(), Array.Empty<object>());

            var values = new List<object>(parameters.Count);
            var separator = " ";
            foreach (var parameter in parameters)
            {
                var name = new string((parameter.Key ?? string.Empty).Select(c => char.IsLetterOrDigit(c) || c == '_' ? c : '_').ToArray());
                // A name starting with a digit would be read as a positional hole.
                if (name.Length == 0 || char.IsDigit(name[0]))
                    name = "_" + name;

                template.Append(separator).Append(name).Append(": {").Append(name).Append('}');
                separator = ", ";
                values.Add(parameter.Value);
            }

            return (template.ToString(), values.ToArray());
        }
    }
}
