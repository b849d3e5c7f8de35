/*
 * Links a code's human name, Source, to an event Destination; RedSensor fires only maps with
 * Enabled true, which defaults to false.
 */
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Module.Valvoro.Core
{
    [DataContract]
    public class RedMap
    {
        #region Properties

        [DataMember]
        public string Source { get; set; }

        [DataMember]
        public string Destination { get; set; }

        [DataMember]
        public bool Enabled { get; set; }

        #endregion
    }
}
