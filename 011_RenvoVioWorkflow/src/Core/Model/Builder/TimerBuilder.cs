/*
 * Edits a single timer definition through chained calls, each of which reads the timer from the
 * inherited Current slot via GetCurrent and returns this builder. Every scheduling method
 * overwrites Value and Type together, so whichever of Interval, DateTime, Date, Time or Expression
 * is called last decides the timer's kind and its stored text.
 */
using System;
using System.Globalization;

namespace RenvoVio.Workflow.Core.Model.Builder
{
    internal class TimerBuilder : ProcessDefinitionBuilderWrapper<TimerDefinition>, ITimerBuilder
    {
        public TimerBuilder(ProcessDefinitionBuilder builder) : base(builder)
        {
        }

        /// <summary>
        /// Exposes the timer object itself so it can be passed to calls that take a
        /// TimerDefinition, such as TransitionBuilder.TriggeredByTimer.
        /// </summary>
        public ITimerBuilder Ref(out TimerDefinition timerDefinition)
        {
            timerDefinition = GetCurrent();
            return this;
        }

        public ITimerBuilder Name(string name)
        {
            var current = GetCurrent();
            current.Name = name;
            return this;
        }

        public ITimerBuilder Interval(int interval)
        {
            var current = GetCurrent();
            // The number is stored as its decimal text; for example, 5000 becomes "5000".
            current.Value = interval.ToString();
            current.Type = TimerType.Interval;
            return this;
        }

        public ITimerBuilder Interval(TimeSpan interval)
        {
            var current = GetCurrent();
            current.Type = TimerType.Interval;
            // This overload stores whatever text ToWorkflowEngineInterval produces, rather than a
            // raw number.
            current.Value = interval.ToWorkflowEngineInterval();
            return this;
        }

        public ITimerBuilder DateTime(DateTime dateTime)
        {
            var current = GetCurrent();
            // Formatted with the invariant culture, so the slashes and colons stay literal
            // whatever the thread's culture is; Date uses the same approach.
            current.Value = dateTime.ToString("MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
            current.Type = TimerType.DateAndTime;
            return this;
        }

        public ITimerBuilder Date(DateTime date)
        {
            var current = GetCurrent();
            current.Value = date.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
            current.Type = TimerType.Date;
            return this;
        }

        public ITimerBuilder Time(DateTime time)
        {
            var current = GetCurrent();
            current.Value = time.ToString("HH:mm:ss");
            current.Type = TimerType.Time;
            return this;
        }

        public ITimerBuilder Expression(string expression)
        {
            var current = GetCurrent();
            current.Value = expression;
            current.Type = TimerType.Expression;
            return this;
        }

        public ITimerBuilder Overridable()
        {
            var current = GetCurrent();
            // Only the NotOverrideIfExists flag changes. Value and Type are untouched, so these
            // two methods may be called before or after the scheduling methods.
            current.NotOverrideIfExists = false;
            return this;
        }

        public ITimerBuilder NotOverridable()
        {
            var current = GetCurrent();
            current.NotOverrideIfExists = true;
            return this;
        }
    }
}
