/*
 * Holds the module's sensor list and listening endpoint settings, and gives
 * IEventConfig.ConfigFile the name of the XML file the configuration is stored in.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.Net;
using Module.Interface;
using Pridavan.Base.Logging;

namespace Module.Valvoro.Core
{
    public class RedConfig : IEventConfig
    {
        private const string MODULE_CONFIG = "ValvoroConfig.xml";

        // list of sensors
        public List<RedSensor> Sensors { get; set; }
        
        public string BindIPAndPort { get; set; }
        public string Protocol { get; set; }

        /// <summary>
        /// Keys sensors by Node; two sensors with the same Node, or a null Node, make ToDictionary
        /// throw.
        /// </summary>
        public Dictionary<string, RedSensor> GetSensorDictionary()
        {
            return Sensors.ToDictionary(r => r.Node, r => r);
        }

        public RedConfig()
        {
            Sensors = new List<RedSensor>();

            // default IP is first IPv4
            //
            IPAddress[] addresses = Dns.GetHostAddresses("");

            // Keeps the first IPv4 address of the local host; if there is none, BindIPAndPort
            // stays null.
            foreach (IPAddress address in addresses)
            {
                if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    BindIPAndPort = address.ToString();
                    break;
                }
            }
        }

        #region IEventConfig Members

        public string ConfigFile { get { return MODULE_CONFIG; } }

        #endregion
    }

}
