/*
 * Process-wide singleton that lets callers register named timers and raises WatchdogTimeout when a
 * timer is not refreshed in time. Each Watcher starts a Stopwatch and a PeriodicTask that calls
 * CheckTimeout. Once the elapsed time exceeds its duration, the watcher invokes the shared
 * OnWatcherTimeout callback with its token and info. RefreshWatcher restarts the stopwatch, and
 * RemoveWatcher deactivates and cancels the watcher before dropping it from the token-keyed
 * dictionary. Add, refresh and remove change the dictionary under its lock, and log their
 * failures rather than throwing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Pridavan.Base.Logging;
using Pridavan.Utility;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;

namespace Pridavan.Base.Core
{
    public class Watchdog
    {
        // Members
        private Dictionary<string,Watcher> m_watchlist;
        /// <summary>
        /// Lazy&lt;T&gt; creates the instance on the first read of Instance, using its default
        /// thread-safe initialisation.
        /// </summary>
        private static Lazy<Watchdog> sm_instance = new Lazy<Watchdog>(() => { return new Watchdog(); });
        private event Action<string,string> m_watchTimeout;

        // Properties
        public static Watchdog Instance { get { return sm_instance.Value; } }

        // Constructors
        private Watchdog()
        {
            m_watchlist = new Dictionary<string, Watcher>();
        }

        /// <summary>
        /// Called from each watcher's periodic task. When no subscriber is attached the event is
        /// null, and the timeout is dropped silently. The event is read once, so a subscriber that
        /// leaves in the meantime cannot make it null between the check and the call.
        /// </summary>
        private void OnWatcherTimeout(string token, string info)
        {
            m_watchTimeout?.Invoke(token, info);
        }

        #region Property Events

        public event Action<string, string> WatchdogTimeout
        {
            add { m_watchTimeout += value; }
            remove { m_watchTimeout -= value; }
        }

        #endregion

        /// <summary>
        /// A duplicate token is logged and ignored, so the first registration keeps its timeout and
        /// info.
        /// </summary>
        public void AddWatcher(string token, TimeSpan timeout, string info)
        {
            try
            {
                lock (m_watchlist)
                {
                    if (m_watchlist.ContainsKey(token))
                    {
                        LOG.ERROR("Already exists! Token = {0}", token);
                        return;
                    }

                    Watcher watcher = new Watcher(token, info, timeout, this.OnWatcherTimeout);
                    m_watchlist.Add(token, watcher);
                }
            }
            catch
            {
                LOG.ERROR("Failed to add watcher! Token = {0}, Info = {1}", token, info);
            }
        }

        /// <summary>
        /// An unknown token is ignored without logging.
        /// </summary>
        public void RefreshWatcher(string token)
        {
            try
            {
                lock (m_watchlist)
                {
                    if (m_watchlist.ContainsKey(token))
                    {
                        Watcher wtc = m_watchlist[token];
                        wtc.Reset();
                    }
                }
            }
            catch
            {
                LOG.ERROR("Failed to refresh watcher! Token = {0}", token);
            }
        }

        /// <summary>
        /// For a missing token, the error is logged and the indexer then throws
        /// KeyNotFoundException. The outer catch turns that exception into a second log entry.
        /// </summary>
        public void RemoveWatcher(string token)
        {
            try
            {
                lock (m_watchlist)
                {
                    if (!m_watchlist.ContainsKey(token))
                    {
                        LOG.ERROR("Watcher does not exist! Token = {0}", token);
                    }

                    // Remove runs in finally, so the entry leaves the dictionary even if
                    // cancelling throws.
                    try
                    {
                        Watcher wtc = m_watchlist[token];
                        wtc.Cancel();
                    }
                    finally
                    {
                        m_watchlist.Remove(token);
                    }
                }
            }
            catch
            {
                LOG.ERROR("Failed to remove watcher! Token = {0}", token);
            }
        }

        // Nested types
        private class Watcher
        {
            public string Token { get; private set; }

            public string Info { get; private set; }

            public TimeSpan Duration { get; private set; }

            private Task m_task;
            private CancellationTokenSource m_cancel;
            private Stopwatch m_stopWatch;
            private Action<string, string> m_handler;
            private bool m_active;

            public Watcher(string token, string info, TimeSpan duration, Action<string,string> handler)
            {
                Token = token;
                Info = info;
                Duration = duration;
                m_handler = handler;
                m_active = true;
                m_cancel = new CancellationTokenSource();

                m_stopWatch = new Stopwatch();
                m_stopWatch.Start();

                m_task = PeriodicTask.Start(() => { this.CheckTimeout(); }
                                            , 1000
                                            , 0
                                            , Timeout.Infinite
                                            , -1
                                            , false
                                            , m_cancel.Token
                                            , TaskCreationOptions.LongRunning );
            }

            /// <summary>
            /// The check does not clear itself. Every call made after the duration has passed
            /// raises the handler again, until Reset restarts the stopwatch or Cancel clears
            /// m_active.
            /// </summary>
            private void CheckTimeout()
            {
                if ( m_stopWatch.ElapsedMilliseconds > Duration.TotalMilliseconds && m_active )
                {
                    m_handler.Invoke(Token, Info);
                }
            }

            public void Reset()
            {
                m_stopWatch.Restart();
            }
            
            /// <summary>
            /// Clearing m_active stops CheckTimeout from raising the handler even before the task
            /// observes the cancellation.
            /// </summary>
            public void Cancel()
            {
                m_active = false;
                m_cancel.Cancel();
            }
        }
    }
}
