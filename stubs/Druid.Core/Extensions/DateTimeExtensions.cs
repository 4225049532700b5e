// Stand-in for the Druid.Core library's DateTime extensions: the bounds of the week, month and
// year that hold a date.
using Druid.Interfaces;
using System;
using System.Globalization;

namespace Druid.Core.Extensions
{
    public static class DateTimeExtensions
    {
        public static ITimeProperties TimeProperties(this DateTime date)
        {
            return new TimeProperties(date.Date);
        }
    }

    internal class TimeProperties : ITimeProperties
    {
        public TimeProperties(DateTime date)
        {
            // The week starts on the current culture's first day of the week.
            int offset = (7 + (date.DayOfWeek - CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek)) % 7;
            WeekStartDate = date.AddDays(-offset);
            WeekEndDate = WeekStartDate.AddDays(6);
            MonthStartDate = new DateTime(date.Year, date.Month, 1);
            MonthEndDate = MonthStartDate.AddMonths(1).AddDays(-1);
            YearStartDate = new DateTime(date.Year, 1, 1);
            YearEndDate = new DateTime(date.Year, 12, 31);
        }

        public DateTime WeekStartDate { get; }
        public DateTime WeekEndDate { get; }
        public DateTime MonthStartDate { get; }
        public DateTime MonthEndDate { get; }
        public DateTime YearStartDate { get; }
        public DateTime YearEndDate { get; }
    }
}

namespace Druid.Interfaces
{
    /// <summary>
    /// First and last days of the week, month and year around a date.
    /// </summary>
    public interface ITimeProperties
    {
        DateTime WeekStartDate { get; }
        DateTime WeekEndDate { get; }
        DateTime MonthStartDate { get; }
        DateTime MonthEndDate { get; }
        DateTime YearStartDate { get; }
        DateTime YearEndDate { get; }
    }
}
