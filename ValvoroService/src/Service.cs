using Pridavan.Base.Core;
using Pridavan.Base.Logging;
using Valvoro.Server;
using System;
using System.IO;
using System.ServiceProcess;
using System.Diagnostics;

namespace Valvoro.Service
{
    /// <summary>
    /// ASI EventServer Windows Service
    /// </summary>
    public class Service : ServiceBase
    {
        #region Fields

        private Watchdog m_watchdog = null;
        private EventServer m_server = null;

        #endregion

        #region Constructor

        /// <summary>
        /// The handler is registered before anything else so that errors on any thread, including
        /// those raised during start, log to the event log and stop the service.
        /// </summary>
        public Service()
        {
            //
            // handle any unhandled exceptions on any thread
            //
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            InitializeComponent();
        }

        #endregion

        #region ServiceBase Overrides

        /// <summary>
        /// OnStart is requested for this service
        /// </summary>
        /// <param name="args">std parameters</param>
        protected override void OnStart(string[] args)
        {
            LOG.INFO("*******************************************");
            LOG.INFO("**                                       **");
            LOG.INFO("**     Alvaro Valvoro Event Server        **");
            LOG.INFO("**                                       **");
            LOG.INFO("*******************************************");
            LOG.INFO("**   Copyright © 2014 Alvaro Europe Ltd   **");
            LOG.INFO("*******************************************");
            string Version = "1.1.7.0";

            LOG.INFO("Executing version : {0}", Version);

            EventLog.WriteEntry(this.ServiceName, "Starting Valvoro Event Server", EventLogEntryType.Information);

            LOG.INFO("Valvoro Event Server Watchdog starting");
            m_watchdog = Watchdog.Instance;

            // The handler is attached on every start, and Watchdog.Instance is a shared instance,
            // so repeated starts in one process would add it more than once.
            m_watchdog.WatchdogTimeout += m_watchdog_WatchdogTimeout;

            LOG.INFO("ValvoRo Event Server Service Starting.");
            try
            {
                string asiLocalServerAddress = Properties.Settings.Default.LocalServerAddress;
                string asiAlarmServerAddress = Properties.Settings.Default.AlarmServerAddress;

                //
                // by default the config is in the common application data folder
                //
                string configDirectory = Properties.Settings.Default.ConfigDirectory.Trim();

                string prog_data_folder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                string appFolder = Path.Combine(prog_data_folder, @"Alvaro\ValvoroServer");

                LOG.DEBUG("appFolder=" + appFolder);

                // An empty or whitespace-only ConfigDirectory setting falls back to the shared
                // application data folder. Since the setting's default is an empty string, this
                // folder is used unless the setting is overridden.
                if (string.IsNullOrEmpty(configDirectory))
                {
                    configDirectory = appFolder;

                    LOG.INFO("Using default Config Directory");
                }

                LOG.INFO("Config Directory = {0}", configDirectory);

                // The server is only assigned once construction succeeds. If it throws, m_server
                // stays null and OnStop calls Dispose on null; that exception is caught and logged
                // there.
                m_server = new EventServer(asiLocalServerAddress, asiAlarmServerAddress, configDirectory);
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry(this.ServiceName, String.Format("Error starting Valvoro Event Server : {0}", ex.Message), EventLogEntryType.Error);

                LOG.ERROR("Error starting Valvoro Event Server", ex);

                // Rethrowing makes the start fail, so the Service Control Manager reports the
                // error instead of the service running without a server. "throw ex" resets the
                // stack trace, but the original trace has already been logged just above.
                throw ex;
            }
        }

        /// <summary>
        /// Watchdog timeout action
        /// </summary>
        /// <param name="token"></param>
        /// <param name="info"></param>
        void m_watchdog_WatchdogTimeout(string token, string info)
        {
            // A failure to write the event log is swallowed so that it cannot prevent the stop
            // request that follows.
            try
            {
                EventLog.WriteEntry(this.ServiceName, String.Format("Valvoro Event Server, Watchdog timeout has fired! {0}", info), EventLogEntryType.Error);
            }
            catch(Exception)
            { }

            // The service stops itself through the Service Control Manager rather than returning
            // from a handler. Every installed service is listed and only the one whose name
            // matches this.ServiceName is stopped.
            foreach (ServiceController svc in ServiceController.GetServices())
            {
                if (svc.ServiceName == this.ServiceName)
                {
                    svc.Stop();
                }
            }
        }

        /// <summary>
        /// handle unhandled exceptions
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // The exception is written to the event log even when the runtime is terminating the
            // process, as it does for an exception on a worker thread. The cast can give null for
            // a non-Exception object; the empty catch swallows the resulting failure, so the stop
            // below still runs.
            try
            {
                Exception exception = e.ExceptionObject as Exception;

                EventLog.WriteEntry(this.ServiceName, String.Format("Valvoro Event Server, Unhandled Exception! {0}",  exception.ToString()), EventLogEntryType.Error);
            }
            catch(Exception)
            { }

            foreach (ServiceController svc in ServiceController.GetServices())
            {
                if (svc.ServiceName == this.ServiceName)
                {
                    svc.Stop();
                }
            }
        }

        /// <summary>
        /// OnStop is requested for this service
        /// </summary>
        protected override void OnStop()
        {
            try
            {
                m_server.Dispose();
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry(this.ServiceName, "Error stopping Valvoro Event Server", EventLogEntryType.Error);

                LOG.ERROR("Error stopping Valvoro Event Server", ex);
            }
            finally
            {
                // The field is cleared even when Dispose throws, so a later OnStop never disposes
                // the same server twice.
                m_server = null;
            }
        }

        /// <summary>
        /// On shutdown, make sure the service is stopped as well
        /// </summary>
        protected override void OnShutdown()
        {
            // Shutdown runs the same cleanup as a normal stop, before the base shutdown handling.
            OnStop();

            base.OnShutdown();
        }

        ///<summary>
        ///When implemented in a derived class, executes when a Power Management event has been received by the service.
        ///</summary>
        ///
        ///<returns>
        ///When implemented in a derived class, the derived class should return true if the handling of the event was successful; otherwise, return false. For example, if your derived class is handling the QuerySuspend power status, and returns true for this method, the system sends a BROADCAST_QUERY_DENY value to the matching recipient, which indicates that the request to suspend operation was denied, and therefore halts the system from initiating suspend operation. Returning false corresponds to BROADCAST_QUERY_DENY.
        ///</returns>
        ///
        ///<param name="powerStatus">A <see cref="T:System.ServiceProcess.PowerBroadcastStatus"></see> that indicates a power event that has occurred. </param>
        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            //BROADCAST_QUERY_DENY
            if (powerStatus == PowerBroadcastStatus.QuerySuspend)
            {
                // Returning false here answers the QuerySuspend query with BROADCAST_QUERY_DENY,
                // so the system is asked not to suspend while this service runs. Every other power
                // event goes to the base handler.
                return false;
            }
            else
            {
                return base.OnPowerEvent(powerStatus);
            }
        }

        /// <summary>
        /// Clean up any resource being used.
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion

        private System.ComponentModel.IContainer components = null;
        private void InitializeComponent()
        {
            // 
            // Service
            // 
            this.ServiceName = "Valvoro Event Service";
        }
    }
}
