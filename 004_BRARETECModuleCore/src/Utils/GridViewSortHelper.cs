/*
 * Keeps a view model's sort state for a list. On construction it restores the saved column and
 * direction, or falls back to the column marked IsDefaultSort. It then builds the
 * SortDescriptionCollection exposed through Sort and installs a RelayCommand as the list's
 * SortCommand. Each command call with a property name toggles or moves the direction on the
 * ColumnInfo objects, rebuilds Sort with an optional secondary column, saves the state and calls
 * SortChanged. The ISortedList supplies the columns, persistence and notifications, while the
 * helper owns only the current collection.
 */
using BRARETEC.Module.Core.ViewModel;
using GalaSoft.MvvmLight.Command;
using System;
using System.ComponentModel;
using System.Linq;

namespace BRARETEC.Module.Core.Utils
{
    public class GridViewSortHelper
    {
        /// <summary>
        /// All setup runs here, so InitialSortedColumn, Sort and SortCommand are in place when the
        /// constructor returns.
        /// </summary>
        public GridViewSortHelper(ISortedList list)
        {
            _list = list;
            this.InitialiseSort();
        }

        public const char SORT_INFO_SEPARATOR = '_';
        private ISortedList _list;
        private SortDescriptionCollection _sort;

        void InitialiseSort()
        {
            string savedSort = _list.LoadSort();
            if (!string.IsNullOrEmpty(savedSort))
            {
                string[] sortInfo = savedSort.Split(SORT_INFO_SEPARATOR);
                // Exactly two parts are required; a property name that itself contains the
                // separator splits into more parts, and the saved sort is ignored.
                if (sortInfo.Length == 2)
                { // found a saved property but if not matching column found ignore
                    string propertyName = sortInfo[0];
                    ColumnInfo ci = _list.ColumnInfo.Where(c => c.PropertyName == propertyName).FirstOrDefault();
                    if (ci != null)
                    {
                        ListSortDirection sortDirection = ListSortDirection.Ascending;
                        // On a parse failure, such as the empty direction saved for an unsorted
                        // column, TryParse leaves the default, Ascending.
                        Enum.TryParse(sortInfo[1], out sortDirection);
                        ci.SortDirection = sortDirection;
                    }
                    // If no column matches, this stores null and the default-sort lookup below
                    // runs.
                    _list.InitialSortedColumn = ci;
                }
            }
            if (_list.InitialSortedColumn == null)
            { // no saved sorted column, try and get the default one 
                _list.InitialSortedColumn = _list.ColumnInfo.Where(c => c.IsDefaultSort).FirstOrDefault();
            }
            if (_list.InitialSortedColumn != null)
            { // found an initial sort column
                this.SetSort(_list.InitialSortedColumn);
            }
            // SortCommand is assigned whether or not an initial column exists.
            _list.SortCommand = new RelayCommand<string>(this.ExecuteSort);
        }

        private void ExecuteSort(string propertyName)
        {
            _list.BeforeSortExecuted();
            ColumnInfo newSortColumn = _list.ColumnInfo.Where(c => c.PropertyName == propertyName).FirstOrDefault();
            // The current column is the first with a non-null SortDirection; moving to another
            // column resets the old one below, leaving one such column.
            ColumnInfo existingSortColumn = _list.ColumnInfo.Where(c => c.SortDirection != null).FirstOrDefault();
            if (newSortColumn is null || !newSortColumn.CanSort)
            {
                return; // not valid;
            }
            // Example: with Name ascending, a Name click gives Name descending; an Age click
            // clears Name and sets Age ascending.
            if (existingSortColumn is not null && existingSortColumn.PropertyName == newSortColumn.PropertyName)
            {
                if (existingSortColumn.SortDirection == ListSortDirection.Ascending)
                {
                    existingSortColumn.SortDirection = ListSortDirection.Descending;
                }
                else
                {
                    existingSortColumn.SortDirection = ListSortDirection.Ascending;
                }
            }
            else
            {
                if (existingSortColumn is not null)
                {
                    existingSortColumn.SortDirection = null; //reset
                }
                newSortColumn.SortDirection = ListSortDirection.Ascending;
                existingSortColumn = newSortColumn;
            }
            // raiseChanged is true only here, so the constructor's initial SetSort does not call
            // SortChanged.
            this.SetSort(existingSortColumn, true);
        }

        public SortDescriptionCollection Sort
        {
            get { return _sort; }
        }

        private void SetSort(ColumnInfo sortColumn, bool raiseChanged = false)
        {
            if (sortColumn is not null)
            {
                // A non-sortable column leaves the previous Sort in place, and nothing is saved or
                // raised.
                if (!sortColumn.CanSort)
                {
                    return;
                }


                SortDescriptionCollection sortDescriptionCollection = new SortDescriptionCollection();
                // A null direction sorts ascending.
                ListSortDirection direction = sortColumn.SortDirection.HasValue ? sortColumn.SortDirection.Value : ListSortDirection.Ascending;
                // The description uses SortColumnName, which may differ from the PropertyName used
                // for lookup and saving.
                SortDescription sortDescription = new SortDescription(sortColumn.SortColumnName, direction);
                sortDescriptionCollection.Add(sortDescription);
                if (!string.IsNullOrEmpty(sortColumn.SecondarySort))
                { // add secondary sort
                    // The secondary column is found by PropertyName and sorts by its own
                    // SortDirection, ascending when that is null; an unknown name adds nothing.
                    ColumnInfo secondaryColumn = _list.ColumnInfo.Where(c => c.PropertyName == sortColumn.SecondarySort).FirstOrDefault();
                    if (secondaryColumn is not null)
                    {
                        ListSortDirection secondarydirection = secondaryColumn.SortDirection.HasValue ? secondaryColumn.SortDirection.Value : ListSortDirection.Ascending;
                        SortDescription secondarySortDescription = new SortDescription(secondaryColumn.SortColumnName, secondarydirection);
                        sortDescriptionCollection.Add(secondarySortDescription);
                    }
                }
                _sort = sortDescriptionCollection;
                this.SaveSort(sortColumn);
                if (raiseChanged)
                {
                    _list.SortChanged();
                }
            }
        }
        private void SaveSort(ColumnInfo sortColumn)
        {
            string sortInfo = string.Empty;
            // Example: Name with Descending saves Name_Descending, and a null direction saves
            // Name_.
            sortInfo = string.Format("{0}{1}{2}", sortColumn.PropertyName, SORT_INFO_SEPARATOR, sortColumn.SortDirection);
            _list.SaveSort(sortInfo);
        }
    }
}
