/*
 * Turns a DateFilterEnum choice into a date range filter on a virtualizing collection.
 * SetDateFilter reads the current local time once, picks start and end dates for the chosen
 * period, and formats each with the text templates below. These become GreaterThanOrEqual and
 * LessThanOrEqual descriptors on the named column, and the resulting list is handed to the
 * collection's Filter method. AllTime, and any enum value without a case, produce no descriptors.
 */
using Druid.Core.Extensions;
using Druid.DataVirtualization;
using System;
using System.Collections.Generic;

namespace BRARETEC.Backup.ViewModel
{
    // Helper class to set the date filter for the Backup Statistic model
    internal class FilterSetter
    {
        #region Constants

        /// <summary>
        /// Bounds are sent as text with fixed times, so "today" on 2024-03-05 becomes the range
        /// "2024-03-05 00:00" to "2024-03-05 23:59:59.999".
        /// </summary>
        private const string FROM_DATE_FORMAT = "{0:yyyy-MM-dd 00:00}";
        /// <summary>
        /// The upper bound runs to the last millisecond of the day under LessThanOrEqual, so entries
        /// with seconds in the final minute still match.
        /// </summary>
        private const string TO_DATE_FORMAT = "{0:yyyy-MM-dd 23:59:59.999}";

        #endregion

        /// <summary>
        /// Static and stateless. The column defaults to "DateAndTime", and T must be a reference
        /// type to match the collection. Items must not be null, since Filter is called on it
        /// whatever the period.
        /// </summary>
        public static void SetDateFilter<T>(DateFilterEnum dateFilter, VirtualizingCollection<T> items, string columnName = "DateAndTime") where T : class
        {
            List<FilterDescriptor> filterDescriptors = new List<FilterDescriptor>();
            FilterDescriptor fromFilterDescriptor = null;
            FilterDescriptor toFilterDescriptor = null;

            // Read once so both bounds come from the same instant; two separate reads could
            // straddle midnight and yield a range running from one day into the next.
            DateTime now = DateTime.Now;

            switch (dateFilter)
            {
                case DateFilterEnum.Today:
                    
                    fromFilterDescriptor = new FilterDescriptor { Column = columnName, Operator = FilterOperator.GreaterThanOrEqual, Value = string.Format(FROM_DATE_FORMAT, now) };
                    // Both bounds take the same date, so Today spans exactly one calendar day.
                    toFilterDescriptor = new FilterDescriptor { Column = columnName, Operator = FilterOperator.LessThanOrEqual, Value = string.Format(TO_DATE_FORMAT, now) };                    
                    break;
                case DateFilterEnum.ThisWeek:
                    // Period starts and ends come from the TimeProperties extension on now. Only
                    // their date part reaches the filter, because the templates replace the time
                    // of day.
                    fromFilterDescriptor = new FilterDescriptor { Column = columnName, Operator = FilterOperator.GreaterThanOrEqual, Value = string.Format(FROM_DATE_FORMAT, now.TimeProperties().WeekStartDate) };
                    toFilterDescriptor = new FilterDescriptor { Column = columnName, Operator = FilterOperator.LessThanOrEqual, Value = string.Format(TO_DATE_FORMAT, now.TimeProperties().WeekEndDate) };
                    break;
                case DateFilterEnum.ThisMonth:
                    fromFilterDescriptor = new FilterDescriptor { Column = columnName, Operator = FilterOperator.GreaterThanOrEqual, Value = string.Format(FROM_DATE_FORMAT, now.TimeProperties().MonthStartDate) };
                    toFilterDescriptor = new FilterDescriptor { Column = columnName, Operator = FilterOperator.LessThanOrEqual, Value = string.Format(TO_DATE_FORMAT, now.TimeProperties().MonthEndDate) };

                    break;
                case DateFilterEnum.ThisYear:
                    fromFilterDescriptor = new FilterDescriptor { Column = columnName, Operator = FilterOperator.GreaterThanOrEqual, Value = string.Format(FROM_DATE_FORMAT, now.TimeProperties().YearStartDate) };
                    toFilterDescriptor = new FilterDescriptor { Column = columnName, Operator = FilterOperator.LessThanOrEqual, Value = string.Format(TO_DATE_FORMAT, now.TimeProperties().YearEndDate) };
                    break;
                case DateFilterEnum.AllTime:
                    // Nothing to do - leave the filters empty
                    break;
            }

            // The upper bound is added only after a lower bound, so the list is either empty or a
            // full pair.
            if (fromFilterDescriptor != null)
            {
                filterDescriptors.Add(fromFilterDescriptor);

                if (toFilterDescriptor != null)
                {
                    filterDescriptors.Add(toFilterDescriptor);
                }
            }

            // For AllTime this passes an empty list.
            items.Filter(filterDescriptors);
        }
    }
}
