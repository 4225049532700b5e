using System.Collections.Generic;
using System.Windows.Input;

namespace BRARETEC.Module.Core.ViewModel
{
    /// <summary>
    /// A list whose sort GridViewSortHelper keeps: its columns, the saved sort and the sort command.
    /// </summary>
    public interface ISortedList
    {
        IList<ColumnInfo> ColumnInfo { get; }
        ColumnInfo InitialSortedColumn { get; set; }
        ICommand SortCommand { get; set; }
        string LoadSort();
        void SaveSort(string sortString);
        void BeforeSortExecuted();
        void SortChanged();
    }
}
