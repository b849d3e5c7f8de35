/*
 * Holds the NVR name, username and password that the Avigilon service loads from a fixed XML file
 * name. Each value starts empty, and the service reads Password as Base64-encoded UTF-8.
 */
using Module.Interface;

namespace Module.AvigilonService
{
    public class AvigilonConfig : IEventConfig
    {
        private const string SERVICE_CONFIG = "AvigilonConfig.xml";

        public string NvrName { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

        public string ConfigFile
        {
            get { return SERVICE_CONFIG; }
        }

        public AvigilonConfig()
        {
            NvrName = "";
            Username = "";
            Password = "";
        }
    }
}
