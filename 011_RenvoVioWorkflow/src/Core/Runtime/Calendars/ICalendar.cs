using System;
using System.Collections.Generic;

namespace RenvoVio.Workflow.Core.Runtime.Calendars
{
    /// <summary>
    /// A calendar of business days and working hours, used to count working time intervals.
    /// </summary>
    public interface ICalendar
    {
        string Name { get; }

        /// <summary>
        /// Daily working hours.
        /// </summary>
        TimeSpan WorkingHours { get; }

        /// <summary>
        /// The start of the workday.
        /// </summary>
        TimeSpan StartOfWork { get; }

        /// <summary>
        /// Days of the week that are free.
        /// </summary>
        List<DayOfWeek> Weekends { get; }

        /// <summary>
        /// Information about individual days, keyed by year number.
        /// </summary>
        Dictionary<int, Year> Years { get; }

        /// <summary>
        /// Determines if the specified day is a business day.
        /// </summary>
        bool IsWorkday(DateTime day);

        /// <summary>
        /// Determines if the DateTime is within working hours.
        /// </summary>
        bool IsWorkTime(DateTime datetime);

        /// <summary>
        /// Returns the remaining business time on a given date.
        /// </summary>
        TimeSpan GetRestOfWorkday(DateTime day);

        /// <summary>
        /// Returns the start of the business day for a specified date.
        /// </summary>
        TimeSpan GetStartOfWorkday(DateTime day);

        /// <summary>
        /// Returns the nearest DateTime with the beginning of the working hours.
        /// </summary>
        DateTime FindWorkDayStart(DateTime searchFrom);

        /// <summary>
        /// Returns the nearest DateTime with the end of the working hours.
        /// </summary>
        DateTime FindWorkDayEnd(DateTime searchFrom);

        /// <summary>
        /// Returns the nearest DateTime that lies within working hours, or searchFrom itself.
        /// </summary>
        DateTime FindWorkDayTime(DateTime searchFrom);

        /// <summary>
        /// Returns the business days between from and to, inclusively.
        /// </summary>
        List<DateTime> GetWorkDaysInRange(DateTime from, DateTime to);
    }
}
