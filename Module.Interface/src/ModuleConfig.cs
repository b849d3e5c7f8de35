/*
 * Reads and writes an object of any class type as an XML file with XmlSerializer. Load throws on
 * any failure, while Save logs the failure and returns false.
 */
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System;
using Pridavan.Base.Logging;

namespace Module.Interface
{
    public class ModuleConfig
    {
        public static T Load<T>(string configFile)
            where T : class
        {
            try
            {
                var serialiser = CreateSerialiser<T>();

                using (var stream = File.Open(configFile, FileMode.Open, FileAccess.Read))
                using (var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                {
                    return serialiser.Deserialize(reader) as T;
                }
            }
            catch
            {
                // A missing file, unreadable XML or a type mismatch all surface as this same
                // message.
                throw new Exception("Error loading configuration!");
            }
        }

        public static bool Save<T>(string configFile, T config)
            where T : class
        {
            try
            {
                var serialiser = CreateSerialiser<T>();

                // FileMode.Create replaces an existing file, truncating it first.
                using (var stream = File.Open(configFile, FileMode.Create, FileAccess.Write))
                {
                    serialiser.Serialize(stream, config);
                }

                return true;
            }
            catch
            {
                LOG.ERROR("Error saving configuration!");

                return false;
            }
        }

        private static XmlSerializer CreateSerialiser<T>()
            where T : class
        {
            return new XmlSerializer(typeof(T));
        }
    }
}
