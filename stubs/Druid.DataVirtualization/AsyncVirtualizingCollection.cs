// Stand-in for the Druid.DataVirtualization library's AsyncVirtualizingCollection<T>: loads the
// count and pages on the thread pool and, back on the creating thread's context, announces a
// reset and calls the page-populated callback.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Threading;

namespace Druid.DataVirtualization
{
    public class AsyncVirtualizingCollection<T> : VirtualizingCollection<T>, INotifyCollectionChanged, INotifyPropertyChanged
    {
        private readonly SynchronizationContext _context;
        private readonly Action<DataPage<T>> _pagePopulated;
        private int _generation;
        private bool _isLoading;

        public AsyncVirtualizingCollection(IItemsProvider<T> itemsProvider, int pageSize, int pageTimeout, Action<DataPage<T>> pagePopulated)
            : base(itemsProvider, pageSize, pageTimeout)
        {
            _context = SynchronizationContext.Current ?? new SynchronizationContext();
            _pagePopulated = pagePopulated;
        }

        public event NotifyCollectionChangedEventHandler CollectionChanged;
        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsLoading
        {
            get { return _isLoading; }
            private set
            {
                if (_isLoading != value)
                {
                    _isLoading = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsLoading)));
                }
            }
        }

        protected override void Reset()
        {
            Interlocked.Increment(ref _generation);
            base.Reset();
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        // Loads still running for a disposed collection report nothing.
        public override void Dispose()
        {
            Interlocked.Increment(ref _generation);
            base.Dispose();
        }

        protected override void LoadCount()
        {
            Count = 0;
            IsLoading = true;
            int generation = _generation;
            ThreadPool.QueueUserWorkItem(s =>
            {
                int count = FetchCount();
                _context.Post(o =>
                {
                    // A result for a sort or filter since replaced is dropped.
                    if (generation != _generation) return;
                    Count = count;
                    IsLoading = false;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Count)));
                    CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
                }, null);
            });
        }

        protected override void LoadPage(int pageIndex)
        {
            IsLoading = true;
            int generation = _generation;
            ThreadPool.QueueUserWorkItem(s =>
            {
                IList<T> items = FetchPage(pageIndex);
                _context.Post(o =>
                {
                    if (generation != _generation) return;
                    PopulatePage(pageIndex, items);
                    IsLoading = false;
                    CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
                    _pagePopulated?.Invoke(GetPage(pageIndex));
                }, null);
            });
        }
    }
}
