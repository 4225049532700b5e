/*
 * Describes one list column for display and sorting: its title, the bound property, sort state and
 * an optional database column name.
 */
using System;
using System.ComponentModel;

namespace BRARETEC.Module.Core.ViewModel
{
    public class ColumnInfo
    {
        public string Title { get; set; }

        public string PropertyName { get; set; }

        public ListSortDirection? SortDirection { get; set; }

        public bool IsDefaultSort { get; set; }


        public string DatabaseColumnName { get; set; }


        /// <summary>
        /// Falls back to PropertyName when DatabaseColumnName is null or empty. For example,
        /// PropertyName "Name" with no database name sorts by "Name".
        /// </summary>
        public string SortColumnName
        {
            get
            {
                if (String.IsNullOrEmpty(DatabaseColumnName))
                {
                    return PropertyName;
                }
                return DatabaseColumnName;
            }
        }
        public string SecondarySort { get; set; }
        public bool CanSort { get; set; }
    }
}
