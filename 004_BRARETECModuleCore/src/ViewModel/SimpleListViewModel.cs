/*
 * Base view model for a sortable list of T. The items live in a paged, asynchronously filled
 * VirtualizingCollection built from the data provider. Initialise calls Refresh, which disposes
 * any existing collection and lets Load build a new one. Load then attaches a sort helper, applies
 * the filter hook and raises change notifications. Subclasses fill ColumnInfo and persist the sort
 * through SaveSort and LoadSort. SortChanged rebuilds the collection when the provider's count no
 * longer matches it before sorting again.
 */
using AccountsAdminService.Interfaces;
using BRARETEC.Module.Core.Utils;
using Druid.DataVirtualization;
using Druid.MVVM.WPF4.Services;
using Druid.MVVM.WPF4.View;
using Druid.MVVM.WPF4.ViewModel;
using GalaSoft.MvvmLight.Command;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace BRARETEC.Module.Core.ViewModel
{
    public abstract class SimpleListViewModel<T> : ViewModelBase, ISortedList where T : class
    {
        private VirtualizingCollection<T> _items;
        private string _title = string.Empty;
        protected IVirtualizedDataProvider _dataProvider;
        protected IItemsProvider<T> _itemsProvider;
        private RelayCommand _refreshCommand;
        private List<ColumnInfo> _columnInfo = new List<ColumnInfo>();
        const int TICK_TIME = 15000;
        private ColumnInfo _initialSortedColumn;
        private bool _autoRefresh;
        private bool _isLoading;
        private GridViewSortHelper _sortHelper;
        private ICommand _sortCommand;

        /// <summary>
        /// At run time no collection is created here; the first one comes from Initialise through
        /// Refresh. In design mode a collection is built at once so the designer has data.
        /// </summary>
        public SimpleListViewModel(INavigationService ns, IVirtualizedDataProvider dataProvider)
            : base(ns)
        {
            _dataProvider = dataProvider;

            if (dataProvider != null)
            {
                _itemsProvider = _dataProvider.GetVirtualizationProvider<T>();
                if (IsInDesignModeStatic)
                {
                    _itemsProvider = _dataProvider.GetVirtualizationProvider<T>();
                    _items = CreateCollection(_itemsProvider);
                }
            }
        }
        /// <summary>
        /// _items is disposed and set to null first, because Load does nothing while a collection
        /// still exists.
        /// </summary>
        public override void Refresh()
        {
            // remove any items taken from the backing store
            if (_items != null)
            {
                _items.Dispose();
                _items = null;
            }
            Load();
        }

        #region Properties

        public System.Windows.Input.ICommand RefreshCommand
        {
            get
            {
                // Created on first access and reused after that.
                if (_refreshCommand == null) _refreshCommand = new RelayCommand(() =>
                {
                    this.Refresh();
                });
                return _refreshCommand;
            }
        }

        public IList<ColumnInfo> ColumnInfo => _columnInfo;
        public abstract void SaveSort(string sortString);

        public abstract string LoadSort();

        /// <summary>
        /// On first read, the first column marked IsDefaultSort is cached, or null when none is
        /// marked. Columns added after that read do not change the result.
        /// </summary>
        public ColumnInfo InitialSortedColumn
        {
            get
            {
                if (_initialSortedColumn == null)
                {
                    _initialSortedColumn = this._columnInfo.Where(c => c.IsDefaultSort).FirstOrDefault();
                }
                return _initialSortedColumn;
            }
            set { Set(() => InitialSortedColumn, ref _initialSortedColumn, value); }
        }

        public bool AutoRefresh => _autoRefresh;

        #endregion Properties

        public override void Initialise(IView view)
        {
            base.Initialise(view);
            Refresh();
        }

        /// <summary>
        /// Raising Items after disposal lets bindings drop the disposed collection.
        /// </summary>
        public override void OnClosed()
        {
            if (_items != null)
            {
                _items.Dispose();
                _items = null;
                RaisePropertyChanged(() => Items);
            }

            base.OnClosed();
        }

        /// <summary>
        /// By default, pages hold 50 items with a 3000 timeout, and ProcessPageAfterPopulate runs
        /// after each page is filled.
        /// </summary>
        protected virtual VirtualizingCollection<T> CreateCollection(IItemsProvider<T> provider, int pageSize = 50, int timeout = 3000)
        {
            return new AsyncVirtualizingCollection<T>(provider, pageSize, timeout, ProcessPageAfterPopulate);
        }

        /// <summary>
        /// Notifies after every page so bound views and HasItems reflect the newly arrived data.
        /// </summary>
        protected virtual void ProcessPageAfterPopulate(DataPage<T> obj)
        {
            RaisePropertyChanged(() => Items);
            RaisePropertyChanged(() => HasItems);
        }

        /// <summary>
        /// _isLoading stops a nested Load, for example one triggered from a change notification,
        /// from building a second collection. A fresh items provider is fetched on each load.
        /// </summary>
        private void Load()
        {
            if (!_isLoading && _items == null && _dataProvider != null)
            {
                _isLoading = true;
                _itemsProvider = _dataProvider.GetVirtualizationProvider<T>();
                _items = CreateCollection(_itemsProvider);
                // The helper is built from this list, and its sort is applied before the filter
                // hook runs.
                _sortHelper = new GridViewSortHelper(this);
                if (_items != null)
                    _items.Sort(_sortHelper.Sort);
                InitialiseFilter(_items);
                RaisePropertyChanged(() => Items);
                RaisePropertyChanged(() => HasItems);
                RaisePropertyChanged(() => NoDataPrompt);
                _isLoading = false;
            }
        }

        protected virtual void InitialiseFilter(VirtualizingCollection<T> collection)
        {
        }

        /// <summary>
        /// Counted through LINQ over the collection, so it is false while Items is null.
        /// </summary>
        public bool HasItems => Items != null
                               && Items.Count() > 0;

        public VirtualizingCollection<T> Items => _items;

        public System.Windows.Input.ICommand SortCommand
        {
            get { return _sortCommand; }
            set { Set(() => SortCommand, ref _sortCommand, value); }
        }

        public virtual void BeforeSortExecuted()
        {
        }
        /// <summary>
        /// Relies on Load having created _items and _sortHelper. When the provider's total differs
        /// from the collection's count, Refresh rebuilds the collection and sort helper first, and
        /// the sort is then applied to the new collection.
        /// </summary>
        public virtual void SortChanged()
        {
            if (_itemsProvider.FetchCount(null) != _items.Count)
            {
                Refresh();
            }
            _items.Sort(_sortHelper.Sort);
        }

        /// <summary>
        /// Subclasses override these defaults to describe their own items and empty-list text.
        /// </summary>
        protected virtual string TypeDescription => "undefined";

        public virtual string NoDataPrompt => "no data";
    }
}
