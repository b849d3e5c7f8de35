using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Pridavan.Base.Networking;
using Pridavan.Base.Logging;
using Module.Interface;
using Pridavan.Base.Core;
using System.Xml.Serialization;

namespace Module.Valvoro.Core
{
    /// <summary>
    /// One configured sensor. It remembers the last message so that it raises events only for codes
    /// that are new.
    /// </summary>
    public class RedSensor
    {
        #region Members

        #region CLASS MEMBERS

        private List<RedMap> m_mapping;

        private SafeLock SyncRoot { get { return m_lock; } }
        private SafeLock m_lock = new SafeLock();

        /// <summary>
        /// Only the previous message is kept. A code that disappears and then returns is raised
        /// again.
        /// </summary>
        private RedEvent m_lastEvent = null;

        System.Timers.Timer m_pingTimer = new System.Timers.Timer();
        int m_pingRetryAttempts = 0;

        private Action<ModuleEvent> m_onRaiseEvent;
        /// <summary>
        /// Handlers run on whichever thread delivered the message or fired the ping timer.
        /// </summary>
        public event Action<ModuleEvent> OnRaiseEvent
        {
            add
            {
                m_onRaiseEvent += value;
            }
            remove
            {
                m_onRaiseEvent -= value;
            }
        }
        #endregion

        #region CONFIG MEMBERS

        // Type=PIE,SubType=SIP
        //
        public RedSensorType Type { get; set; }

        // Type=PIE,SubType=SIP
        //
        public RedSensorSubType SubType { get; set; }

        // Node=010101 (00 to 99, 01 to 99, 0 to 9)
        //
        public string Node { get; set; }

        // Normalized human description
        //
        public string Description { get; set; }

        // Address=10.40.30.81
        //
        public string Address { get; set; }

        public PingSettings PingSettings { get; set; }

        public List<RedMap> Mapping
        {
            get
            {
                return m_mapping;
            }
            set
            {
                m_mapping = value;
            }
        }

        #endregion

        #endregion

        #region Constructors

        public RedSensor()
        {
            LOG.DEBUG("RedSensor-constructor()");
            m_mapping = new List<RedMap>();
            PingSettings = new PingSettings();
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Enabled is left false, so ReceiveEvent ignores a mapping added here until it is enabled.
        /// </summary>
        public void RegisterMapping(string src, string dest)
        {
            m_mapping.Add(new RedMap() { Source = src, Destination = dest });
        }

        public void ReceiveEvent(RedEvent evt)
        {
            // Parsing uses this sensor's Type and SubType, because the same text can mean
            // different codes on different sensors.
            evt.ParseRedEvent(Type, SubType);
            LOG.DEBUG("RedSensor-ReceiveEvent() - " + Type + "/" + SubType + " rawEvent=" + evt.RawEvent + "; evt=" + evt.ToString() + "; lastEvent=" + (m_lastEvent == null ? "" : m_lastEvent.ToString()) + ";");

            // Compare the current event to the previous event 
            // to see which codes are new.
            //
            // Only new things are important.  Most of the time
            // the event is a repeat of the last event and 
            // we should completely ingore it.
            //
            foreach (string cur in evt.Codes)
            {
                bool found = false;

                if (m_lastEvent != null)
                {
                    foreach (string comp in m_lastEvent.Codes)
                    {
                        // every code that is found in the last event is
                        // ignored.
                        //
                        if (comp == cur)
                        {
                            // code is found in last event - so ignore it.
                            //
                            found = true;
                            break;
                        }
                    }
                }

                // if the current code was not in the last event - fire it
                //
                if (!found)
                {
                    // Fire code.
                    //
                    string humanName = SensorCodeLut.GetHumanName(Type, SubType, cur);

                    // Codes with no enabled mapping are still logged by RaiseEvents, as "None".
                    List<RedMap> maps = m_mapping.Where(m => m.Source == humanName && m.Enabled == true)
                                                      .ToList<RedMap>();

                    RaiseEvents(humanName, maps, evt.Address);
                }
            }

            // This is replaced even when nothing was raised, so the next message is compared only
            // against this one.
            m_lastEvent = evt;
        }

        /// <summary>
        /// Logs once and then raises one ModuleEvent for each map. The source name and the address
        /// the message came from are used only in the log.
        /// </summary>
        private void RaiseEvents(string source, List<RedMap> maps, string incommingAddress)
        {
            List<string> alarms_list = new List<string>();
            maps.ForEach(x => alarms_list.Add(x.Destination));

            string alarms = String.Join(", ", alarms_list.ToArray());
            alarms = (alarms.Trim() == "") ? "None" : alarms;

            LOG.INFO("[EVENT] Receive R.E.C=={0}, {1}, Src Addr=={2}, Alarms=={3}", Node, source, incommingAddress, alarms);

            foreach (var map in maps)
            {
                // activate an event
                //
                var evt = new ModuleEvent()
                {
                    Event = map.Destination,
                    Timestamp = DateTime.UtcNow,
                    Description = String.Format("Clear Set destined for {0}", map.Destination)
                };

                if (m_onRaiseEvent != null)
                {
                    m_onRaiseEvent(evt);
                }
            }
        }

        /// <summary>
        /// A timer handler. With AutoReset false, each run schedules the next one only while the
        /// settings stay valid. If they become invalid, pinging stops until the timer is started
        /// again.
        /// </summary>
        public void PingCheck(object source, System.Timers.ElapsedEventArgs e)
        {
            // Only run the ping check if everything is enabled and
            // has valid values.
            //
            if (this.PingSettings.Enabled
                && this.PingSettings.SendingInterval > 0
                && this.PingSettings.RetryCount > 0
                && !string.IsNullOrEmpty(this.PingSettings.Destination))
            {
                using System.Net.NetworkInformation.Ping ping = new System.Net.NetworkInformation.Ping();
                string data = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa"; // 32 bytes
                byte[] buffer = Encoding.ASCII.GetBytes(data);

                // The ping times out after four seconds.
                //
                System.Net.NetworkInformation.PingReply reply = ping.Send(this.Address, 4000, buffer);

                LOG.DEBUG("PingCheck() - Node={0}, m_pingRetryAttempts={1}, reply={2}", Node, m_pingRetryAttempts, reply.Status);

                // Retry enabled? Try again :)
                //
                if (reply.Status != System.Net.NetworkInformation.IPStatus.Success
                    && m_pingRetryAttempts < this.PingSettings.RetryCount - 1)
                {
                    m_pingRetryAttempts++;
                }
                else
                {
                    // If the ping failed, we have to do something about it :)
                    //
                    if (reply.Status != System.Net.NetworkInformation.IPStatus.Success)
                    {
                        // We just had a failure. If that failure wasn't due to one of our
                        // ping retries, then reset ping retry count.
                        //
                        m_pingRetryAttempts = 0;

                        List<RedMap> maps = new List<RedMap>();

                        RedMap map = new RedMap();
                        map.Source = "Ping Check";
                        map.Destination = this.PingSettings.Destination;

                        maps.Add(map);
                        
                        // The map is built here rather than taken from Mapping, so Enabled is not
                        // checked.
                        RaiseEvents("Ping Check", maps, this.Address);
                    }
                    else
                    {
                        // Reset retries for the next ping round
                        //
                        m_pingRetryAttempts = 0;
                    }
                }

                // Reset and restart the timer for the next round.
                //
                m_pingTimer.Elapsed -= new System.Timers.ElapsedEventHandler(PingCheck);
                m_pingTimer.Elapsed += new System.Timers.ElapsedEventHandler(PingCheck);
                // The setting is in seconds. For example, the default of 10 gives 10000 ms.
                m_pingTimer.Interval = this.PingSettings.SendingInterval * 1000;
                m_pingTimer.AutoReset = false;
                m_pingTimer.Start();
            }
        }
        #endregion
    }
}
