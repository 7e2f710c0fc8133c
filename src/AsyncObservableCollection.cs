/*
 * Runs each insert, remove, replace and clear of an ObservableCollection under one lock per
 * instance, so changes from several threads happen one at a time, together with the change
 * notifications the base raises within each call.
 */
using System.Collections.ObjectModel;

namespace Dalie64.DcaApp
{
    /// <summary>
    /// Observable collection that worker threads may change; changes are serialised by a lock
    /// </summary>
    public class AsyncObservableCollection<T> : ObservableCollection<T>
    {
        private readonly object mLock = new object();

        protected override void InsertItem(int index, T item)
        {
            lock (mLock) base.InsertItem(index, item);
        }

        protected override void RemoveItem(int index)
        {
            lock (mLock) base.RemoveItem(index);
        }

        protected override void SetItem(int index, T item)
        {
            lock (mLock) base.SetItem(index, item);
        }

        protected override void ClearItems()
        {
            lock (mLock) base.ClearItems();
        }
    }
}
