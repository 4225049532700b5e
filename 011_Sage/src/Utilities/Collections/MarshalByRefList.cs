/*
 * Wraps a generic List<T> so it can be passed across application-domain or remoting boundaries by
 * reference instead of being copied, and exposes both the generic and the non-generic list
 * interfaces. Every member forwards to the one private list, so callers on either side see and
 * change the same items. The non-generic members cast that list to IList or ICollection and so get
 * its type checks. The list is never read-only or fixed-size, and no locking is added around it.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Sage.Utilities.Collections
    {
    [Serializable]
    public class MarshalByRefList<T> : MarshalByRefObject, IList<T>, IList, ICollection
        {
        /// <summary>
        /// Backing store for every member; it is created in the constructor and never replaced, so
        /// it is never null.
        /// </summary>
        private List<T> _oList;
        public MarshalByRefList()
            {
            _oList = new List<T>();
            }

        /// <summary>
        /// Returning null gives the remoting lease no expiry, so remote proxies keep working for as
        /// long as the object's application domain stays loaded instead of failing after a lease
        /// timeout.
        /// </summary>
        public override object InitializeLifetimeService()
            {
            return null;
            }

        #region IList<T> Members

        public int IndexOf(T item)
            {
            return _oList.IndexOf(item);
            }

        public void Insert(int index, T item)
            {
            _oList.Insert(index, item);
            }

        public void RemoveAt(int index)
            {
            _oList.RemoveAt(index);
            }

        public T this[int index]
            {
            get
                {
                return _oList[index];
                }
            set
                {
                _oList[index] = value;
                }
            }

        #endregion

        #region ICollection<T> Members

        public void Add(T item)
            {
            _oList.Add(item);
            }

        public void Clear()
            {
            _oList.Clear();
            }

        public bool Contains(T item)
            {
            return _oList.Contains(item);
            }

        public void CopyTo(T[] array, int arrayIndex)
            {
            _oList.CopyTo(array, arrayIndex);
            }

        public int Count
            {
            get { return _oList.Count; }
            }

        public bool IsReadOnly
            {
            get { return false; }
            }

        public bool Remove(T item)
            {
            return _oList.Remove(item);
            }

        #endregion

        #region IEnumerable<T> Members

        public IEnumerator<T> GetEnumerator()
            {
            return _oList.GetEnumerator();
            }

        #endregion

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
            {
            return ((IEnumerable)_oList).GetEnumerator();
            }

        #endregion

        #region IList Members

        /// <summary>
        /// Goes through List&lt;T&gt;'s non-generic IList path, which throws ArgumentException for
        /// a value that is not a T (including null when T is a non-nullable value type). The
        /// returned index is the count before the call.
        /// </summary>
        public int Add(object value)
            {
            return ((IList)_oList).Add(value);
            }

        /// <summary>
        /// Each element is typed as object, so it binds to Add(object) and is checked one at a
        /// time; if the third element is rejected, the first two stay added. A null argument throws
        /// when enumeration starts.
        /// </summary>
        public void AddRange(IEnumerable list)
            {
            foreach (object o in list)
                {
                Add(o);
                }
            }

        public bool Contains(object value)
            {
            return ((IList)_oList).Contains(value);
            }

        public int IndexOf(object value)
            {
            return ((IList)_oList).IndexOf(value);
            }

        public void Insert(int index, object value)
            {
            ((IList)_oList).Insert(index, value);
            }

        public bool IsFixedSize
            {
            get { return false; }
            }

        public void Remove(object value)
            {
            ((IList)_oList).Remove(value);
            }

        object IList.this[int index]
            {
            get
                {
                return ((IList)_oList)[index];
                }
            set
                {
                ((IList)_oList)[index] = value;
                }
            }

        #endregion

        #region ICollection Members

        public void CopyTo(Array array, int index)
            {
            ((ICollection)_oList).CopyTo(array, index);
            }

        public bool IsSynchronized
            {
            get { return ((ICollection)_oList).IsSynchronized; }
            }

        public object SyncRoot
            {
            get { return ((ICollection)_oList).SyncRoot; }
            }
        #endregion

        /// <summary>
        /// Returns a new array holding the current items; later changes to the list do not show in
        /// it.
        /// </summary>
        public T[] ToArray()
            {
            return _oList.ToArray();
            }
        }
    }
