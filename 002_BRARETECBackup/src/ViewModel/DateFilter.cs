/*
 * Builds a text filter expression that limits a date property to today or the current week, month
 * or year. For AllTime it returns an empty string, meaning no limit.
 */
using Druid.Core.Extensions;
using System;

namespace BRARETEC.Backup.ViewModel
{
    public class DateFilter
    {
        /// <summary>
        /// The default property name is "DateTime". The dates go into the text through their
        /// default, culture-dependent formatting.
        /// </summary>
        public static string GetFilter(DateFilterEnum filter, string propertyName = "DateTime")
        {
            var filterStr = string.Empty;
            var now = DateTime.Now;
            switch (filter)
            {
                case DateFilterEnum.Today:
                    filterStr = string.Format("{0} >= {1} and {0} < {2}", propertyName, now.Date, now.Date.AddDays(1));
                    break;
                case DateFilterEnum.ThisWeek:
                    // The index {0} appears twice, so both bounds test the same property. For
                    // example, "Created" gives "Created >= start and Created <= end".
                    filterStr = string.Format("{0} >= {1} and {0} <= {2}", propertyName, now.TimeProperties().WeekStartDate, now.TimeProperties().WeekEndDate);
                    break;
                case DateFilterEnum.ThisMonth:
                    filterStr = string.Format("{0} >= {1} and {0} <= {2}", propertyName, now.TimeProperties().MonthStartDate, now.TimeProperties().MonthEndDate);
                    break;
                case DateFilterEnum.ThisYear:
                    filterStr = string.Format("{0} >= {1} and {0} <= {2}", propertyName, now.TimeProperties().YearStartDate, now.TimeProperties().YearEndDate);
                    break;
                case DateFilterEnum.AllTime:
                    filterStr = string.Empty;
                    break;
            }

            // AllTime, and any enum value that has no case, returns the empty string.
            return filterStr;
        }
    }
}
