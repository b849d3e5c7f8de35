/*
 * Bounded FIFO queue that blocks readers instead of writers. Add never waits and drops the item
 * once MaxSize is reached, while Remove waits on a ManualResetEventSlim until an item is present
 * or the CancellationToken that Clear cancels fires. Add sets the signal after every enqueue and
 * Remove resets it when it takes the last item, so a reader that waits with items left is woken.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Pridavan.Base.Core
{
    public class BlockingReadQueue<T> : IDisposable
    {
        public int MaxSize { get; private set; }
        private readonly SafeLock mSync = new SafeLock();
        private readonly Queue<T> mQueue = null;

        private ManualResetEventSlim mSignal = null;
        private bool mDisposing = false;
        private CancellationTokenSource mCancel = null;

        public BlockingReadQueue(int maxSize)
        {
            this.MaxSize = maxSize;
            this.mQueue = new Queue<T>(this.MaxSize);
            this.mSignal = new ManualResetEventSlim(false);
            this.mCancel = new CancellationTokenSource();
        }

        ~BlockingReadQueue()
        {
            GC.SuppressFinalize(this);
            InternalDispose(false);
        }

        public int Count
        {
            get { return this.mQueue.Count; }
        }

        /// <summary>
        /// Cancelling before taking the lock wakes any blocked readers, which then return
        /// default(T). The queue is then emptied and a new token source replaces the cancelled one.
        /// </summary>
        public void Clear()
        {
            this.mCancel.Cancel();

            using (mSync.Enter())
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
            using (mSync.Enter())
            {
                // A full queue silently discards the new item rather than blocking the caller.
                if (this.mQueue.Count >= this.MaxSize)
                {
                    return;
                }

                this.mQueue.Enqueue(item);
                if (this.mQueue.Count >= 1)
                {
                    // Signal that at least one item is available to read
                    this.mSignal.Set();
                }
            }
        }

        public T Remove()
        {
            int cnt = 0;
            do
            {
                using (mSync.Enter())
                {
                    cnt = this.mQueue.Count;
                }

                // The count is read under the lock and the lock is released before waiting, so Add
                // can run in the meantime. The loop repeats the check after each wake-up.
                if (cnt <= 0)
                {
                    // Clear replaces the source after cancelling it, so the one waited on is kept.
                    var cancel = this.mCancel;
                    try
                    {
                        // Wait until there is an item to retreive
                        this.mSignal.Wait(cancel.Token);
                    }
                    catch { }

                    if (cancel.IsCancellationRequested)
                    {
                        return default(T);
                    }
                }
            }
            while (cnt <= 0);

            using (mSync.Enter())
            {
                // The count is checked again because another reader may have taken the item
                // between the wait and this lock. In that case default(T) is returned.
                if (this.mQueue.Count > 0)
                {
                    if (this.mQueue.Count == 1)
                    {
                        this.mSignal.Reset();
                    }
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
