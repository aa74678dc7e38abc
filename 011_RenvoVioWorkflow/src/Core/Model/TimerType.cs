/*
 * Ways a timer value is given: interval, time, date, date and time, or expression.
 */
namespace RenvoVio.Workflow.Core.Model
{
    public enum TimerType
    {
        Interval,
        Time,
        Date,
        DateAndTime,
        Expression
    }
}
