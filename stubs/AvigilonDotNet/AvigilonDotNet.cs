/*
 * Stand-in for the recorder maker's SDK, AvigilonDotNet, which can't be had here. A recorder is a
 * device, so this plays one: the recorders that it "discovers" (name, user name, password and
 * alarm names) are read from AvigilonDotNet.Nvrs.xml beside this assembly, and each alarm that is
 * triggered appends a line (recorder, alarm, text, tab-separated) to AvigilonDotNet.Record.txt
 * beside that file. Only the members that the alarm service and the configuration utility call are
 * here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace AvigilonDotNet
{
    public delegate void UuidHandler(string uuid);
    public delegate void BoolHandler(bool value);

    public enum LoginResult
    {
        Successful,
        Failed
    }

    public class SdkInitParams
    {
        public SdkInitParams(int majorVersion, int minorVersion)
        {
            MajorVersion = majorVersion;
            MinorVersion = minorVersion;
        }

        public int MajorVersion { get; private set; }
        public int MinorVersion { get; private set; }
        public bool AutoDiscoverNvrs { get; set; }
        public bool ServiceMode { get; set; }
    }

    public interface IAlarm
    {
        string Name { get; }
        void TriggerAlarm(string text);
    }

    public interface INvr
    {
        event UuidHandler AlarmAdd;
        event UuidHandler AlarmRemove;
        event BoolHandler NvrReady;
        string Name { get; }
        List<IAlarm> Alarms { get; }
        LoginResult Login(string username, string password);
        void Logout();
        IAlarm GetAlarmById(string uuid);
    }

    public interface IAvigilonControlCenter : IDisposable
    {
        event UuidHandler NvrListAdd;
        List<INvr> Nvrs { get; }
        INvr GetNvr(string uuid);
    }

    public class AvigilonSdk
    {
        public const string NvrFile = "AvigilonDotNet.Nvrs.xml";
        public const string RecordFile = "AvigilonDotNet.Record.txt";

        public IAvigilonControlCenter CreateInstance(SdkInitParams initParams)
        {
            string folder = Path.GetDirectoryName(typeof(AvigilonSdk).Assembly.Location);
            return new ControlCenter(initParams, Path.Combine(folder, NvrFile), Path.Combine(folder, RecordFile));
        }
    }

    internal class ControlCenter : IAvigilonControlCenter
    {
        private readonly SdkInitParams m_params;
        private readonly Dictionary<string, Nvr> m_nvrs = new Dictionary<string, Nvr>();

        public ControlCenter(SdkInitParams initParams, string nvrFile, string recordFile)
        {
            m_params = initParams;
            if (!File.Exists(nvrFile))
                return;

            foreach (XElement e in XDocument.Load(nvrFile).Root.Elements("Nvr"))
            {
                var nvr = new Nvr((string)e.Attribute("Name"), (string)e.Attribute("Username") ?? "",
                                  (string)e.Attribute("Password") ?? "", recordFile);
                foreach (XElement a in e.Elements("Alarm"))
                    nvr.AddAlarm((string)a.Attribute("Name"));
                m_nvrs.Add(nvr.Uuid, nvr);
            }
        }

        /// <summary>
        /// With discovery on, each recorder is announced to every handler as it subscribes, on a
        /// worker thread, as a recorder found on the network would be; an exception from a handler
        /// stays on that thread.
        /// </summary>
        public event UuidHandler NvrListAdd
        {
            add
            {
                if (!m_params.AutoDiscoverNvrs || value == null)
                    return;
                List<string> uuids = m_nvrs.Keys.ToList();
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    foreach (string uuid in uuids)
                    {
                        try { value(uuid); }
                        catch { }
                    }
                });
            }
            // Removing a handler does nothing in this stub, so announcements already queued when
            // the handler was added still reach it; an ordinary .NET event stops calling a handler
            // once it is removed.
            remove { }
        }

        public List<INvr> Nvrs
        {
            get { return m_params.AutoDiscoverNvrs ? m_nvrs.Values.Cast<INvr>().ToList() : new List<INvr>(); }
        }

        public INvr GetNvr(string uuid)
        {
            Nvr nvr;
            return m_nvrs.TryGetValue(uuid, out nvr) ? nvr : null;
        }

        public void Dispose()
        {
            foreach (Nvr nvr in m_nvrs.Values)
                nvr.Logout();
        }
    }

    internal class Nvr : INvr
    {
        private static readonly object sm_recordLock = new object();
        private readonly string m_username;
        private readonly string m_password;
        private readonly string m_recordFile;
        private readonly Dictionary<string, Alarm> m_alarms = new Dictionary<string, Alarm>();
        private bool m_loggedIn;

        public event UuidHandler AlarmAdd;
        public event UuidHandler AlarmRemove;
        public event BoolHandler NvrReady;

        public Nvr(string name, string username, string password, string recordFile)
        {
            Uuid = Guid.NewGuid().ToString();
            Name = name;
            m_username = username;
            m_password = password;
            m_recordFile = recordFile;
        }

        public string Uuid { get; private set; }
        public string Name { get; private set; }

        public List<IAlarm> Alarms
        {
            get { return m_loggedIn ? m_alarms.Values.Cast<IAlarm>().ToList() : new List<IAlarm>(); }
        }

        public void AddAlarm(string name)
        {
            var alarm = new Alarm(this, name);
            m_alarms.Add(alarm.Uuid, alarm);
        }

        /// <summary>
        /// A successful sign-in reports each alarm through AlarmAdd and then NvrReady(true).
        /// </summary>
        public LoginResult Login(string username, string password)
        {
            if (username != m_username || password != m_password)
                return LoginResult.Failed;

            m_loggedIn = true;
            foreach (string uuid in m_alarms.Keys.ToList())
                AlarmAdd?.Invoke(uuid);
            NvrReady?.Invoke(true);
            return LoginResult.Successful;
        }

        public void Logout()
        {
            m_loggedIn = false;
        }

        public IAlarm GetAlarmById(string uuid)
        {
            Alarm alarm;
            return m_alarms.TryGetValue(uuid, out alarm) ? alarm : null;
        }

        public void Record(string alarm, string text)
        {
            lock (sm_recordLock)
                File.AppendAllText(m_recordFile, string.Format("{0}\t{1}\t{2}{3}", Name, alarm, text, Environment.NewLine));
        }
    }

    internal class Alarm : IAlarm
    {
        private readonly Nvr m_nvr;

        public Alarm(Nvr nvr, string name)
        {
            m_nvr = nvr;
            Name = name;
            Uuid = Guid.NewGuid().ToString();
        }

        public string Uuid { get; private set; }
        public string Name { get; private set; }

        public void TriggerAlarm(string text)
        {
            m_nvr.Record(Name, text);
        }
    }
}
