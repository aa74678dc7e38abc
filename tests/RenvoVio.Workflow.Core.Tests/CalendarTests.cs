/*
 * Checks how the office calendar counts working time that starts before its start of work.
 */
using System;
using RenvoVio.Workflow.Core.Runtime.Calendars;
using Xunit;

namespace RenvoVio.Workflow.Core.Tests;

public class CalendarTests
{
    private static readonly Calendar Office = Calendar.Create("Office").SetStartOfWork(TimeSpan.FromHours(9)).SetWorkingHours(TimeSpan.FromHours(8));

    [Theory]
    // Monday 7:00, two hours before the start of work: working time counts from 9:00.
    [InlineData("4wh", 0, 13)]
    [InlineData("9wh", 1, 10)]
    public void WorkingTimeStartedBeforeTheStartOfWorkCountsFromIt(string value, int days, int hour)
    {
        var start = new DateTime(2026, 12, 14, 7, 0, 0);

        // With eight working hours from 9:00, 4wh ends at 13:00 the same day, while 9wh uses that
        // day's eight hours up to 17:00 and its last hour ends at 10:00 the next day.
        Assert.Equal(start.Date.AddDays(days).AddHours(hour), start + Office.GetInterval(value, start));
    }
}
