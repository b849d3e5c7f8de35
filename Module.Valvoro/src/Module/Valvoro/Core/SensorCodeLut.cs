/*
 * Translates the short codes a sensor sends into human names, using one fixed table per sensor
 * type and subtype. GetLut picks the table; GetAllCodes gives RedEvent.ParseRedEvent the codes to
 * look for, and GetHumanName turns each parsed code into the name that RedSensor matches against
 * RedMap.Source. The tables are shared static dictionaries, and the public methods here only read
 * them.
 */
using System;
using System.Collections.Generic;

namespace Module.Valvoro.Core
{
    public static class SensorCodeLut
    {
        public static string GetHumanName(RedSensorType type, RedSensorSubType subType, string judgmentCode)
        {
            var lut = GetLut(type, subType);
            // The indexer throws KeyNotFoundException for a code missing from the chosen table;
            // codes parsed by RedEvent come from GetAllCodes for the same type and subtype, so
            // they are present.
            string humanName = lut[judgmentCode];

            return humanName;
        }

        /// <summary>
        /// Returns the names in the dictionary's enumeration order, as a new list on each call.
        /// </summary>
        public static List<string> GetAllHumanNames(RedSensorType type, RedSensorSubType subType)
        {
            List<string> names = new List<string>();
            var lut = GetLut(type, subType);

            foreach (var kv in lut)
            {
                names.Add(kv.Value);
            }

            return names;
        }

        /// <summary>
        /// Returns a new list on each call, so RedEvent can sort it by length without reordering
        /// the table. Keys are placed into a regex as "^" + code, so a new key containing regex
        /// metacharacters would change what matches.
        /// </summary>
        public static List<string> GetAllCodes(RedSensorType type, RedSensorSubType subType)
        {
            List<string> names = new List<string>();
            var lut = GetLut(type, subType);

            foreach (var kv in lut)
            {
                names.Add(kv.Key);
            }

            return names;
        }

        /// <summary>
        /// RLS picks its table by type alone, ignoring subtype; PIE needs one of SIP, FD, RBM or
        /// TAMP. Any other pair, such as PIE with REC, logs an error and falls back to the RLS
        /// table.
        /// </summary>
        private static Dictionary<string, string> GetLut(RedSensorType type, RedSensorSubType subType)
        {
            Dictionary<string, string> lut;

            if (type == RedSensorType.RLS)
            {
                lut = LutRedscan;
            }
            else if (type == RedSensorType.PIE && subType == RedSensorSubType.SIP)
            {
                lut = LutSip;
            }
            else if (type == RedSensorType.PIE && subType == RedSensorSubType.FD)
            {
                lut = LutFd;
            }
            else if (type == RedSensorType.PIE && subType == RedSensorSubType.RBM)
            {
                lut = LutRbm;
            }
            else if (type == RedSensorType.PIE && subType == RedSensorSubType.TAMP)
            {
                lut = LutTamp;
            }
            else
            {
                Pridavan.Base.Logging.LOG.ERROR("Illegal Valvoro sensor Type/SubType: {0}, {1}", type, subType);
                // If not know - assume simple/legacy RC91 code
                //
                lut = LutRedscan;
            }

            return lut;
        }

        /// <summary>
        /// Keys are case-sensitive: lowercase ta is the clear code for uppercase TA, and each maps
        /// to its own name.
        /// </summary>
        private static Dictionary<string, string> LutTamp = new Dictionary<string, string>
        {
            { "ta", "[Clear code for TA] ta"},
            { "tr", "[Clear code for TR] tr"},

            { "TA", "[Trouble code] TA"},
            { "TR", "[Trouble code] TR"},
        };

        /// <summary>
        /// A key with a trailing space, like "A1 ", is longer than "A1", so ParseRedEvent tries it
        /// first; after matching it, the space is stripped and "A1" is added too, giving both the
        /// [+ combi] and the [Priority code] name.
        /// </summary>
        private static Dictionary<string, string> LutFd = new Dictionary<string, string>
        {
            { "ta", "[Clear code for TA] ta"},
            { "fa", "[Clear code for FA] fa"},

            { "TA", "[Trouble code] TA"},
            { "FA", "[Trouble code] FA"},

            { "CL", "[Clear code] CL"},
            { "MO", "[Master alarm] MO"},

            { "A1", "[Priority code] A1"},
            { "A2", "[Priority code] A2"},
            { "A1 ", "[+ combi] A1"},
            { "A2 ", "[+ combi] A2"},

            { "XY", "[Combi code] XY"},
        };

        private static Dictionary<string, string> LutRbm = new Dictionary<string, string>
        {
            { "ta", "[Clear code for TA] ta"},

            { "TA", "[Trouble code] TA"},

            { "CL", "[Clear code] CL"},
            { "MO", "[Master alarm] MO"},

            { "A1", "[Priority code] A1"},
            { "A2", "[Priority code] A2"},
            { "A1 ", "[+ combi] A1"},
            { "A2 ", "[+ combi] A2"},

            { "XY", "[Combi code] XY"},
        };

        /// <summary>
        /// Besides XY this table adds YZ and XZ; CR, NR, FR and FN each come plain and with a
        /// trailing space, matched as in LutFd.
        /// </summary>
        private static Dictionary<string, string> LutSip = new Dictionary<string, string>
        {
            { "ta", "[Clear code for TA] ta"},
            { "tr", "[Clear code for TR] tr"},

            { "TA", "[Trouble code] TA"},
            { "TR", "[Trouble code] TR"},

            { "XY", "[Combi code] XY"},
            { "YZ", "[Combi code] YZ"},
            { "XZ", "[Combi code] XZ"},

            { "CL", "[Clear code] CL"},
            { "MO", "[Master alarm] MO"},

            { "CR", "[Priority code] CR"},
            { "NR", "[Priority code] NR"},
            { "FR", "[Priority code] FR"},
            { "FN", "[Priority code] FN"},
            { "CR ", "[+ combi] CR"},
            { "NR ", "[+ combi] NR"},
            { "FR ", "[+ combi] FR"},
            { "FN ", "[+ combi] FN"},
        };

        /// <summary>
        /// Three-character codes such as A11 sort before A1 in ParseRedEvent, so "A11" is read as
        /// one code rather than A1 and an unknown 1; "A11 " sorts before both.
        /// </summary>
        private static Dictionary<string, string> LutRedscan = new Dictionary<string, string>
        {
            { "am", "[Clear code for AM] am"},
            { "ar", "[Clear code for AR] ar"},
            { "dq", "[Clear code for DQ] dq"},
            { "so", "[Clear code for SO] so"},
            { "ta", "[Clear code for TA] ta"},
            { "tr", "[Clear code for TR] tr"},

            { "AM", "[Trouble code] AM"},
            { "AR", "[Trouble code] AR"},
            { "DQ", "[Trouble code] DQ"},
            { "SO", "[Trouble code] SO"},
            { "TA", "[Trouble code] TA"},
            { "TR", "[Trouble code] TR"},

            { "CL", "[Clear code] CL"},

            { "AA", "[Combi code] AA"},
            { "bA", "[Combi code] bA"},
            { "ba", "[Combi code] ba"},
            { "BA", "[Combi code] BA"},
            { "Ba", "[Combi code] Ba"},
            { "BB", "[Combi code] BB"},

            { "MO", "[Master alarm] MO"},

            { "A1", "[Priority code] A1"},
            { "A11", "[Priority code] A11"},
            { "A12", "[Priority code] A12"},
            { "A2", "[Priority code] A2"},
            { "A21", "[Priority code] A21"},
            { "A22", "[Priority code] A22"},
            { "B1", "[Priority code] B1"},
            { "B11", "[Priority code] B11"},
            { "B12", "[Priority code] B12"},
            { "B2", "[Priority code] B2"},
            { "B21", "[Priority code] B21"},
            { "B22", "[Priority code] B22"},

            { "A1 ", "[+ combi] A1"},
            { "A11 ", "[+ combi] A11"},
            { "A12 ", "[+ combi] A12"},
            { "A2 ", "[+ combi] A2"},
            { "A21 ", "[+ combi] A21"},
            { "A22 ", "[+ combi] A22"},
            { "B1 ", "[+ combi] B1"},
            { "B11 ", "[+ combi] B11"},
            { "B12 ", "[+ combi] B12"},
            { "B2 ", "[+ combi] B2"},
            { "B21 ", "[+ combi] B21"},
            { "B22 ", "[+ combi] B22"},
        };

    }
}
