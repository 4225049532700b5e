// Stand-in for the Druid.DataVirtualization library's VirtualizingCollection<T>: a read-only list
// that loads its items a page at a time from an IItemsProvider<T>, keeping only recently used
// pages, under the sort and filter last set on it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Druid.DataVirtualization
{
    public class VirtualizingCollection<T> : IList<T>, IList, IDisposable
    {
        private readonly Dictionary<int, DataPage<T>> _pages = new Dictionary<int, DataPage<T>>();
        private int _count = -1;
        private SortDescriptionCollection _sort;
        private List<FilterDescriptor> _filters;

        public VirtualizingCollection(IItemsProvider<T> itemsProvider, int pageSize, int pageTimeout)
        {
            ItemsProvider = itemsProvider;
            PageSize = pageSize > 0 ? pageSize : 1;
            PageTimeout = pageTimeout;
        }

        public IItemsProvider<T> ItemsProvider { get; }
        public int PageSize { get; }
        /// <summary>Milliseconds an unused page is kept.</summary>
        public long PageTimeout { get; }

        /// <summary>
        /// Sets the sort order and reloads from the provider.
        /// </summary>
        public void Sort(SortDescriptionCollection sort)
        {
            _sort = sort;
            Reset();
        }

        /// <summary>
        /// Sets the filters (empty or null for none) and reloads from the provider.
        /// </summary>
        public void Filter(List<FilterDescriptor> filters)
        {
            _filters = filters;
            Reset();
        }

        public virtual int Count
        {
            get
            {
                if (_count == -1)
                {
                    _count = 0;
                    LoadCount();
                }
                return _count;
            }
            protected set { _count = value; }
        }

        public T this[int index]
        {
            get
            {
                int pageIndex = index / PageSize;
                int pageOffset = index % PageSize;
                RequestPage(pageIndex);
                // Loads the neighbouring page ahead of scrolling into it.
                if (pageOffset > PageSize / 2 && index + PageSize / 2 < Count)
                    RequestPage(pageIndex + 1);
                else if (pageOffset < PageSize / 2 && pageIndex > 0)
                    RequestPage(pageIndex - 1);
                CleanUpPages();
                DataPage<T> page;
                lock (_pages)
                {
                    if (!_pages.TryGetValue(pageIndex, out page) || page == null || pageOffset >= page.Items.Count)
                        return default(T);
                }
                return page.Items[pageOffset];
            }
            set { throw new NotSupportedException(); }
        }

        protected virtual void Reset()
        {
            lock (_pages)
                _pages.Clear();
            _count = -1;
        }

        private void RequestPage(int pageIndex)
        {
            lock (_pages)
            {
                if (_pages.TryGetValue(pageIndex, out var page))
                {
                    if (page != null)
                        page.TouchTime = DateTime.Now;
                    return;
                }
                // A null entry marks a page being loaded.
                _pages.Add(pageIndex, null);
            }
            LoadPage(pageIndex);
        }

        private void CleanUpPages()
        {
            lock (_pages)
            {
                foreach (var key in _pages.Where(p => p.Value != null && (DateTime.Now - p.Value.TouchTime).TotalMilliseconds > PageTimeout).Select(p => p.Key).ToList())
                    _pages.Remove(key);
            }
        }

        protected virtual void PopulatePage(int pageIndex, IList<T> items)
        {
            lock (_pages)
            {
                if (_pages.ContainsKey(pageIndex))
                    _pages[pageIndex] = new DataPage<T>(pageIndex, items);
            }
        }

        protected DataPage<T> GetPage(int pageIndex)
        {
            lock (_pages)
                return _pages.TryGetValue(pageIndex, out var page) ? page : null;
        }

        protected virtual void LoadCount()
        {
            Count = FetchCount();
        }

        protected virtual void LoadPage(int pageIndex)
        {
            PopulatePage(pageIndex, FetchPage(pageIndex));
        }

        protected int FetchCount()
        {
            return ItemsProvider.FetchCount(_filters);
        }

        protected IList<T> FetchPage(int pageIndex)
        {
            return ItemsProvider.FetchRange(pageIndex * PageSize, PageSize, _sort, _filters);
        }

        public virtual void Dispose()
        {
            lock (_pages)
                _pages.Clear();
        }

        public IEnumerator<T> GetEnumerator()
        {
            for (int i = 0; i < Count; i++)
                yield return this[i];
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public bool Contains(T item) => false;
        public int IndexOf(T item) => -1;
        public void CopyTo(T[] array, int arrayIndex) { for (int i = 0; i < Count; i++) array[arrayIndex + i] = this[i]; }
        public bool IsReadOnly => true;
        public bool IsFixedSize => false;
        public bool IsSynchronized => false;
        public object SyncRoot => this;
        public void Add(T item) => throw new NotSupportedException();
        public void Insert(int index, T item) => throw new NotSupportedException();
        public bool Remove(T item) => throw new NotSupportedException();
        public void RemoveAt(int index) => throw new NotSupportedException();
        public void Clear() => throw new NotSupportedException();

        object IList.this[int index] { get => this[index]; set => throw new NotSupportedException(); }
        int IList.Add(object value) => throw new NotSupportedException();
        bool IList.Contains(object value) => value is T item && Contains(item);
        int IList.IndexOf(object value) => value is T item ? IndexOf(item) : -1;
        void IList.Insert(int index, object value) => throw new NotSupportedException();
        void IList.Remove(object value) => throw new NotSupportedException();
        void ICollection.CopyTo(Array array, int index) { for (int i = 0; i < Count; i++) array.SetValue(this[i], index + i); }
    }
}
