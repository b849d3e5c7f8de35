/*
 * Backs the sensor editing panel. When the side tree broadcasts a new SelectedNode that is a
 * RedSensor, the panel shows the stored copy of that sensor, its code-to-alarm mapping list and
 * its ping settings as editable text. Saving ping settings takes two steps: SaveChanges validates
 * the address and the text fields and writes them into the in-memory sensor, then
 * ConfirmSaveChanges puts that sensor into the loaded config, saves it and restarts the event
 * service. Adding and deleting mappings writes to the config at once, with no confirm step. Every
 * config load and save goes through m_state, and the two visibility strings switch the UI between
 * the save button and the confirm button.
 */
#region

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Threading;
using Pridavan.Base.Logging;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Module.Config.Model;
using Module.Valvoro.Core;

#endregion

namespace Module.Config.ViewModel.Modules
{
    public class SensorViewModel : ViewModelBase
    {
        #region Private

        #region

        /// <summary>
        /// Shared application state used for every load and save of the event config in this class;
        /// it is held for the life of the view model.
        /// </summary>
        private AppState m_state;

        #endregion

        #region

        /// <summary>
        /// Sensor being edited. The commands change its Mapping list and PingSettings in place, so
        /// this object can differ from the stored config until a save.
        /// </summary>
        private RedSensor m_sensor;
        /// <summary>
        /// Ping settings are kept as text so the user can type anything; they become numbers only
        /// after SaveChanges has validated them.
        /// </summary>
        private string m_sendingInterval;
        private string m_retryCount;
        private ObservableCollection<string> m_alarms;
        private string m_newCode;
        private string m_newAlarm;
        /// <summary>
        /// Observable copy of m_sensor.Mapping for binding; the mapping commands update this list
        /// and the sensor's list together so they stay in step.
        /// </summary>
        private ObservableCollection<RedMap> m_mapping;
        private ObservableCollection<string> m_codes;

        /// <summary>
        /// Names of WPF visibility values for the two button groups; the code always sets them as
        /// an opposite pair, one Visible and the other Collapsed.
        /// </summary>
        private string m_confirmSaveVisibility;
        private string m_saveChangesVisibility;
        private string m_pingDest;

        #endregion

        #endregion

        #region Public

        public ObservableCollection<string> Codes
        {
            get { return m_codes; }
            set
            {
                m_codes = value;
                RaisePropertyChanged("Codes");
            }
        }


        /// <summary>
        /// Assigning a sensor rebuilds every derived field from it: a fresh Mapping copy, the code
        /// names for its Type and SubType from SensorCodeLut, and the ping settings formatted as
        /// text. Sensor is read back through the getter here, which already returns the new value.
        /// </summary>
        public RedSensor Sensor
        {
            get { return m_sensor; }
            set
            {
                m_sensor = value;
                Mapping = new ObservableCollection<RedMap>(m_sensor.Mapping);
                List<String> codes = SensorCodeLut.GetAllHumanNames(Sensor.Type, Sensor.SubType);
                Codes = new ObservableCollection<string>(codes);
                SendingInterval = m_sensor.PingSettings.SendingInterval.ToString();
                RetryCount = m_sensor.PingSettings.RetryCount.ToString();
                PingDestination = m_sensor.PingSettings.Destination;
                RaisePropertyChanged("Sensor");
            }
        }

        public string SendingInterval
        {
            get { return m_sendingInterval; }
            set
            {
                m_sendingInterval = value;
                RaisePropertyChanged("SendingInterval");
            }
        }

        public string RetryCount
        {
            get { return m_retryCount; }
            set
            {
                m_retryCount = value;
                RaisePropertyChanged("RetryCount");
            }
        }

        public string PingDestination
        {
            get { return m_pingDest; }
            set
            {
                m_pingDest = value;
                RaisePropertyChanged("PingDestination");
            }
        }

        /// <summary>
        /// Raised with broadcast on, so other instances registered for PropertyChangedMessage of a
        /// string collection receive the new list; the constructor's second Messenger handler is
        /// the receiving side.
        /// </summary>
        public ObservableCollection<string> Alarms
        {
            get { return m_alarms; }
            set
            {
                try
                {
                    var oldValue = m_alarms;
                    m_alarms = value;
                    RaisePropertyChanged("Alarms", oldValue, m_alarms, true);                    
                }
                catch (Exception ex)
                {
                    LOG.ERROR("ObservableCollectio", ex);
                }
            }
        }

        public ObservableCollection<RedMap> Mapping
        {
            get { return m_mapping; }
            set
            {
                m_mapping = value;
                RaisePropertyChanged("Mapping");
            }
        }

        /// <summary>
        /// Source code that AddMapping pairs with NewAlarm as the destination of a new RedMap; both
        /// must be non-empty for anything to be added.
        /// </summary>
        public string NewCode
        {
            get { return m_newCode; }
            set
            {
                m_newCode = value;
                RaisePropertyChanged("NewCode");
            }
        }

        public string NewAlarm
        {
            get { return m_newAlarm; }
            set
            {
                m_newAlarm = value;
                RaisePropertyChanged("NewAlarm");
            }
        }

        /// <summary>
        /// SaveChanges, ConfirmSaveChanges and CancelSaveChanges together form the two-step
        /// ping-settings save; all commands are created in the constructor.
        /// </summary>
        public RelayCommand SaveChanges { get; set; }

        public RelayCommand ConfirmSaveChanges { get; set; }

        public RelayCommand CancelSaveChanges { get; set; }

        public RelayCommand AddMapping { get; set; }

        public RelayCommand<RedMap> DeleteMapping { get; set; }

        public string ConfirmSaveVisibility
        {
            get { return m_confirmSaveVisibility; }
            set
            {
                m_confirmSaveVisibility = value;
                RaisePropertyChanged("ConfirmSaveVisibility");
            }
        }

        public string SaveChangesVisibility
        {
            get { return m_saveChangesVisibility; }
            set
            {
                m_saveChangesVisibility = value;
                RaisePropertyChanged("SaveChangesVisibility");
            }
        }

        #endregion

        /// <summary>
        /// Subscribes to config changes, sets up empty lists and the default button state,
        /// registers for two Messenger broadcasts and builds every command. m_sensor stays null
        /// until the first sensor selection arrives.
        /// </summary>
        public SensorViewModel(AppState state)
        {
            m_state = state;
            m_state.OnConfigChanged += m_state_OnConfigChanged;
            Alarms = new ObservableCollection<string>();
            Codes = new ObservableCollection<string>();
            ConfirmSaveVisibility = "Collapsed";
            SaveChangesVisibility = "Visible";
   
            // SideViewModel.SelectedNode broadcasts its changes as PropertyChangedMessage<object>.
            // Only messages naming SelectedNode with a RedSensor value are handled; any other
            // selection leaves the panel as it was.
            Messenger.Default.Register<PropertyChangedMessage<object>>(this, (r) =>
            {
                if (r.PropertyName == "SelectedNode")
                {
                    if (r.NewValue is RedSensor)
                    {
                        var incoming = r.NewValue as RedSensor;                        
                        // The config is reloaded and searched by Node so the panel edits the saved
                        // copy of the sensor. The incoming object is used only when the config has
                        // no sensor with that Node.
                        RedConfig config = m_state.LoadEventConfig();
                        RedSensor select = config.Sensors.FirstOrDefault(s => s.Node == incoming.Node);
                        
                        if (select != null)
                        {                            
                            Sensor = select;
                        }
                        else
                        {
                            Sensor = incoming;
                        }                        
                    }
                }
            });


            Messenger.Default.Register<PropertyChangedMessage<ObservableCollection<string>>>(this,
                (r) =>
                {
                    // The Sender check ignores this instance's own Alarms broadcast. Without it,
                    // the assignment below would broadcast again and the same message would come
                    // back here.
                    if (r.Sender != this && r.PropertyName == "Alarms")
                    {
                        Alarms = r.NewValue;
                    }
                });

            // First save step. It checks the address, then the interval, then the retry count, and
            // stops at the first bad value by sending an OK dialog through Messenger. No ping
            // setting is written until all three checks pass.
            SaveChanges = new RelayCommand(() =>
                                               {
                                                   // Resetting to the save button first means a failed
                                                   // check leaves the confirm button hidden.
                                                   SaveChangesVisibility = "Visible";
                                                   ConfirmSaveVisibility = "Collapsed";

                                                   string ipPattern =
                                                       @"^\s*(?:(?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.){3}(?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\s*$";
                                                   Debug.WriteLine("==" + Sensor.Address);
                                                   // The trimmed address is stored back on the sensor
                                                   // itself, so it stays trimmed even if a later check
                                                   // fails.
                                                   Sensor.Address = Sensor.Address.Trim();
                                                   Debug.WriteLine("==" + Sensor.Address);

                                                   if (
                                                       Regex.Matches(Sensor.Address, ipPattern).Count == 0
                                                       )
                                                   {
                                                       var dlg = new DialogMessage
                                                                     (
                                                                       "Incorrect value for Sensor IP Address",
                                                                       null)
                                                                     {
                                                                         Button = MessageBoxButton.OK,
                                                                         Caption = "Saving Sensor Configuration"
                                                                     }
                                                           ;
                                                       Messenger.Default.Send(dlg);
                                                       return;
                                                   }

                                                   int interval;
                                                   bool result = Int32.TryParse(SendingInterval.Trim(), out interval);
                                                   // The interval must parse as an integer in the range
                                                   // 1 to 86400 inclusive; input such as 0, 86401 or
                                                   // 10s is rejected.
                                                   if (!result || interval < 1 || interval > 86400)
                                                   {
                                                       var dlg = new DialogMessage
                                                                     (
                                                                       "Incorrect value for Sending Interval",
                                                                       null)
                                                                     {
                                                                         Button = MessageBoxButton.OK,
                                                                         Caption = "Saving Sensor Configuration"
                                                                     }
                                                           ;
                                                       Messenger.Default.Send(dlg);
                                                       return;
                                                   }

                                                   int retry;
                                                   result = Int32.TryParse(RetryCount.Trim(), out retry);
                                                   // The retry count must parse as an integer in the
                                                   // range 1 to 10 inclusive.
                                                   if (!result || retry < 1 || retry > 10)
                                                   {
                                                       var dlg = new DialogMessage
                                                                     (
                                                                       "Incorrect value for Retry Count",
                                                                       null)
                                                                     {
                                                                         Button = MessageBoxButton.OK,
                                                                         Caption = "Saving Sensor Configuration"
                                                                     }
                                                           ;
                                                       Messenger.Default.Send(dlg);
                                                       return;
                                                   }

                                                   // Values go into m_sensor only, not into the stored
                                                   // config. The text fields are rewritten from the
                                                   // parsed numbers, so an entry of " 030 " becomes
                                                   // "30".
                                                   m_sensor.PingSettings.SendingInterval = interval;
                                                   SendingInterval = interval.ToString();
                                                   m_sensor.PingSettings.RetryCount = retry;
                                                   RetryCount = retry.ToString();
                                                   m_sensor.PingSettings.Destination = PingDestination;

                                                   // Shows the confirm button. These values reach the
                                                   // config file only when ConfirmSaveChanges runs.
                                                   SaveChangesVisibility = "Collapsed";
                                                   ConfirmSaveVisibility = "Visible";
                                               });
            
            // Second save step. It reloads the config, removes the stored sensor with the same
            // Node and appends m_sensor in its place, so the edited object is what gets saved,
            // including any in-memory mapping changes. DialogHelpers reports the save result, and
            // the event service is restarted afterwards whatever that result was.
            ConfirmSaveChanges = new RelayCommand(() =>
            {
                SaveChangesVisibility = "Visible";
                ConfirmSaveVisibility = "Collapsed";

                RedConfig config = m_state.LoadEventConfig();
                RedSensor sensor = config.Sensors.FirstOrDefault(s => s.Node == m_sensor.Node);
                config.Sensors.Remove(sensor);
                config.Sensors.Add(m_sensor);
                bool result = m_state.SaveEventConfig(config);
                DialogHelpers.SaveConfigMessage(result);
                ValvoroEventServiceMonitor.Restart();
            });

            // Leaves the confirm step; any values SaveChanges has already written into m_sensor
            // stay there.
            CancelSaveChanges = new RelayCommand(() =>
                                                     {
                                                         SaveChangesVisibility = "Visible";
                                                         ConfirmSaveVisibility = "Collapsed";
                                                     });


            // Adds a mapping only when both fields are filled and Sensor.Mapping has no entry with
            // the same Source and Destination, so adding an existing pair does nothing. The same
            // RedMap goes into the view list, the edited sensor and the freshly loaded config,
            // which is saved at once. If the config has no sensor with this Node, the change stays
            // in memory only.
            AddMapping = new RelayCommand(() =>
                                              {
                                                  if (!String.IsNullOrEmpty(NewCode) && !String.IsNullOrEmpty(NewAlarm))
                                                  {
                                                      RedMap map = Sensor.Mapping
                                                          .FirstOrDefault
                                                          (m => m.Source == NewCode && m.Destination == NewAlarm);
                                                      if (map == null)
                                                      {
                                                          map = new RedMap()
                                                                    {
                                                                        Source = NewCode,
                                                                        Destination = NewAlarm,
                                                                        Enabled = true,
                                                                    };
                                                          Mapping.Add(map);
                                                          Sensor.Mapping.Add(map);

                                                          RedConfig config = m_state.LoadEventConfig();
                                                          RedSensor sensor =
                                                              config.Sensors.FirstOrDefault
                                                                  (s => s.Node == Sensor.Node);
                                                          if (sensor != null)
                                                          {
                                                              sensor.Mapping.Add(map);
                                                              m_state.SaveEventConfig(config);
                                                          }
                                                      }
                                                  }
                                              });

            // Deletion runs only after the user chooses OK in a confirmation dialog sent through
            // Messenger; the dialog's callback receives the MessageBoxResult.
            DeleteMapping = new RelayCommand<RedMap>((map) =>
            {
                var dlg = new DialogMessage
                        (
                          "Please confirm that you want to delete Mapping?",
                          (res) =>
                          {
                              if (res == MessageBoxResult.OK)
                              {
                                  if (map != null)
                                  {                                      

                                      // These two removals match by reference, in the view list
                                      // and in the edited sensor.
                                      Mapping.Remove(map);
                                      Sensor.Mapping.Remove(map);
                                      RedConfig config = m_state.LoadEventConfig();
                                      RedSensor sensor = config.Sensors.FirstOrDefault(s => s.Node == Sensor.Node);
                                      if (sensor != null)
                                      {
                                          Debug.WriteLine("DeleteMapping() - sensor: " + sensor.Node + ", " + sensor);
                                          // In the stored sensor, the entry is matched by Source
                                          // and Destination rather than by reference.
                                          RedMap old =
                                              sensor.Mapping.FirstOrDefault(
                                                                            m =>
                                                                            m.Source == map.Source &&
                                                                            m.Destination == map.Destination);
                                          if (old != null)
                                          {
                                              Debug.WriteLine("DeleteMapping() - old: " + old.Source + ", " + old.Destination);
                                              sensor.Mapping.Remove(old);
                                              // The panel is then rebound to the stored sensor,
                                              // which replaces the edited object along with any
                                              // unsaved ping-setting text, and the config is
                                              // saved.
                                              Sensor = sensor;
                                              m_state.SaveEventConfig(config);
                                              m_sensor = sensor;
                                              Mapping = new ObservableCollection<RedMap>(m_sensor.Mapping);
                                          }                                          
                                      }
                                  }
                              }
                          })
                              {
                                Button = MessageBoxButton.OKCancel,
                                Caption = "Confirm Delete"
                              };
                Messenger.Default.Send(dlg);
            });            
        }


        private void m_state_OnConfigChanged()
        {            
        }
    }
}
