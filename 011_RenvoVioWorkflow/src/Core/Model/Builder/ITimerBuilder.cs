/*
 * Configures one timer inside the process builder chain; Ref hands out its TimerDefinition so it
 * can later be passed to ITransitionBuilder.TriggeredByTimer, and Interval takes either int or
 * TimeSpan.
 */
using System;

namespace RenvoVio.Workflow.Core.Model.Builder
{
    public interface ITimerBuilder : IProcessDefinitionBuilder
    {
        ITimerBuilder Ref(out TimerDefinition timerDefinition);
        ITimerBuilder Name(string name);
        ITimerBuilder Interval(int interval);
        ITimerBuilder Interval(TimeSpan interval);

        ITimerBuilder DateTime(DateTime dateTime);

        ITimerBuilder Date(DateTime date);

        ITimerBuilder Time(DateTime time);

        ITimerBuilder Expression(string expression);

        ITimerBuilder Overridable();

        ITimerBuilder NotOverridable();
    }
}
