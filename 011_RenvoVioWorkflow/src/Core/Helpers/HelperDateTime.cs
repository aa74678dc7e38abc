using System;
using System.Text.RegularExpressions;

namespace RenvoVio.Workflow.Core.Helpers
{
    public static class HelperDateTime
    {
        /// <summary>
        /// Сравниваем только с точностью до минут
        /// </summary>
        /// <param name="d1">
        /// Время 1
        /// </param>
        /// <param name="d2">
        /// Время 2
        /// </param>
        /// <returns>
        /// Возвращает:
        /// 1 если время d1 больше чем d2;
        /// -1 если время d1 меньше чем d2;
        /// 0 если время совпадает.
        /// </returns>
        public static int CompareWithoutSeconds(this DateTime d1, DateTime d2)
        {
            // Equality ignores seconds and smaller units, so 10:05:59 against 10:05:01 gives 0.
            // Any other case uses the full CompareTo, so 10:05:59 against 10:06:00 gives -1.
            if (d1.Minute == d2.Minute && d1.Hour == d2.Hour && d1.Date == d2.Date)
            {
                return 0;
            }
            else
            {
                return d1.CompareTo(d2);
            }
        }
        
        /// <summary>
        /// Возвращает интервал в виде timespan из строчки формата ##d##h##m##s##t
        /// </summary>
        /// <param name="value">
        /// строчка формата ##d##h##m##s##t
        /// </param>
        /// <returns>
        /// TimeSpan из строчки формата ##d##h##m##s##t
        /// </returns>
        public static TimeSpan GetInterval(string value)
        {
            // A bare integer is read as milliseconds, so "1500" gives 1.5 seconds. A negative
            // number gives a negative span, and this path skips the combined-format check.
            if (int.TryParse(value, out var intResult))
            {
                return new TimeSpan(0, 0, 0, 0, intResult);
            }
            
            // Throws ArgumentException when the string matches any combined working-time pattern.
            CheckValueCombined(value);
            
            // A string that fails the interval pattern yields a zero span instead of an error.
            // Years and months are never read here.
            return !HelperRegex.IsIntervalRegex.IsMatch(value) ? new TimeSpan() : 
                new TimeSpan(GetTotal(value, HelperRegex.DaysRegex),
                GetTotal(value, HelperRegex.HoursRegex),
                GetTotal(value, HelperRegex.MinutesRegex),
                GetTotal(value, HelperRegex.SecondsRegex),
                GetTotal(value, HelperRegex.MillisecondsRegex));
        }

        /// <summary>
        /// Возвращает интервал в виде timespan из строчки формата ##y##M##d##h##m##s##t, исходя из введённой даты
        /// </summary>
        /// <param name="oldDateTime">
        /// Дата, из которой берётся интервал
        /// </param>
        /// <param name="intervalString">
        /// Интервал в формате ##y##M##d##h##m##s##t
        /// </param>
        /// <returns>
        /// TimeSpan из строчки формата ##y##M##d##h##m##s##t
        /// </returns>
        public static TimeSpan GetIntervalFor(DateTime oldDateTime, string intervalString)
        {
            // Unlike GetInterval, this path counts years and months against the given date. "1M"
            // from 31 January in a non-leap year lands on 28 February, giving 28 days.
            if (int.TryParse(intervalString, out var intResult))
            {
                return new TimeSpan(0, 0, 0, 0, intResult);
            }
            
            // AddInterval performs the combined-format check on this path.
            return AddInterval(oldDateTime, intervalString) - oldDateTime;
        }

        /// <summary>
        /// Возвращает интервал в виде timespan из строчки формата ##y##M##d##h##m##s##t, исходя из введённой даты
        /// </summary>
        /// <param name="dateTime">
        /// Дата, из которой берётся интервал
        /// </param>
        /// <param name="intervalString">
        /// Интервал формата ##y##M##d##h##m##s##t
        /// </param>
        /// <returns>
        /// TimeSpan из строчки формата ##y##M##d##h##m##s##t
        /// </returns>
        public static TimeSpan GetInterval(this DateTime dateTime, string intervalString)
        {
            return GetIntervalFor(dateTime, intervalString);
        }
        
        /// <summary>
        /// добавление интервала к дате (строка)
        /// </summary>
        /// <param name="dateTime">
        /// Дата, из которой берётся интервал
        /// </param>
        /// <param name="intervalString">
        /// Интервал формата ##y##M##d##h##m##s##t
        /// </param>
        /// <returns>
        /// Дата
        /// </returns>
        public static DateTime AddIntervalFor(DateTime dateTime, string intervalString)
        {
            if (int.TryParse(intervalString, out var intResult))
            {
                return dateTime.AddMilliseconds(intResult);
            }
            
            CheckValueCombined(intervalString);
            // Larger units are applied first, so month-end clamping happens before days are added.
            // From 30 January, "1d1M" gives 1 March; applying days first would give 28 February.
            dateTime = dateTime.AddYears(GetTotal(intervalString, HelperRegex.YearsRegex));
            dateTime = dateTime.AddMonths(GetTotal(intervalString, HelperRegex.MonthsRegex));
            dateTime = dateTime.AddDays(GetTotal(intervalString, HelperRegex.DaysRegex));
            dateTime = dateTime.AddHours(GetTotal(intervalString, HelperRegex.HoursRegex));
            dateTime = dateTime.AddMinutes(GetTotal(intervalString, HelperRegex.MinutesRegex));
            dateTime = dateTime.AddSeconds(GetTotal(intervalString, HelperRegex.SecondsRegex));
            dateTime = dateTime.AddMilliseconds(GetTotal(intervalString, HelperRegex.MillisecondsRegex));
                
            return dateTime;
        } 

        /// <summary>
        /// добавление интервала к дате (строка)
        /// </summary>
        /// <param name="dateTime">
        /// Дата
        /// </param>
        /// <param name="intervalString">
        /// Интервал формата ##y##M##d##h##m##s##t
        /// </param>
        /// <returns>
        /// Дата
        /// </returns>
        public static DateTime AddInterval(this DateTime dateTime, string intervalString)
        {
            return AddIntervalFor(dateTime, intervalString);
        }

        /// <summary>
        /// вычитание интервала из даты (строка)
        /// </summary>
        /// <param name="dateTime">
        /// Дата
        /// </param>
        /// <param name="intervalString">
        /// Интервал формата ##y##M##d##h##m##s##t
        /// </param>
        /// <returns>
        /// Дата
        /// </returns>
        public static DateTime SubtractIntervalFor(DateTime dateTime, string intervalString)
        {
            if (int.TryParse(intervalString, out var intResult))
            {
                return dateTime.AddMilliseconds(-intResult);
            }
            
            CheckValueCombined(intervalString);
            // Subtraction also starts with the largest unit, so it does not always undo
            // AddIntervalFor. From 31 March, subtracting "1M" gives 28 February, and adding "1M"
            // back gives 28 March.
            dateTime = dateTime.AddYears(-GetTotal(intervalString, HelperRegex.YearsRegex));
            dateTime = dateTime.AddMonths(-GetTotal(intervalString, HelperRegex.MonthsRegex));
            dateTime = dateTime.AddDays(-GetTotal(intervalString, HelperRegex.DaysRegex));
            dateTime = dateTime.AddHours(-GetTotal(intervalString, HelperRegex.HoursRegex));
            dateTime = dateTime.AddMinutes(-GetTotal(intervalString, HelperRegex.MinutesRegex));
            dateTime = dateTime.AddSeconds(-GetTotal(intervalString, HelperRegex.SecondsRegex));
            dateTime = dateTime.AddMilliseconds(-GetTotal(intervalString, HelperRegex.MillisecondsRegex));
            
            return dateTime;
        }
        
        public static DateTime SubtractInterval(this DateTime dateTime, string intervalString)
        {
            return SubtractIntervalFor(dateTime, intervalString);
        }

        /// <summary>
        /// Округление Timestamp в меньшую сторону
        /// </summary>
        /// <param name="timeSpan"></param>
        /// <returns></returns>
        public static TimeSpan Floor(this TimeSpan timeSpan)
        {
            // We remove SECONDS and MILLISECONDS
           return timeSpan.Subtract(new TimeSpan(0, 0, 0, timeSpan.Seconds, timeSpan.Milliseconds));
        }
        
        /// <summary>
        /// Получить общее итоговое значение по строчке формата ##d##h##m##s##t
        /// </summary>
        /// <param name="s">строчка формата ##d##h##m##s##t</param>
        /// <param name="regex">регулярка для нужного типа</param>
        /// <returns>Общее итоговое значение</returns>
        private static int GetTotal(string s, Regex regex)
        {
            // Every match of the unit is summed, so "1d2d" counts as 3 days.
            int total = 0;
            foreach (var temp in regex.Matches(s))
            {
                // Only the leading digit run of each match is read. If a match does not start with
                // a digit, the empty result parses as 0.
                var matchDays = Regex.Match(temp.ToString(), @"\d*").Value;
                // A failed parse, such as a number too large for int, leaves 0 and is silently
                // ignored.
                int.TryParse(matchDays, out var num);
                total += num;
            }

            return total;
        }
        
        /// <summary>
        /// Проверка правильности формата рабочих часов. Исключительная ситуация
        /// </summary>
        /// <param name="value">
        /// Входная строчка
        /// </param>
        private static void CheckValueCombined(string value)
        {
            // Both integer shortcuts return before this check is reached.
            foreach (var workItem in HelperRegex.CombinedRegexList)
            {
                if (workItem.IsMatch(value))
                {
                    throw new ArgumentException("It is impossible to combine time with working time");
                }
            }
        }
    }
}
