/*
 * Starts the Avigilon SDK with recorder auto-discovery, logs into the recorder whose name matches
 * the configured one, and keeps that recorder's alarms in a dictionary keyed by alarm name. The
 * constructor blocks up to ten seconds for that recorder to report ready, then records the names
 * of all discovered recorders. The SDK's alarm add and remove events update the dictionary and
 * push a sorted name list through OnAlarmsChanged. LoginToDifferentNvr switches to another
 * recorder by name, and Dispose logs out and releases the SDK instance.
 */
namespace Module.Config.Model
{
    using Pridavan.Base.Logging;
    using Module.AvigilonService;
    using AvigilonDotNet;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Diagnostics;
    using System.Linq;
    using System.Threading;

    public class AvigilonNvrServiceMonitor : IDisposable
    {
        /// <summary>
        /// Each call receives a newly built sorted copy of the names, so changing that collection
        /// does not touch the dictionary.
        /// </summary>
        public event Action<ObservableCollection<string>> OnAlarmsChanged;

        private IAvigilonControlCenter m_acc;
        private INvr m_nvr;
        /// <summary>
        /// Keyed by alarm name; of alarms that share a name, the first one seen is kept.
        /// </summary>
        private Dictionary<string, IAlarm> m_alarms;
        private AvigilonConfig m_config;

        /// <summary>
        /// Set only by m_nvr_NvrReady(true); it lets the constructor wait until the configured
        /// recorder has logged in and reported ready.
        /// </summary>
        private ManualResetEventSlim m_waitNvr;
        private CancellationTokenSource m_waitCancel;

        #region constructor

        public AvigilonNvrServiceMonitor(AvigilonConfig config)
        {
            this.m_config = config;

            this.m_alarms = new Dictionary<string, IAlarm>();

            try
            {
                var initParams = new SdkInitParams(5, 0);
                initParams.AutoDiscoverNvrs = true;
                initParams.ServiceMode = true;
                var sdk = new AvigilonSdk();
                m_acc = sdk.CreateInstance(initParams);
                m_waitNvr = new ManualResetEventSlim();
                m_waitCancel = new CancellationTokenSource();


                // Subscribed before the wait so that recorders discovered during it reach
                // m_acc_NvrListAdd, which performs the login that leads to NvrReady.
                m_acc.NvrListAdd += new AvigilonDotNet.UuidHandler(m_acc_NvrListAdd);

                // Returns after 10000 ms even if no matching recorder became ready; the result
                // isn't checked, so construction carries on either way.
                m_waitNvr.Wait(10000, m_waitCancel.Token);

                try
                {
                    // Collects every recorder discovered so far, whether or not it matched the
                    // configured name.
                    m_acc.Nvrs.ForEach(x => this.NvrNames.Add(x.Name));
                    if (NvrNames.Count == 0)
                    {
                        // Thrown only to send the empty case to the catch below, which logs that
                        // no recorder was detected.
                        throw new ArgumentNullException("");
                    }

                    LOG.INFO("AvigilonNvrMonitor has logged into Avigilon NVR");
                }
                catch
                {
                    LOG.INFO("No Avigilon NVR was auto detected");
                }
            }
            catch
            {
                // Construction never throws; every failure is only logged, leaving an object that
                // may have no SDK instance or recorder.
                LOG.INFO("Failed to initialize Avigilon Control Center");
            }
        }

        #endregion



        #region public methods

        public ObservableCollection<string> Alarms
        {
            get
            {
                // Keys are copied, sorted with the default string comparer and added in order; for
                // example, keys "Gate" and "Door" come out as "Door", "Gate".
                var alarms = new ObservableCollection<string>();

                List<string> keys = m_alarms.Keys.ToList();
                keys.Sort();
                keys.ForEach(x => alarms.Add(x));

                return alarms;
            }
        }

        /// <summary>
        /// Filled once by the constructor and not updated when more recorders are discovered later.
        /// </summary>
        public List<string> NvrNames = new List<string>();

        /// <summary>
        /// Logs out of the current recorder, scans the SDK's recorders for an exact, case-sensitive
        /// name match and logs in. Any failure, whether a wrong name or a failed login, reaches the
        /// caller as one exception with a fixed message.
        /// </summary>
        public void LoginToDifferentNvr(AvigilonConfig config)
        {
            // The old recorder's handlers are detached, so they don't stack up on a later login.
            if (m_nvr != null)
            {
                m_nvr.Logout();
                m_nvr.AlarmAdd -= m_nvr_AlarmAdd;
                m_nvr.AlarmRemove -= m_nvr_AlarmRemove;
                m_nvr.NvrReady -= m_nvr_NvrReady;
            }

            try
            {
                // nvrChecked separates an empty recorder list from a name that matched nothing:
                // with no recorders at all nothing is thrown and m_config is still replaced.
                var nvrChecked = false;
                var nvrFound = false;
                foreach (var nvr in m_acc.Nvrs)
                {
                    nvrChecked = true;
                    if (nvr.Name == config.NvrName)
                    {
                        m_nvr = nvr;

                        String password;
                        if (config.Password != null)
                        {
                            // The stored password is Base64 text of UTF-8 bytes; a null password
                            // becomes an empty one.
                            var bytes = System.Convert.FromBase64String(config.Password);
                            password = System.Text.Encoding.UTF8.GetString(bytes);
                        }
                        else
                            password = "";

                        var loginResult = m_nvr.Login(config.Username, password);
                        if (loginResult != LoginResult.Successful)
                        {
                            throw new Exception("Failed to log in to NVR!");
                        }

                        Debug.WriteLine("LoginToDifferentNvr() " + nvr.Name);
                        // Events are subscribed before the initial fill below, so alarms added on
                        // the recorder afterwards arrive through m_nvr_AlarmAdd.
                        m_nvr.AlarmAdd += new AvigilonDotNet.UuidHandler(m_nvr_AlarmAdd);
                        m_nvr.AlarmRemove += new AvigilonDotNet.UuidHandler(m_nvr_AlarmRemove);
                        m_nvr.NvrReady += new AvigilonDotNet.BoolHandler(m_nvr_NvrReady);

                        // This gets called only one time right after login. New alarms will come in as they are added
                        // on the NVR. (AlarmAdd event will be fired.)
                        FillAlarms();

                        nvrFound = true;
                        break;
                    }
                }
                if (nvrChecked && !nvrFound)
                    throw new Exception("Invalid NVR Name.\n");
            }
            catch (Exception ex)
            {
                LOG.INFO("Cant loginto new NVR", ex);
                // The underlying exception is logged but not passed on; the caller sees only this
                // message.
                throw new Exception("Invalid NVR Name (Relay).\n");
            }

            // Reached only after a successful login or when no recorders exist, since every other
            // path throws.
            m_config = config;
        }
        #endregion

        #region private event handlers

        /// <summary>
        /// Runs once for each recorder the SDK discovers and acts only on the one named in
        /// m_config. A failed login here is only logged, unlike in LoginToDifferentNvr, and
        /// m_waitNvr stays unset unless NvrReady reports true.
        /// </summary>
        private void m_acc_NvrListAdd(string uuid)
        {
            var nvr = m_acc.GetNvr(uuid);
            if (nvr != null && nvr.Name == m_config.NvrName)
            {
                m_nvr = nvr;

                m_nvr.AlarmAdd += new AvigilonDotNet.UuidHandler(m_nvr_AlarmAdd);
                m_nvr.AlarmRemove += new AvigilonDotNet.UuidHandler(m_nvr_AlarmRemove);
                m_nvr.NvrReady += new AvigilonDotNet.BoolHandler(m_nvr_NvrReady);

                String password;
                if (m_config.Password != null)
                {
                    var bytes = System.Convert.FromBase64String(m_config.Password);
                    password = System.Text.Encoding.UTF8.GetString(bytes);
                }
                else
                    password = "";

                var loginResult = m_nvr.Login(m_config.Username, password);
                if (loginResult != LoginResult.Successful)
                {
                    LOG.INFO(@"Failed to log in to the Avigilon Server. Please confirm Site Name, Username and Password on the Avigilon NVR tab.");
                }
            }
        }

        /// <summary>
        /// Rebuilds the dictionary from the current recorder's alarm list; of alarms that share a
        /// name, the first one seen is kept, as in m_nvr_AlarmAdd.
        /// </summary>
        private void FillAlarms()
        {
            this.m_alarms.Clear();
            foreach (var alarm in m_nvr.Alarms)
            {
                if (!m_alarms.ContainsKey(alarm.Name))
                    m_alarms.Add(alarm.Name, alarm);
            }
        }

        // nvrReady after login
        private void m_nvr_NvrReady(bool value)
        {
            // Only true releases the constructor's wait; false is ignored.
            if (value)
            {
                m_waitNvr.Set();
            }
        }

        // this event fires off each time an alarm is added to the NVR ; again one iteration per AlarmAdd event firing

        private void m_nvr_AlarmAdd(string uuid)
        {
            Console.WriteLine("m_nvr_AlarmAdd()1 " + uuid);
            try
            {
                var alarm = m_nvr.GetAlarmById(uuid);
                // An alarm whose name is already held is ignored and raises no event, so the
                // dictionary keeps the first alarm seen for each name.
                if (m_alarms.Count == 0 || !m_alarms.ContainsKey(alarm.Name))
                {
                    m_alarms.Add(alarm.Name, alarm);
                    if (OnAlarmsChanged != null) OnAlarmsChanged(this.Alarms);
                }
            }
            catch (Exception ex)
            {
                LOG.ERROR("AlarmAdd", ex);
            }
        }


        private void m_nvr_AlarmRemove(string uuid)
        {
            Console.WriteLine("m_nvr_AlarmRemove " + uuid);
            try
            {
                // Removal rebuilds the dictionary from the recorder's full alarm list instead of
                // deleting one entry, because entries are keyed by name and the event supplies
                // only a uuid.
                FillAlarms();
                // Raised after every rebuild, even when the resulting list is unchanged.
                if (OnAlarmsChanged != null) OnAlarmsChanged(this.Alarms);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("AlarmRemove error " + uuid);
                LOG.ERROR("AlarmRemove " + uuid, ex);
            }
        }

        #endregion

        #region IDisposable interface

        public void Dispose()
        {
            // Null when creating the SDK instance failed in the constructor.
            if (m_waitCancel != null)
            {
                m_waitCancel.Cancel(false);
            }

            if (m_nvr != null)
            {
                m_nvr.Logout();
            }

            if (m_acc != null)
            {
                // Errors from SDK disposal are swallowed and m_acc is cleared either way, so a
                // second Dispose skips this block.
                try { m_acc.Dispose(); }
                catch { }
                finally { m_acc = null; }
            }
        }
        #endregion
    }
}
