/*
 * Allows only one running instance. The static constructor runs before any window exists and
 * claims a named mutex, exiting at once if another process already holds it. It then writes a
 * banner to the log and initializes the MVVM Light dispatcher helper.
 */
using Pridavan.Base.Logging;
using GalaSoft.MvvmLight.Threading;
using System;
using System.Reflection;
using System.Threading;
using System.Windows;

namespace Module.Config
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Kept in a static field so the mutex stays owned for as long as the process runs.
        /// </summary>
        static Mutex m_mutex;

        static App()
        {
            /* 二重起動防止 */
            bool mutexWasCreated;
            m_mutex = new Mutex(true, "awijwwsnswh08hyt54fde3-random-unique-id", out mutexWasCreated);
            if (!mutexWasCreated) System.Environment.Exit(0);

            /* ロゴ部分 */
            LOG.INFO("*******************************************");
            LOG.INFO("**                                       **");
            LOG.INFO("**     Alvaro Valvoro Config Utility      **");
            LOG.INFO("**                                       **");
            LOG.INFO("*******************************************");
            LOG.INFO("**   Copyright © 2014 Alvaro Europe Ltd   **");
            LOG.INFO("*******************************************");

            // Captures the dispatcher of the current thread, which is the startup thread that
            // first touches App.
            DispatcherHelper.Initialize();
        }
    }
}
