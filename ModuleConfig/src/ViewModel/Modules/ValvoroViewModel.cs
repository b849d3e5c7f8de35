/*
 * Edits the listener address, port, protocol and sensor list of the event config kept by AppState.
 * Listener settings are saved in two steps. SaveChanges validates the address and port before it
 * reveals the confirm controls, and ConfirmSaveChanges reloads the config, writes the new values,
 * saves and restarts the event service. Adding or deleting a sensor saves at once: each reloads
 * the config, changes its Sensors list, saves, and changes the bound Sensors collection only when
 * the save succeeds. Choosing a sensor type refills the subtype choices through SetSubTypes, and
 * errors and confirmations are sent as DialogMessage objects through the default Messenger.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using Module.Config.Model;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Module.Valvoro.Core;
using System.Text.RegularExpressions;
using Ionic.Zip;

namespace Module.Config.ViewModel.Modules
{
    public class ValvoroViewModel : ViewModelBase
    {
        private AppState m_state;
        /// <summary>
        /// Holds the last loaded config; each command reloads it before changing it, so every write
        /// starts from the stored state.
        /// </summary>
        private RedConfig m_config;
        private string m_display;
        private string m_listenAddress;
        private string m_listenPort;
        private string m_confirmSaveVisibility;
        private string m_saveChangesVisibility;
        /// <summary>
        /// Fixed to the choices "UDP" and "TCP" in the constructor.
        /// </summary>
        private ObservableCollection<string> m_protocolTypes;
        private string m_protocol;
        /// <summary>
        /// A bound copy of the configured sensors, which AddSensor and DeleteSensor keep in step
        /// with the stored list.
        /// </summary>
        private ObservableCollection<RedSensor> m_sensors;
        private string m_newSensorType;
        private string m_newSubType;
        /// <summary>
        /// The number part of a new sensor's node; AddSensor accepts 0 to 999.
        /// </summary>
        private int m_newSensorNode;
        private ObservableCollection<string> m_sensorTypes;
        private ObservableCollection<string> m_subTypes;
        /// <summary>
        /// False when the chosen type has a single subtype, so the subtype picker can be disabled.
        /// </summary>
        private bool m_subTypeEnabled;
        public ObservableCollection<string> ProtocolTypes
        {
            get
            {
                return m_protocolTypes;
            }
            set
            {
                m_protocolTypes = value;
                RaisePropertyChanged("ProtocolTypes");
            }
        }

        public ObservableCollection<string> SensorTypes
        {
            get
            {
                return m_sensorTypes;
            }
            set
            {
                m_sensorTypes = value;
                RaisePropertyChanged("SensorTypes");
            }
        }

        public ObservableCollection<string> SubTypes
        {
            get
            {
                return m_subTypes;
            }
            set
            {
                m_subTypes = value;
                RaisePropertyChanged("SubTypes");
            }
        }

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

        public string ListenAddress
        {
            get
            {
                return m_listenAddress;
            }
            set
            {
                m_listenAddress = value;
                RaisePropertyChanged("ListenAddress");
            }
        }

        public string ListenPort
        {
            get
            {
                return m_listenPort;
            }
            set
            {
                m_listenPort = value;
                RaisePropertyChanged("ListenPort");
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

        public string Protocol
        {
            get
            {
                return m_protocol;
            }
            set
            {
                m_protocol = value;
                RaisePropertyChanged("Protocol");
            }
        }

        public ObservableCollection<RedSensor> Sensors
        {
            get
            {
                return m_sensors;
            }
            set
            {
                var oldValue = m_sensors;
                m_sensors = value;
                RaisePropertyChanged(() => Sensors, oldValue, m_sensors, true);
            }
        }

        public string NewSensorType
        {
            get
            {
                return m_newSensorType;
            }
            set
            {
                m_newSensorType = value;
                RaisePropertyChanged("NewSensorType");
                // Every change of type refills SubTypes, so SubTypes must already exist before
                // this setter first runs.
                SetSubTypes();
            }
        }

        public string NewSubType
        {
            get
            {
                return m_newSubType;
            }
            set
            {
                m_newSubType = value;
                RaisePropertyChanged("NewSubType");
            }
        }

        public bool SubTypeEnabled
        {
            get
            {
                return m_subTypeEnabled;
            }
            set
            {
                m_subTypeEnabled = value;
                RaisePropertyChanged("SubTypeEnabled");
            }
        }

        public int NewSensorNode
        {
            get
            {
                return m_newSensorNode;
            }
            set
            {
                m_newSensorNode = value;
                RaisePropertyChanged("NewSensorNode");
            }
        }

        public RelayCommand SaveChanges  { get; set; }
        public RelayCommand ConfirmSaveChanges  { get; set; }
        public RelayCommand CancelSaveChanges  { get; set; }
        public RelayCommand AddSensor { get; set; }
        public RelayCommand<RedSensor> DeleteSensor { get; set; }

        public ValvoroViewModel(AppState state)
        {
            m_state = state;
            // The handler is empty, so config changes raised by AppState do not refresh this view.
            m_state.OnConfigChanged += new Action(m_state_OnConfigChanged);
            Display = "Valvoro Sensors";
            ConfirmSaveVisibility = "Collapsed";
            SaveChangesVisibility = "Visible";

            m_config = m_state.LoadEventConfig();
            if(!String.IsNullOrEmpty(m_config.BindIPAndPort))
            {
                var colonSplit = m_config.BindIPAndPort.Split(':');
                if (colonSplit.Length == 2)
                {
                    ListenAddress = colonSplit[0];
                    ListenPort = colonSplit[1];
                }
                else
                {
                    ListenAddress = colonSplit[0];
                }
            }
            // Falls back to "UDP" when no protocol is stored.
            if(!String.IsNullOrEmpty(m_config.Protocol))
            {
                Protocol = m_config.Protocol;
            }
            else     
            {
                Protocol = "UDP";
            }
            ProtocolTypes = new ObservableCollection<string> { "UDP", "TCP" };

            SensorTypes = new ObservableCollection<string>();
            // The type list follows the order of the values in RedSensorNames.Values.
            foreach (var value in RedSensorNames.Values.Values)
            {
                SensorTypes.Add(value);
            }

            // Created here because setting NewSensorType below calls SetSubTypes, which clears and
            // refills this list.
            SubTypes = new ObservableCollection<string> { RedSensorSubNames.Values[RedSensorSubType.REC] };
            // Copies the stored sensors into a new collection, so later changes to
            // m_config.Sensors do not show up here on their own.
            Sensors = new ObservableCollection<RedSensor>(m_config.Sensors);

            // First throws if RedSensorNames.Values is empty.
            NewSensorType = SensorTypes.First();
            // Set after the type, so it overrides whatever SetSubTypes chose for the first type.
            SubTypeEnabled = false;

            // First step of saving: it validates the inputs and reveals the confirm controls only
            // when both pass.
            SaveChanges = new RelayCommand(new Action(() =>
                {
                    ConfirmSaveVisibility = "Collapsed";
                    SaveChangesVisibility = "Visible";

                    // On a bad address or port a message is sent and the Save control stays
                    // visible.
                    if (!ValidateIPAddress(ListenAddress))
                    {
                        var msg = new DialogMessage("Listen Address has incorrect format", null)
                        {
                            Button = MessageBoxButton.OK,
                            Caption = "Saving Sensor Configuration",
                        };
                        Messenger.Default.Send(msg);
                        return;
                    }
                    if (!ValidatePort(ListenPort))
                    {
                        var msg = new DialogMessage("Incorrect value for Listen Port", null)
                            {
                                Button = MessageBoxButton.OK,
                                Caption = "Saving Sensor Configuration",
                            };
                        Messenger.Default.Send(msg);
                        return;
                    }

                    SaveChangesVisibility = "Collapsed";
                    ConfirmSaveVisibility = "Visible";

                }));

            ConfirmSaveChanges = new RelayCommand(new Action(() =>
                {
                    SaveChangesVisibility = "Visible";
                    ConfirmSaveVisibility = "Collapsed";
                    m_config = m_state.LoadEventConfig();
                    m_config.BindIPAndPort = string.Format("{0}:{1}", ListenAddress, ListenPort);
                    m_config.Protocol = Protocol;

                    var saved = m_state.SaveEventConfig(m_config);
                    DialogHelpers
                        .SaveConfigMessage(saved);

                    // Restarts the event service whether or not the save succeeded.
                    ValvoroEventServiceMonitor.Restart();
                }));

            CancelSaveChanges = new RelayCommand(new Action(() =>
                {
                    SaveChangesVisibility = "Visible";
                    ConfirmSaveVisibility = "Collapsed";
                }));

            AddSensor = new RelayCommand(new Action(() =>
                {
                    // Rejects node numbers outside 0 to 999, such as -1 or 1000, before anything
                    // is loaded.
                    if (m_newSensorNode < 0 || m_newSensorNode > 999)
                    {
                        var msg = new DialogMessage("Incorrect value for Sensor Node", null)
                        {
                            Button = MessageBoxButton.OK,
                            Caption = "Adding Sensor",
                        };
                        Messenger.Default.Send(msg);
                        return;
                    }

                    // Maps the chosen display names back to their keys; when no name matches,
                    // FirstOrDefault returns a default pair and its Key is the key type's default.
                    var newType = RedSensorNames.Values.FirstOrDefault(x => x.Value == m_newSensorType).Key;
                    var newSubType = RedSensorSubNames.Values.FirstOrDefault(x => x.Value == m_newSubType).Key;
                    // The node id is the type key followed by the node number padded to three
                    // digits, so a key K and node 7 give "K007".
                    var node = string.Format("{0}{1:000}", newType, m_newSensorNode);

                    m_config = m_state.LoadEventConfig();

                    // The duplicate check compares node strings against the freshly loaded stored
                    // list, not the shown collection.
                    var sensor = m_config.Sensors.FirstOrDefault(s => s.Node == node);
                    if(sensor == null)
                    {
                        sensor = new RedSensor { Type = newType, SubType = newSubType, Node = node, Description = "", Address = "" };
                        m_config.Sensors.Add(sensor);
                        var result = m_state.SaveEventConfig(m_config);
                        // Only a stored sensor is shown; a failed save is reported instead.
                        if (result)
                            Sensors.Add(sensor);
                        else
                            DialogHelpers.SaveConfigMessage(false);
                    }
                    else
                    {
                        var msg = new DialogMessage("You can not add the same sensor twice.", null)
                        {
                            Button = MessageBoxButton.OK,
                            Caption = "Adding Sensor",
                        };
                        Messenger.Default.Send(msg);
                        return;
                    }
                }));

            DeleteSensor = new RelayCommand<RedSensor>((sens) =>
                {
                    // The deletion runs in the dialog callback, and only when the user answers OK.
                    var msg = new DialogMessage( 
                        String.Format("Please confirm that you want to delete sensor {0}?", sens.Node),
                        (res) =>
                        {
                            if (res == MessageBoxResult.OK)
                            {
                                m_config = m_state.LoadEventConfig();
                                // RemoveAll drops every stored sensor whose node matches, even if
                                // there is more than one.
                                m_config.Sensors.RemoveAll(x => x.Node == sens.Node);
                                var save = m_state.SaveEventConfig(m_config);
                                // The shown list is updated by reference, so only that exact
                                // object leaves the view, and only once the removal is stored.
                                if (save)
                                    Sensors.Remove(sens);
                                else
                                    DialogHelpers.SaveConfigMessage(false);
                            }
                        })
                        {
                            Button = MessageBoxButton.OKCancel,
                            Caption = "Confirm Delete",
                        };
                    Messenger.Default.Send(msg);
                });
        }
 
        private void m_state_OnConfigChanged()
        {
        }

        /// <summary>
        /// Returns false for null or empty text; otherwise the trimmed text must be four
        /// dot-separated numbers from 0 to 255.
        /// </summary>
        private bool ValidateIPAddress(string addr)
        {
            if (String.IsNullOrEmpty(addr))
            {
                return false;
            }

            string strMatchIP = @"^\s*(?:(?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.){3}(?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\s*$";
            addr = addr.Trim();
            if (Regex.Matches(addr, strMatchIP).Count == 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns false for null or empty text; otherwise the trimmed text must parse as an Int32
        /// within the allowed range.
        /// </summary>
        private bool ValidatePort(string port)
        {
            if (String.IsNullOrEmpty(port))
            {
                return false;
            }

            int val;
            // Non-numeric text such as "50a0" fails the parse, and "65536" fails the range check.
            var gotInt = Int32.TryParse(ListenPort.Trim(), out val);
            // Port 0 is accepted; the upper limit is the largest TCP and UDP port.
            if (!gotInt || val < 0 || val > System.Net.IPEndPoint.MaxPort)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Clears the subtype choices, then refills them for the two known type names.
        /// </summary>
        private void SetSubTypes()
        {
            SubTypes.Clear();
            switch (NewSensorType)
            {
                // "REDSCAN" has one subtype, which is selected, and the picker is disabled.
                case "REDSCAN":
                    SubTypes.Add(RedSensorSubNames.Values[RedSensorSubType.REC]);
                    NewSubType = RedSensorSubNames.Values[RedSensorSubType.REC];
                    SubTypeEnabled = false;
                    break;
                // "PIE-1" offers four subtypes, selects the first one, and enables the picker.
                case "PIE-1":
                    SubTypes.Add(RedSensorSubNames.Values[RedSensorSubType.SIP]);
                    SubTypes.Add(RedSensorSubNames.Values[RedSensorSubType.FD]);
                    SubTypes.Add(RedSensorSubNames.Values[RedSensorSubType.RBM]);
                    SubTypes.Add(RedSensorSubNames.Values[RedSensorSubType.TAMP]);
                    NewSubType = RedSensorSubNames.Values[RedSensorSubType.SIP];
                    SubTypeEnabled = true;
                    break;
                // Any other type leaves the list empty and keeps the previous NewSubType and
                // SubTypeEnabled.
                default:
                    break;
            }
        }
        
    }
}
