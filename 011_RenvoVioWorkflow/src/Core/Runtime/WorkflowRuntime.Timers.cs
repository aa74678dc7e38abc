using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.CodeActions;
using RenvoVio.Workflow.Core.Helpers;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Runtime.Calendars;

namespace RenvoVio.Workflow.Core.Runtime
{
    public sealed partial class WorkflowRuntime
    {
        /// <summary>
        /// Work calendars by name, as processes name them in CalendarName.
        /// </summary>
        private readonly ConcurrentDictionary<string, ICalendar> _calendars =
            new ConcurrentDictionary<string, ICalendar>(StringComparer.OrdinalIgnoreCase);

        private volatile ICalendar _defaultCalendar;

        /// <summary>
        /// Registers a work calendar under its name, replacing one of the same name. Interval
        /// timers counted in working time (e.g. "2wd", "4wh") use the calendar the process names,
        /// or the default calendar when it names none: the one registered with isDefault, or else
        /// the first one registered.
        /// </summary>
        public WorkflowRuntime WithCalendar(ICalendar calendar, bool isDefault = false)
        {
            if (calendar == null)
                throw new ArgumentNullException(nameof(calendar));
            if (string.IsNullOrEmpty(calendar.Name))
                throw new ArgumentException("The calendar must have a name.", nameof(calendar));

            _calendars[calendar.Name] = calendar;

            if (isDefault || _defaultCalendar == null)
                _defaultCalendar = calendar;

            return this;
        }

        /// <summary>
        /// Executes the transitions of the current activity triggered by the timer, in one of the
        /// licence's thread slots. The caller has set the process status to Running. Returns false
        /// when no transition of the current activity waits for the timer or none was executed, and
        /// then the caller sets the status back.
        /// </summary>
        public async Task<bool> ExecuteTimerAsync(ProcessInstance processInstance, string timerName)
        {
            if (processInstance == null)
                throw new ArgumentNullException(nameof(processInstance));

            // Fork transitions are included: a subprocess can be started by a timer, as the
            // subprocess start timer queue does.
            var transitions = processInstance.ProcessScheme
                .GetTimerTransitionForActivity(processInstance.CurrentActivity, ForkTransitionSearchType.Both)
                .Where(t => t.Trigger.Timer != null && string.Equals(t.Trigger.Timer.Name, timerName, StringComparison.Ordinal))
                .ToList();

            if (!transitions.Any())
            {
                LogDebugIfLoggerExists("No transition of the current activity is triggered by the timer.", new Dictionary<string, string>
                {
                    { WorkflowLoggingKeys.RuntimeId, Id },
                    { "ProcessId", processInstance.ProcessId.ToString("D") },
                    { "TimerName", timerName },
                    { "CurrentActivity", processInstance.CurrentActivityName }
                });
                return false;
            }

            processInstance.ExecutedTimer = timerName;

            return await ExecuteWithLicenseSemaphoreAsync(
                    () => ProcessExecutor.ExecuteTriggeredTransitionsAsync(processInstance, transitions, TriggerType.Timer, CancellationToken.None))
                .ConfigureAwait(false);
        }

        /// <summary>
        /// The time the timer is next due for the process, in runtime time; null when the timer
        /// has no value, and then it is not registered. Interval: from now, in working time of the
        /// process calendar when the value is counted in working units. Time: the next occurrence
        /// of the time of day. Date and DateAndTime: the moment written. Expression: a C#
        /// expression over the process whose result is a date, a TimeSpan, a number of
        /// milliseconds or text read as one of these. Values other than expressions may contain
        /// @parameter substitutions.
        /// </summary>
        public async Task<DateTime?> GetNextExecutionDateTimeAsync(TimerDefinition timerDefinition, ProcessInstance processInstance)
        {
            if (timerDefinition == null)
                throw new ArgumentNullException(nameof(timerDefinition));

            var now = RuntimeDateTimeNow;

            if (timerDefinition.Type == TimerType.Expression)
            {
                if (string.IsNullOrWhiteSpace(timerDefinition.Value))
                    return null;

                var expressionManager = await ExpressionsUtils.GetExpressionManagerAsync(this, processInstance.ProcessScheme).ConfigureAwait(false);
                var result = await expressionManager
                    .CompileIfNotContainsAndInvokeAsync<object>(processInstance, timerDefinition.Value, false, ExpressionsInvoker.FunctionNameStatic)
                    .ConfigureAwait(false);

                return GetNextExecutionDateTimeFromExpressionResult(timerDefinition, result, processInstance, now);
            }

            var (value, _) = await SubstitutionsProcessor.SubstituteAsync(timerDefinition.Value, processInstance).ConfigureAwait(false);

            if (string.IsNullOrWhiteSpace(value))
                return null;

            value = value.Trim();

            switch (timerDefinition.Type)
            {
                case TimerType.Interval:
                    return AddTimerInterval(now, value, processInstance);

                case TimerType.Time:
                {
                    var timeOfDay = ParseTimerDateTime(timerDefinition, value).TimeOfDay;
                    var today = now.Date + timeOfDay;
                    // A time already passed today is due tomorrow.
                    return today > now ? today : today.AddDays(1);
                }

                case TimerType.Date:
                    return ParseTimerDateTime(timerDefinition, value).Date;

                case TimerType.DateAndTime:
                    return ParseTimerDateTime(timerDefinition, value);

                default:
                    throw new NotSupportedException($"Timer type {timerDefinition.Type} of timer '{timerDefinition.Name}' is not supported.");
            }
        }

        /// <summary>
        /// The timers registered for the process with their due times.
        /// </summary>
        public async Task<List<ProcessTimer>> GetProcessTimersAsync(Guid processId)
        {
            return await PersistenceProvider.GetTimersForProcessAsync(processId).ConfigureAwait(false);
        }

        private DateTime? GetNextExecutionDateTimeFromExpressionResult(TimerDefinition timerDefinition, object result, ProcessInstance processInstance, DateTime now)
        {
            switch (result)
            {
                case null:
                    return null;
                case DateTime dateTime:
                    return dateTime;
                case DateTimeOffset dateTimeOffset:
                    return this.ToRuntimeTime(dateTimeOffset.UtcDateTime);
                case TimeSpan timeSpan:
                    return now + timeSpan;
                case string text:
                    if (string.IsNullOrWhiteSpace(text))
                        return null;
                    // A number is milliseconds, other text that reads as a date is a moment, and
                    // the rest is an interval.
                    text = text.Trim();
                    return !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out _) && TryParseTimerDateTime(text, out var parsed)
                        ? parsed
                        : AddTimerInterval(now, text, processInstance);
                case IConvertible convertible when IsNumber(convertible):
                    return now.AddMilliseconds(convertible.ToDouble(CultureInfo.InvariantCulture));
                default:
                    throw new InvalidOperationException(
                        $"The expression of timer '{timerDefinition.Name}' returned {result.GetType().Name}; a date, a TimeSpan, a number of milliseconds or text is expected.");
            }
        }

        private static bool IsNumber(IConvertible value)
        {
            switch (value.GetTypeCode())
            {
                case TypeCode.SByte:
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                case TypeCode.Single:
                case TypeCode.Double:
                case TypeCode.Decimal:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Working-time units are counted in the process calendar; plain units are added to the
        /// date, so years and months follow the calendar months.
        /// </summary>
        private DateTime AddTimerInterval(DateTime from, string value, ProcessInstance processInstance)
        {
            if (HelperRegex.IsCalendarRegex.IsMatch(value))
            {
                var calendar = GetProcessCalendar(processInstance);
                return from + calendar.GetInterval(value, from);
            }

            return from.AddInterval(value);
        }

        private ICalendar GetProcessCalendar(ProcessInstance processInstance)
        {
            var calendarName = processInstance?.CalendarName;

            if (!string.IsNullOrEmpty(calendarName))
            {
                if (_calendars.TryGetValue(calendarName, out var calendar))
                    return calendar;

                throw new InvalidOperationException($"The calendar '{calendarName}' of the process {processInstance.ProcessId} is not registered in the runtime. Register it with {nameof(WithCalendar)}.");
            }

            return _defaultCalendar ?? throw new InvalidOperationException(
                $"The timer value is counted in working time, but no calendar is registered in the runtime. Register one with {nameof(WithCalendar)}.");
        }

        private DateTime ParseTimerDateTime(TimerDefinition timerDefinition, string value)
        {
            if (TryParseTimerDateTime(value, out var result))
                return result;

            throw new FormatException($"The value '{value}' of timer '{timerDefinition.Name}' ({timerDefinition.Type}) is not a valid date or time.");
        }

        /// <summary>
        /// Read with the scheme parsing culture first (the builder writes dates as MM/dd/yyyy in
        /// the invariant culture), then with the current culture.
        /// </summary>
        private bool TryParseTimerDateTime(string value, out DateTime result)
        {
            var schemeCulture = Settings.SchemeParsingCulture ?? CultureInfo.InvariantCulture;

            return DateTime.TryParse(value, schemeCulture, DateTimeStyles.AllowWhiteSpaces, out result) ||
                   DateTime.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out result);
        }
    }
}
