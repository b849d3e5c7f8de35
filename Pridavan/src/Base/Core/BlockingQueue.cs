/*
 * Bounded FIFO queue whose Add blocks producers while the queue holds MaxSize items and whose
 * Remove never blocks. A ManualResetEventSlim is reset when an Add fills the queue and set by each
 * successful Remove. Add waits on that signal together with a CancellationToken, and Clear cancels
 * the token to release blocked producers. Queue contents are changed only under a private
 * SafeLock.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Pridavan.Base.Core
{
    public class BlockingQueue<T> : IDisposable
    {
        public int MaxSize { get; private set; }
        private readonly Queue<T> mQueue = null;
        private readonly SafeLock _sync = new SafeLock();

        private ManualResetEventSlim mSignal = null;
        private bool mDisposing = false;
        private CancellationTokenSource mCancel = null;

        /// <summary>
        /// maxSize is both the capacity limit and the initial capacity of the underlying Queue, so
        /// a negative value makes the Queue constructor throw.
        /// </summary>
        public BlockingQueue(int maxSize)
        {
            this.MaxSize = maxSize;
            this.mQueue = new Queue<T>(this.MaxSize);
            this.mSignal = new ManualResetEventSlim(false);
            this.mCancel = new CancellationTokenSource();
        }

        ~BlockingQueue()
        {
            GC.SuppressFinalize(this);
            InternalDispose(false);
        }

        public int Count
        {
            get { return this.mQueue.Count; }
        }

        /// <summary>
        /// Cancels the current token first, outside the lock, so any producer blocked in Add wakes
        /// up. It then empties the queue and installs a fresh token source for later waits.
        /// </summary>
        public void Clear()
        {
            this.mCancel.Cancel();

            using (_sync.Enter())
            {
                this.mQueue.Clear();
                this.mSignal.Reset();

                this.mCancel = new CancellationTokenSource();
            }
        }

        public T Peek()
        {
            return this.mQueue.Peek();
        }

        public void Add(T item)
        {
            int cnt = 0;

            do
            {
                using (_sync.Enter())
                {
                    cnt = this.mQueue.Count;
                }

                // The lock is released before waiting, so the loop reads the count again after
                // every wake-up. For example, with MaxSize 2 and two items queued, a producer
                // waits until a Remove sets the signal and then loops to recheck.
                if (cnt >= this.MaxSize)
                {
                    // Clear replaces the source after cancelling it, so the one waited on is kept.
                    var cancel = this.mCancel;
                    try
                    {
                        this.mSignal.Wait(cancel.Token);
                    }
                    catch { }

                    // When the wait ends with the current source cancelled, Add returns without
                    // enqueuing, so the item is dropped.
                    if (cancel.IsCancellationRequested)
                    {
                        return;
                    }
                }
            }
            while (cnt >= this.MaxSize);

            using (_sync.Enter())
            {
                this.mQueue.Enqueue(item);
                // Resetting at capacity makes the next producer block. With MaxSize 3, the third
                // Add resets the signal.
                if (this.mQueue.Count >= this.MaxSize)
                {
                    this.mSignal.Reset();
                }
            }
        }

        public T Remove()
        {
            using (_sync.Enter())
            {
                // An empty queue yields default(T) instead of blocking.
                if (this.mQueue.Count > 0)
                {
                    this.mSignal.Set();
                    return this.mQueue.Dequeue();
                }

                return default(T);
            }
        }

        /// <summary>
        /// Only the disposing path does work: it cancels and releases the token source, releases
        /// the signal, and then clears the field.
        /// </summary>
        private void InternalDispose(bool disposing)
        {
            if (disposing)
            {
                this.mDisposing = true;
                try
                {
                    if (this.mCancel != null)
                    {
                        this.mCancel.Cancel();
                        this.mCancel.Dispose();
                    }
                    this.mSignal.Dispose();
                }
                catch { }
                finally
                {
                    this.mCancel = null;
                }
            }
        }

        public void Dispose()
        {
            this.InternalDispose(true);
        }
    }
}
