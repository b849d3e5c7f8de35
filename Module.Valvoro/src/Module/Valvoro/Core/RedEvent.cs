using System;
using System.Collections.Generic;

namespace Module.Valvoro.Core
{
    /// <summary>
    /// One status message from a sensor: the raw text, the six-character node, the sender's address
    /// and the codes parsed from it.
    /// </summary>
    public class RedEvent
    {
        // 010101 ab cd AM ef ASG HA
        //
        public string RawEvent;

        // 010101
        public string Node { get; set; }

        // IP Address of source valvoro sensor
        public string Address { get; set; }

        // Parsed Array of Codes
        public List<string> Codes { get; set; }

        public RedEvent(string rawEvent, string address)
        {
            RawEvent = rawEvent;
            Address = address;

            try
            {
                // Messages shorter than six characters throw here and end with an empty Node
                // instead of a failed constructor.
                Node = RawEvent.Substring(0, 6);
            }
            catch (Exception ex)
            {
                Pridavan.Base.Logging.LOG.ERROR("RedEvent ", ex);
                Node = "";
            }
        }

        public override string ToString()
        {
            string result = "";
            // Codes is null until ParseRedEvent runs, so this returns an empty string before
            // parsing.
            if (Codes != null && Codes.Count > 0)
            {
                result += String.Join<string>(",", Codes.ToArray());
            }

            return result;
        }

        /// <summary>
        /// Rebuilds Codes from the text after the node. Text that matches no code is skipped two
        /// characters at a time.
        /// </summary>
        public void ParseRedEvent(RedSensorType type, RedSensorSubType subType)
        {
            Codes = new List<string>();

            List<string> possibleCodes = SensorCodeLut.GetAllCodes(type, subType);

            // 1-char codes are not allowed in a compound XY set.
            // 2-char codes are separated by a space, so they are always
            // recognized as a stand alone event.
            //
            possibleCodes.Sort((a, b) => b.Length.CompareTo(a.Length));

            string revent = RawEvent.Substring(6).Trim();

            // Trailing NUL padding from the receive buffer would otherwise be read as unknown
            // codes.
            string cur = revent.Trim('\0');

            while (!string.IsNullOrWhiteSpace(cur))
            {
                cur = cur.TrimStart();

                string found = null;

                foreach (string s in possibleCodes)
                {
                    // Each code is used as a regex pattern without escaping, and "." does not
                    // match a newline, so text after a newline is dropped when a code matches.
                    string newCur = System.Text.RegularExpressions.Regex.Replace(cur, "^" + s +"(.*)", "$1");

                    if (newCur != cur)
                    {
                        cur = newCur.TrimStart(' ');

                        found = s;

                        break;
                    }
                }

                if (!string.IsNullOrWhiteSpace(found))
                {
                    Codes.Add(found);

                    // SO special handling. ST Extra code...
                    //
                    string potentialExtraCode = System.Text.RegularExpressions.Regex.Replace(found, "([^ ]+) ", "$1");
                    if (potentialExtraCode != found)
                    {
                        if (possibleCodes.FindIndex(x => x == potentialExtraCode) != -1)
                        {
                            // Inserting the extra code is a special case.
                            //
                            Codes.Add(potentialExtraCode);
                        }
                    }

                    continue;
                }


                // The "CC" code is known and ignored, so it is not logged.
                //
                if (!cur.StartsWith("CC"))
                {
                    Pridavan.Base.Logging.LOG.WARN("Unknown code in =={0}==", RawEvent);
                }

                // An unknown code is assumed to be two characters wide. For example, "CC TA" skips
                // "CC" and then finds "TA".
                if (cur.Length >= 2)
                {
                    cur = cur.Substring(2);
                }
                else
                {
                    cur = "";
                }
            }
        }
    }
}
