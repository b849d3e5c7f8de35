/*
 * Links module events to alarms on one Avigilon NVR. Initialise loads the config and creates an
 * SDK instance that auto-discovers NVRs in service mode. It then subscribes to the NVR list and
 * blocks for up to ten seconds until the NVR whose name matches the config has been logged into
 * and reports ready. That NVR's alarm add and remove callbacks keep a dictionary keyed by alarm
 * name and raise OnStateChanged on each change, and HandleEvent and GetEvents read the same
 * dictionary. Shutdown cancels any pending wait, logs out of the NVR and disposes the SDK
 * instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using AvigilonDotNet;
using Pridavan.Base.Logging;
using Module.Interface;

namespace Module.AvigilonService
{
    //===========================================================================================
    // AvigilonService
    //===========================================================================================
    public class AvigilonService : IEventService
    {
        private const string SERVICE_ID = "{5B23B5B3-E29C-4685-B0E6-02E24EDBD2F4}";
        private const string SERVICE_NAME = "Avigilon Control Center Alarm Service";
        private const string SERVICE_DESC = "Service to relay alarms in to ACC";

        //
        // Private vars
        //
        private bool m_initialised = false;
        private string m_configFile;
        private AvigilonConfig m_config;
        /// <summary>
        /// Set by the NVR ready callback to release the wait at the end of Initialise.
        /// </summary>
        private ManualResetEventSlim m_waitNvr;
        private CancellationTokenSource m_waitCancel;
        private IAvigilonControlCenter m_acc;
        private INvr m_nvr;
        /// <summary>
        /// Alarms of the selected NVR keyed by alarm name, so module event names are matched
        /// against alarm names rather than alarm ids.
        /// </summary>
        private Dictionary<string, IAlarm> m_alarms;

        //
        // Events
        //
        public event Action<IEventService, ModuleAction> OnModuleAction
        {
            add { m_onModuleAction += value; }
            remove { m_onModuleAction -= value; }
        }
        private Action<IEventService, ModuleAction> m_onModuleAction;
        
        public event Action<IEventService> OnStateChanged
        {
            add { m_onStateChanged += value; }
            remove { m_onStateChanged -= value; }
        }
        private Action<IEventService> m_onStateChanged;

        //
        // Properties
        //
        public string Identifier
        {
            get { return SERVICE_ID; }
        }

        public string Name
        {
            get { return SERVICE_NAME; }
        }

        public string Description
        {
            get { return SERVICE_DESC; }
        }

        //
        // Methods
        //
        public void Initialise(Dictionary<string, object> settings)
        {
            if (m_initialised) 
            {
                // already initialised. ignore.
                return;
            }

            //
            // Load and save default config
            //
            m_alarms = new Dictionary<string, IAlarm>();
            try
            {
                // Indexing throws when the settings lack ConfigDirectory; like any failure in this
                // block, it is logged and rethrown wrapped in a new exception. The file name comes
                // from a throwaway config instance.
                m_configFile = Path.Combine(settings["ConfigDirectory"] as string, (new AvigilonConfig()).ConfigFile);
                m_config = ModuleConfig.Load<AvigilonConfig>(m_configFile);
                
                SdkInitParams init = new SdkInitParams(5, 0);
                init.AutoDiscoverNvrs = true;
                init.ServiceMode = true;

                AvigilonSdk sdk = new AvigilonSdk();
                m_acc = sdk.CreateInstance(init);
                m_waitNvr = new ManualResetEventSlim();
                m_waitCancel = new CancellationTokenSource();
                m_acc.NvrListAdd += m_acc_NvrListAdd;

                // The return value is not checked, so after ten seconds initialisation completes
                // even if no matching NVR became ready. A cancellation from Shutdown throws
                // OperationCanceledException, which the catch below wraps.
                m_waitNvr.Wait(10000, m_waitCancel.Token);
                m_initialised = true;
            }
            catch (Exception ex)
            {
                LOG.ERROR("Failed to initialize Avigilon Control Center");
                throw new Exception("Failed to initialize Avigilon Control Center: ", ex);
            }
        }

        private void SignalStateChange()
        {
            if (m_onStateChanged != null)
                m_onStateChanged(this);
        }

        /// <summary>
        /// Runs for each discovered NVR. Only the one whose name equals the configured NvrName is
        /// kept, and its alarm and ready handlers are attached before the login.
        /// </summary>
        void m_acc_NvrListAdd(string uuid)
        {
            var nvr = m_acc.GetNvr(uuid);
            if (nvr != null)
            {
                if(nvr.Name == m_config.NvrName)
                { 
                    m_nvr = nvr;
                    m_nvr.AlarmAdd += m_nvr_AlarmAdd;
                    m_nvr.AlarmRemove += m_nvr_AlarmRemove;
                    m_nvr.NvrReady += m_nvr_NvrReady;

                    string password;
                    // The stored password is Base64-encoded UTF-8 text; FromBase64String throws
                    // FormatException on anything else.
                    if (m_config.Password != null)
                    {
                        var bytes = Convert.FromBase64String(m_config.Password);
                        password = Encoding.UTF8.GetString(bytes);
                    }
                    else
                    {
                        password = "";
                    }
                
                    // Any result other than Successful is logged and raised as an exception from
                    // this callback.
                    var result = m_nvr.Login(m_config.Username, password);
                    if (result != LoginResult.Successful)
                    {
                        LOG.ERROR("Failed to log into the Avigilon Server. Please confirm Site Name, Username and Password on the Avigilon NVR tab.");
                        throw new Exception("Failed to log in to NVR!");
                    }
                }
            }
        }

        void m_nvr_NvrReady(bool value)
        {
            // Only a true readiness value releases Initialise; false is ignored.
            if (value)
            {
                m_waitNvr.Set();
            }
        }

        void m_nvr_AlarmAdd(string uuid)
        {
            var alarm = m_nvr.GetAlarmById(uuid);
             
            // Because alarms are keyed by name, a second alarm whose name is already tracked is
            // ignored and raises no state change.
            if (m_alarms.Count == 0 || !m_alarms.ContainsKey(alarm.Name))
            {
                m_alarms.Add(alarm.Name, alarm);
                SignalStateChange();
            }
        }

        void m_nvr_AlarmRemove(string uuid)
        {
            // The alarm is looked up again by id, and whichever tracked entry shares its name is
            // dropped.
            var alarm = m_nvr.GetAlarmById(uuid);

            if (m_alarms.Count > 0 && (m_alarms.ContainsKey(alarm.Name)))
            {
                m_alarms.Remove(alarm.Name);
                SignalStateChange();
            }
        }

        /// <summary>
        /// Returns true only when the event name matches a tracked alarm name, and triggers that
        /// alarm with the event description.
        /// </summary>
        public bool HandleEvent(ModuleEvent evt)
        {
            if (m_alarms.ContainsKey(evt.Event))
            {
                IAlarm alarm = m_alarms[evt.Event];
                alarm.TriggerAlarm(evt.Description);
                return true;
            }

            return false;
        }

        public void Shutdown()
        {
            // Cancels the wait first so a Shutdown that comes while Initialise is still waiting
            // ends that wait. The source is null when Initialise failed before creating it.
            if (m_waitCancel != null)
                m_waitCancel.Cancel(false);
            if (m_nvr != null)
                m_nvr.Logout();
            if (m_acc != null)
            {
                // Errors from Dispose are swallowed and the reference is cleared either way, so a
                // repeated Shutdown skips disposal.
                try
                {
                    m_acc.Dispose();
                }
                catch { }
                finally
                {
                    m_acc = null;
                }
            }
        }

        public List<string> GetActions()
        {
            // No actions are offered; the list is always empty.
            return new List<string>();
        }

        public List<string> GetEvents()
        {
            // The event names this service answers to are the names of the alarms it currently
            // tracks.
            return m_alarms.Values.Select(a => a.Name).ToList();
        }
    }
}
