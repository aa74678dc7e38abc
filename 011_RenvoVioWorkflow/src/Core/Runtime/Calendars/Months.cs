namespace RenvoVio.Workflow.Core.Runtime.Calendars
{
    /// <summary>
    /// Zero-based: January is 0, so DateTime.Month is one more than the value.
    /// </summary>
    public enum Months
    {
        January,
        February,
        March,
        April,
        May,
        June,
        July,
        August,
        September,
        October,
        November,
        December
    }
}
