// Stand-in for the Druid.DataVirtualization library: the provider side of a virtualized list,
// which counts and fetches ranges of items under a sort and a filter.
using System.Collections.Generic;
using System.ComponentModel;

namespace Druid.DataVirtualization
{
    public interface IItemsProvider<T>
    {
        /// <summary>
        /// Number of items passing the filters; null filters count every item.
        /// </summary>
        int FetchCount(List<FilterDescriptor> filters);

        /// <summary>
        /// Up to count items from startIndex in the given sort order, after filtering.
        /// </summary>
        IList<T> FetchRange(int startIndex, int count, SortDescriptionCollection sort, List<FilterDescriptor> filters);
    }

    /// <summary>
    /// A source that hands out an items provider for each item type it serves.
    /// </summary>
    public interface IVirtualizedDataProvider
    {
        IItemsProvider<T> GetVirtualizationProvider<T>() where T : class;
    }

    public enum FilterOperator
    {
        Equal,
        GreaterThanOrEqual,
        LessThanOrEqual
    }

    public class FilterDescriptor
    {
        public string Column { get; set; }
        public FilterOperator Operator { get; set; }
        public string Value { get; set; }
    }

    public class DataPage<T>
    {
        public DataPage(int pageIndex, IList<T> items)
        {
            PageIndex = pageIndex;
            Items = items;
            TouchTime = System.DateTime.Now;
        }

        public int PageIndex { get; }
        public IList<T> Items { get; }
        public System.DateTime TouchTime { get; set; }
    }
}
