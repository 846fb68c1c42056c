/*
 * Wraps a PriorityQueue behind one private lock to give a thread-safe IProducerConsumerCollection
 * whose TryTake returns the item that compares smallest. Each item is enqueued with a priority
 * tuple of the item itself and a running insertion counter, so items that compare equal fall back
 * to the counter and leave first-in, first-out. ToArray, both CopyTo overloads and enumeration all
 * work on a sorted copy taken under the lock, so later adds or takes never change a copy already
 * handed out.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Yahoo.Collections.Concurrent
{
    /// <summary>
    /// Thread-safe priority queue. TryTake hands out the item that sorts first; items that compare
    /// equal come out in the order they were added.
    /// </summary>
    public class ConcurrentPriorityQueue<T> : IProducerConsumerCollection<T> where T : IComparable<T>
    {
        private readonly object _lockObj = new object();
        /// <summary>
        /// The tuple compares the item first and looks at the number only on a tie: two equal items
        /// added as numbers 0 and 1 dequeue in that order.
        /// </summary>
        private readonly PriorityQueue<T, (T, long)> _queue = new PriorityQueue<T, (T, long)>();
        /// <summary>
        /// Only ever grows and is read and bumped inside the lock, so every queued item gets a
        /// distinct tie-breaker.
        /// </summary>
        private long _addedCount;

        public int Count
        {
            get { lock (this._lockObj) { return this._queue.Count; } }
        }

        public bool IsSynchronized => false;

        /// <summary>
        /// External locking isn't offered, so every member relies on the private lock alone.
        /// </summary>
        public object SyncRoot => throw new NotSupportedException();

        public bool TryAdd(T item)
        {
            lock (this._lockObj)
            {
                // The post-increment hands out the current count and then bumps it, so the first
                // item gets 0; adding never fails, so this always returns true.
                this._queue.Enqueue(item, (item, this._addedCount++));
                return true;
            }
        }

        public bool TryTake(out T item)
        {
            lock (this._lockObj)
            {
                // The priority tuple is thrown away; an empty queue gives false and a default
                // item.
                return this._queue.TryDequeue(out item, out _);
            }
        }

        public T[] ToArray()
        {
            lock (this._lockObj)
            {
                // UnorderedItems is in heap order, so sorting by the same priority reproduces the
                // order in which TryTake would hand the items out.
                return this._queue.UnorderedItems.OrderBy(x => x.Priority).Select(x => x.Element).ToArray();
            }
        }

        public void CopyTo(T[] array, int index)
        {
            this.ToArray().CopyTo(array, index);
        }

        void ICollection.CopyTo(Array array, int index)
        {
            this.ToArray().CopyTo(array, index);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return ((IEnumerable<T>)this.ToArray()).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
