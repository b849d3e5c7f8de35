/*
 * Controls and watches the Windows service "Valvoro Event Service" through ServiceController and
 * WMI. Start, Stop and Restart read the current state on the calling thread, then run the slow
 * transition on a background task. Each status they observe, or null on any failure, goes out
 * through the shared static StatusChanged event. CheckStatus reports the status once, and
 * StartPeriodicCheckStatus schedules it to repeat, so StatusChanged handlers may run on worker
 * threads and UI subscribers must marshal back.
 */
using System;
using System.ServiceProcess;
using System.Diagnostics;
using System.Threading.Tasks;

using Pridavan.Base.Logging;
using System.Management;
using Pridavan.Utility;

namespace Module.Config.Model
{
    internal static class ValvoroEventServiceMonitor
    {
        /// <summary>
        /// Holds the periodic task so that later calls to StartPeriodicCheckStatus don't schedule a
        /// second one.
        /// </summary>
        static Task m_check = null;
        /// <summary>
        /// A null status means the service is disabled, couldn't be found or queried, or a
        /// transition failed.
        /// </summary>
        public static event Action<ServiceControllerStatus?> StatusChanged;

        public static string Version {
            get {
                return Module.Valvoro.Core.RedInfo.Version;
            }
        }

        #region remote controller of the valvoro service

        public static void StartPeriodicCheckStatus()
        {
            Debug.WriteLine("ValvoroEventServiceMonitor.StartPeriodicCheckStatus()");
            if (m_check == null)
            {
                m_check = PeriodicTask.Start(() =>
                {
                    ValvoroEventServiceMonitor.CheckStatus();
                },
                    30000,   // 30 sec
                    0,
                    System.Threading.Timeout.Infinite,
                    -1
                );
            }
        }

        /// <summary>
        /// A running service is stopped and then started in the background, and a stopped one is
        /// handed to Start; any other state, such as pending or paused, does nothing and raises no
        /// event.
        /// </summary>
        public static void Restart()
        {
            Debug.WriteLine("ValvoroEventServiceMonitor.Restart()");
            try
            {
                var service = new ServiceController("Valvoro Event Service");
                if (service.Status == ServiceControllerStatus.Running)
                {
                    Task.Factory.StartNew(() =>
                    {
                        try
                        {
                            service.Stop();

                            // This short wait only gives the status time to move; its timeout is
                            // ignored because a fast service can go straight to Stopped without
                            // being seen in StopPending.
                            try { service.WaitForStatus(ServiceControllerStatus.StopPending, TimeSpan.FromSeconds(10)); }
                            catch { }

                            if (StatusChanged != null) StatusChanged(service.Status);

                            // Unlike the pending waits, a timeout here throws, is caught below and
                            // reported as null, and no start is attempted.
                            service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20));

                            service.Start();

                            try { service.WaitForStatus(ServiceControllerStatus.StartPending, TimeSpan.FromSeconds(10)); }
                            catch { }

                            if (StatusChanged != null) StatusChanged(service.Status);

                            service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(100));

                            if (StatusChanged != null) StatusChanged(service.Status);
                        }
                        catch (Exception ex)
                        {
                            LOG.WARN("Cant restart service", ex);
                            if (StatusChanged != null) StatusChanged(null);
                        }
                    });
                }
                else if (service.Status == ServiceControllerStatus.Stopped)
                {
                    Start();
                }
            }
            catch (Exception ex)
            {
                // Building the controller doesn't contact the service, but reading Status does, so
                // a missing service throws there and is reported as null.
                LOG.WARN("Cant find service", ex);
                if (StatusChanged != null) StatusChanged(null);
            }
        }


        public static void Start()
        {
            Debug.WriteLine("ValvoroEventServiceMonitor.Start()");
            try
            {
                var service = new ServiceController("Valvoro Event Service");
                // Only a stopped service is started; any other state returns silently without
                // raising StatusChanged.
                if (service.Status == ServiceControllerStatus.Stopped)
                {
                    Task.Factory.StartNew(() =>
                    {
                        try
                        {
                            service.Start();

                            try { service.WaitForStatus(ServiceControllerStatus.StartPending, TimeSpan.FromSeconds(10)); }
                            catch { }

                            if (StatusChanged != null) StatusChanged(service.Status);

                            // Allows up to 100 seconds to finish starting; a timeout is reported
                            // as null by the catch below.
                            service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(100));

                            if (StatusChanged != null) StatusChanged(service.Status);
                        }
                        catch (Exception ex)
                        {
                            LOG.WARN("Cant start service", ex);
                            if (StatusChanged != null) StatusChanged(null);
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                LOG.WARN("Cant find service", ex);
                if (StatusChanged != null) StatusChanged(null);
            }
        }

        public static void Stop()
        {
            Debug.WriteLine("ValvoroEventServiceMonitor.Stop()");
            try
            {
                var service = new ServiceController("Valvoro Event Service");
                // Only a running service is stopped; any other state returns silently without
                // raising StatusChanged.
                if (service.Status == ServiceControllerStatus.Running)
                {
                    Task.Factory.StartNew(() =>
                    {
                        try
                        {
                            service.Stop();

                            try { service.WaitForStatus(ServiceControllerStatus.StopPending, TimeSpan.FromSeconds(10)); }
                            catch { }

                            if (StatusChanged != null) StatusChanged(service.Status);

                            // Allows up to 20 seconds to finish stopping; a timeout is reported as
                            // null by the catch below.
                            service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20));

                            if (StatusChanged != null) StatusChanged(service.Status);
                        }
                        catch (Exception ex)
                        {
                            LOG.WARN("Cant stop service", ex);
                            if (StatusChanged != null) StatusChanged(null);
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                LOG.WARN("Cant find service", ex);
                if (StatusChanged != null) StatusChanged(null);
            }
        }
        #endregion

        /// <summary>
        /// Reads the service's WMI StartMode first, so a disabled service is reported as null
        /// rather than as its controller status.
        /// </summary>
        public static void CheckStatus()
        {
            Debug.WriteLine("ValvoroEventServiceMonitor.CheckStatus()");
            try
            {
                var query = "SELECT * FROM Win32_Service WHERE Name='Valvoro Event Service'";
                using var searcher = new ManagementObjectSearcher(query);
                using var services = searcher.Get();
                string startMode = "";
                // Only the first match is read; if nothing matches, startMode stays empty and the
                // ServiceController lookup below decides, throwing into the null report if the
                // service is missing.
                foreach (var item in services)
                {
                    startMode = item["StartMode"].ToString();
                    break;
                }

                // If disabled, we can't determine status and we're done here
                if (startMode == "Disabled")
                {
                    if (StatusChanged != null) StatusChanged(null);
                    return;
                }

                using var service = new ServiceController("Valvoro Event Service");
                if (StatusChanged != null) StatusChanged(service.Status);
            }
            catch
            {
                // Any WMI or controller error is reported as null, the same as a disabled service.
                if (StatusChanged != null) StatusChanged(null);
            }
        }

    }
}
