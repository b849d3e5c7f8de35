/*
 * Holds the editable NVR connection settings for a configuration screen and keeps a live list of
 * alarm names reported by an NVR monitor. The constructor loads the alarm config from the shared
 * AppState and builds the monitor from it. It then fills the name, user and password, taking the
 * monitor's first NVR name when none is stored. Saving takes two steps: SaveChanges only swaps the
 * visible controls, and ConfirmSaveChanges first logs the monitor in with the new settings, then
 * writes them back through AppState and restarts the event service. Alarm updates from the monitor
 * are copied into Alarms on the UI dispatcher.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using Module.AvigilonService;
using Module.Config.Model;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using System.ServiceProcess;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using System.Timers;
using System.Windows;
using System.Text;
using System.Collections.Concurrent;
using System.Windows.Threading;

namespace Module.Config.ViewModel.Modules
{
    public class AvigilonViewModel : ViewModelBase
    {
        private AppState m_state;
        /// <summary>
        /// Loaded once in the constructor; ConfirmSaveChanges changes this same object and passes
        /// it to SaveAlarmConfig.
        /// </summary>
        private AvigilonConfig m_config;
        private string m_display;
        private string m_nvrName;
        private string m_nvrUsername;
        private string m_nvrPassword;
        /// <summary>
        /// Holds visibility names such as "Visible" and "Collapsed" for binding; the commands
        /// always set this and ConfirmSaveVisibility to opposite values.
        /// </summary>
        private string m_saveChangesVisibility;
        private string m_confirmSaveVisibility;
        private ObservableCollection<string> m_alarms;
        /// <summary>
        /// Built from m_config; it supplies NvrNames, Alarms and OnAlarmsChanged, and is released
        /// by Dispose.
        /// </summary>
        private AvigilonNvrServiceMonitor m_avigilonNvrMonitor;

        public string Display
        {
            get
            {
                return m_display;
            }
            set
            {
                m_display = value;
                RaisePropertyChanged("Display");
            }
        }

        public string NvrName
        {
            get
            {
                return m_nvrName;
            }
            set
            {
                m_nvrName = value;
                RaisePropertyChanged("NvrName");
            }
        }

        public string NvrUsername
        {
            get
            {
                return m_nvrUsername;
            }
            set
            {
                m_nvrUsername = value;
                RaisePropertyChanged("NvrUsername");
            }
        }

        public string NvrPassword
        {
            get
            {
                return m_nvrPassword;
            }
            set
            {
                m_nvrPassword = value;
                RaisePropertyChanged("NvrPassword");
            }
        }

        public string SaveChangesVisibility
        {
            get
            {
                return m_saveChangesVisibility;
            }
            set
            {
                m_saveChangesVisibility = value;
                RaisePropertyChanged("SaveChangesVisibility");
            }
        }

        public string ConfirmSaveVisibility
        {
            get
            {
                return m_confirmSaveVisibility;
            }
            set
            {
                m_confirmSaveVisibility = value;
                RaisePropertyChanged("ConfirmSaveVisibility");
            }
        }

        public ObservableCollection<String> Alarms
        {
            get
            {
                return m_alarms;
            }
            set
            {
                var oldValue = m_alarms;
                m_alarms = value;
                // The broadcast overload also sends the old and new collection through the
                // MvvmLight messenger, besides raising PropertyChanged.
                RaisePropertyChanged(() => Alarms, oldValue, m_alarms, true);
            }
        }

        public RelayCommand SaveChanges { get; set; }
        public RelayCommand ConfirmSaveChanges { get; set; }
        public RelayCommand CancelSaveChanges { get; set; }
        public RelayCommand UpdateAlarms { get; set; }
        public AvigilonViewModel(AppState state)
        {
            m_state = state;
            Display = "Avigilon NVR";
            ConfirmSaveVisibility = "Collapsed";

            // The config must be loaded before the monitor, which is constructed from it.
            m_config = m_state.LoadAlarmConfig();
            Alarms = new ObservableCollection<string>();

            m_avigilonNvrMonitor = new AvigilonNvrServiceMonitor(m_config);
            m_avigilonNvrMonitor.OnAlarmsChanged += m_avigilonNvrMonitor_OnAlarmsChanged;

            // Name priority is the saved name, then the first NVR name the monitor reports, else
            // an empty string.
            if (!String.IsNullOrEmpty(m_config.NvrName))
            {
                NvrName = m_config.NvrName;
            }
            else if (m_avigilonNvrMonitor.NvrNames.Count > 0)
            {
                NvrName = m_avigilonNvrMonitor.NvrNames[0];
            }
            else
            {
                NvrName = "";
            }
            
            NvrUsername = m_config.Username;
            // The stored password is the Base64 text of its UTF-8 bytes and is decoded here for
            // editing; stored text that is not valid Base64 makes the constructor throw.
            if (m_config.Password != null)
            {
                var bytes = Convert.FromBase64String(m_config.Password);
                NvrPassword = System.Text.Encoding.UTF8.GetString(bytes);
            }
            else
            {
                NvrPassword = "";
            }

            // First step of saving: it shows the confirm controls and writes nothing.
            SaveChanges = new RelayCommand(new Action(() =>
            {
                System.Diagnostics.Debug.WriteLine("SaveChanges");
                ConfirmSaveVisibility = "Visible";
                SaveChangesVisibility = "Collapsed";
            }));

            ConfirmSaveChanges = new RelayCommand(new Action(() =>
            {
                ConfirmSaveVisibility = "Collapsed";
                SaveChangesVisibility = "Visible";

                if (NvrPassword == null)
                {
                    NvrPassword = "";
                }

                // The candidate settings go into a separate config, so a failed login leaves
                // m_config unchanged.
                AvigilonConfig ac;
                try
                {
                    ac = new AvigilonConfig();
                    ac.NvrName = NvrName;
                    ac.Username = NvrUsername;
                    if (NvrPassword != null)
                    {
                        ac.Password = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(NvrPassword));
                    }
                    else
                    {
                        ac.Password = "";
                    }
                    // Any exception while building the candidate or logging in shows the failure
                    // message and returns before m_config or the stored config is touched.
                    m_avigilonNvrMonitor.LoginToDifferentNvr(ac);

                }
                catch
                {
                    DialogHelpers 
                        .SaveConfigMessage(false);
                    return;
                }
                // Reached only after the login succeeded, so only settings that worked are copied
                // into m_config.
                m_config.NvrName = NvrName;
                m_config.Username = NvrUsername;
                if (NvrPassword != null)
                {
                    m_config.Password = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(NvrPassword));
                }
                else
                {
                    m_config.Password = "";
                }

                // Update for display
                Alarms = m_avigilonNvrMonitor.Alarms;

                var saved = m_state.SaveAlarmConfig(m_config);
                DialogHelpers
                    .SaveConfigMessage(saved);

                // Runs whether or not the save succeeded.
                ValvoroEventServiceMonitor.Restart();
            }));

            CancelSaveChanges = new RelayCommand(new Action(() =>
            {
                ConfirmSaveVisibility = "Collapsed";
                SaveChangesVisibility = "Visible";
            }));

            UpdateAlarms = new RelayCommand(new Action(() =>
                {
                    UpdateAlarmCollection();
                }));
        }

        /// <summary>
        /// The collection passed in is ignored; the list is rebuilt from the monitor's current
        /// Alarms.
        /// </summary>
        void m_avigilonNvrMonitor_OnAlarmsChanged(ObservableCollection<string> obj)
        {
            UpdateAlarmCollection();
        }

        private void UpdateAlarmCollection()
        {
            // The joined names are used only for the debug output.
            string alarmNames = string.Join(", ", m_avigilonNvrMonitor.Alarms);
            System.Diagnostics.Debug.WriteLine("UpdateAlarmCollection(): " + alarmNames);
            // Alarms is bound to the view, so it is changed on the application dispatcher at
            // background priority rather than on the thread that asked for the update.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(
                DispatcherPriority.Background,
                new Action(() =>
                {
                    // Errors are written to debug output and swallowed, which can leave a partly
                    // filled list.
                    try
                    {
                        // Clearing and re-adding changes the collection in place, so bound views
                        // keep the same instance and get change notifications.
                        Alarms.Clear();

                        foreach (string alarm in m_avigilonNvrMonitor.Alarms)
                        {
                            Alarms.Add(alarm);
                        }
                    }
                    catch (Exception e)
                    {
                        System.Diagnostics.Debug.WriteLine(e);
                    }
                }));
        }

        /// <summary>
        /// Releases the monitor, which is the only resource this view model holds.
        /// </summary>
        public void Dispose()
        {
            m_avigilonNvrMonitor.Dispose();
        }
    }
}
