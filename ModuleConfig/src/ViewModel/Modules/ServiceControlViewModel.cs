/*
 * Drives the service control panel from ValvoroEventServiceMonitor. The constructor subscribes to
 * the monitor's StatusChanged event and starts its periodic status check. Each reported status
 * becomes a status text plus three flags that allow starting, stopping and restoring the config.
 * Start and Stop pass straight through to the monitor. Backup and restore send a Messenger
 * notification that carries a callback; the callback takes a file path and hands it to AppState.
 * ShowLogFile opens the service log file in Notepad.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
using Pridavan.Base.Logging;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Module.Config.Model;

namespace Module.Config.ViewModel.Modules
{
    public class ServiceControlViewModel : ViewModelBase
    {
        #region Private

        private AppState m_state;

        /// <summary>
        /// Fixed title text, set once in the constructor.
        /// </summary>
        private string m_display;
        
        /// <summary>
        /// Service version read once from the monitor. An empty value makes the status handler
        /// report Unknown whatever the actual status is.
        /// </summary>
        private string m_version;

        private bool m_canStart;

        private bool m_canStop;

        private bool m_canRestoreConfig;

        private string m_status;

        #endregion

        #region Public

        public string Display
        {
            get { return m_display; }
            set
            {
                m_display = value;
                RaisePropertyChanged("Display");
            }
        }
        
        public string Version
        {
            get { return m_version; }
            set
            {
                m_version = value;
                RaisePropertyChanged("Version");
            }
        }

        public bool CanStart
        {
            get { return m_canStart; }
            set
            {
                m_canStart = value;
                RaisePropertyChanged("CanStart");
            }
        }

        public bool CanStop
        {
            get { return m_canStop; }
            set
            {
                m_canStop = value;
                RaisePropertyChanged("CanStop");
            }
        }

        public bool CanRestoreConfig
        {
            get { return m_canRestoreConfig; }
            set
            {
                m_canRestoreConfig = value;
                RaisePropertyChanged("CanRestoreConfig");
            }
        }

        public string Status
        {
            get { return m_status; }
            set
            {
                m_status = value;
                RaisePropertyChanged("Status");
            }
        }

        public RelayCommand StopService { get; set; }

        public RelayCommand StartService { get; set; }

        public RelayCommand BackupConfig { get; set; }

        public RelayCommand RestoreConfig { get; set; }

        public RelayCommand ShowLogFile { get; set; }

        #endregion

        /// <summary>
        /// Maps a status to what the panel shows, and the order of checks matters. A missing status
        /// is handled first, then an empty Version, and only then the service state, so with no
        /// Version even Running shows Unknown. Restore is allowed only when the service is not
        /// running and not changing state. For example, Running gives CanStop true and
        /// CanRestoreConfig false, while Stopped gives CanStart and CanRestoreConfig true.
        /// </summary>
        private void ValvoroEventServiceMonitor_StatusChanged(ServiceControllerStatus? status)
        {
            Debug.WriteLine("ValvoroEventServiceMonitor_StatusChanged() " + status);
            if (!status.HasValue)
            {
                // A null status means no status could be obtained; start and stop are both
                // disabled, but restore stays allowed.
                Status = "Failed to get status!";
                CanStart = false;
                CanStop = false;
                CanRestoreConfig = true;
            }
            else if (Version == "")
            {
                //no Valvoro service
                Status = "Unknown";
                CanStart = false;
                CanStop = false;
                CanRestoreConfig = true;
            }
            else if (status == ServiceControllerStatus.Stopped)
            {
                Status = "Stopped";
                CanStart = true;
                CanStop = false;
                CanRestoreConfig = true;
            }
            else if (status == ServiceControllerStatus.StopPending)
            {
                Status = "Stopping";
                CanStart = false;
                CanStop = false;
                CanRestoreConfig = false;
            }
            else if (status == ServiceControllerStatus.StartPending)
            {
                Status = "Starting";
                CanStart = false;
                CanStop = false;
                CanRestoreConfig = false;
            }
            else if (status == ServiceControllerStatus.Running)
            {
                Status = "Running";
                CanStart = false;
                CanStop = true;
                CanRestoreConfig = false;
            }
            else
            {
                // Paused, PausePending and ContinuePending end up here and are treated like an
                // unknown state, except that restoring is allowed only while paused, not while the
                // service is changing state.
                LOG.WARN("ValvoroEventServiceMonitor_StatusChanged unexpected state {0}", status);   
                Status = "Unknown";
                CanStart = false;
                CanStop = false;
                CanRestoreConfig = status == ServiceControllerStatus.Paused;
            }
        }

        /// <summary>
        /// Everything starts disabled with status Unknown until the first StatusChanged call.
        /// Version is read before subscribing, so the handler's empty-Version check already has its
        /// value on the first report.
        /// </summary>
        public ServiceControlViewModel(AppState appState)
        {
            m_state = appState;
            Display = "Service Control";                 
            Status = "Unknown";
            CanStart = false;
            CanStop = false;
            CanRestoreConfig = false;
            Version = ValvoroEventServiceMonitor.Version;                             

            ValvoroEventServiceMonitor.StatusChanged += ValvoroEventServiceMonitor_StatusChanged;
            // Status reports arrive only once this periodic check has started.
            ValvoroEventServiceMonitor.StartPeriodicCheckStatus();

            StartService = new RelayCommand(() =>
                                                {
                                                    ValvoroEventServiceMonitor.Start();
                                                });

            StopService = new RelayCommand(() =>
                                                {
                                                    ValvoroEventServiceMonitor.Stop();
                                                });

            BackupConfig = new RelayCommand(() =>
                                               {
                                                   // The notification text "Save" and the callback go
                                                   // to whichever recipient handles
                                                   // NotificationMessageAction<string>; the callback
                                                   // passes the path it receives to
                                                   // m_state.BackupConfig.
                                                   NotificationMessageAction<string> fileMsg =
                                                       new NotificationMessageAction<string>
                                                       (
                                                           "Save",
                                                           (file) =>
                                                           {
                                                               m_state.BackupConfig(file);
                                                           });
                                                   Messenger.Default.Send(fileMsg);
                                               });

            RestoreConfig = new RelayCommand(() =>
                                                 {                                                 
                                                    NotificationMessageAction<string> fileMsg =
                                                        new NotificationMessageAction<string>
                                                        (
                                                            "Open",
                                                            (file) =>
                                                            {
                                                                // Any exception from the restore is caught here and
                                                                // replaced by a fixed text message sent through
                                                                // Messenger, so no details of the failure are passed
                                                                // on.
                                                                try
                                                                {
                                                                    m_state.RestoreConfig(file);
                                                                }
                                                                catch
                                                                {
                                                                    Messenger.Default.Send("Invalid config file.");
                                                                }                                                                                     
                                                            });
                                                    Messenger.Default.Send(fileMsg);
                                                 });


            ShowLogFile = new RelayCommand(() =>
                                               {
                                                    // %AllUsersProfile% is expanded from the
                                                    // environment, so the log path follows this
                                                    // machine's all-users profile folder.
                                                    string logFileTemplate =
                                                       "%AllUsersProfile%/Alvaro/ValvoroServer/Log/log.txt";
                                                   string logFile =
                                                       Environment.ExpandEnvironmentVariables(logFileTemplate);                                                                                                      
                                                   // Notepad is started from the Windows system
                                                   // directory with the log path as its argument. If
                                                   // the launch throws, the error is only logged as a
                                                   // warning and nothing is shown to the user.
                                                   string notepad = Environment.SystemDirectory + "/notepad.exe";
                                                   try
                                                   {
                                                       Process.Start(notepad, logFile);
                                                   }
                                                   catch (Exception ex)
                                                   {
                                                       LOG.WARN("WARNING failed to launch notepad at: " + notepad, ex);
                                                   }
                                               });            
        }
    }
}
