/*
 * Maps sensor type and subtype enums to display names.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Xml.Serialization;

namespace Module.Valvoro.Core
{
    public static class RedSensorNames
    {
        /// <summary>
        /// Only RLS and PIE have entries; indexing with another type throws KeyNotFoundException.
        /// </summary>
        public static Dictionary<RedSensorType, string> Values
            = new Dictionary<RedSensorType, string>()
        { 
            { RedSensorType.RLS, "REDSCAN" },
            { RedSensorType.PIE, "PIE-1" },
        };
    }

    public static class RedSensorSubNames
    {
        /// <summary>
        /// REC maps to an empty name; the fields are public and mutable, so any caller can change
        /// these shared tables.
        /// </summary>
        public static Dictionary<RedSensorSubType, string> Values
            = new Dictionary<RedSensorSubType, string>()
        { 
            { RedSensorSubType.REC, "" },
            { RedSensorSubType.SIP, "Valvoro Series" },
            { RedSensorSubType.FD, "Fiber Sensor Series" },
            { RedSensorSubType.RBM, "Redbeam Series" },
            { RedSensorSubType.TAMP, "Tamper" }
        };
    }
}
