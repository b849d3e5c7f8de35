/*
 * Static helpers for converting between bytes and hexadecimal text. GetString yields lowercase
 * digits and ToString uppercase ones, both without separators. GetBytes and GetByteCount skip
 * every non-hex character and drop a trailing odd digit, and GetBytes also reports how many
 * characters it skipped. IsHexDigit decides what counts as a digit for all the parsing methods.
 */
using System;

namespace Pridavan.Utility
{
    public class HexEncoding
    {
        public HexEncoding()
        {
        }

        public static string GetString(byte[] bytes)
        {
            // BitConverter.ToString separates bytes with dashes, so {0x1A, 0xFF} becomes 1A-FF,
            // which the next two steps turn into 1aff.
            string hexstr = BitConverter.ToString(bytes);
            hexstr = hexstr.Replace("-", "");
            hexstr = hexstr.ToLower();
            return hexstr;
        }

        /// <summary>
        /// Counts only hex digits and rounds down to whole pairs, matching the array length
        /// GetBytes returns. For example, "1A-F" has three digits and gives 1.
        /// </summary>
        public static int GetByteCount(string hexString)
        {
            int numHexChars = 0;
            char c;

            // Remove all non-hex digits.
            for (int i = 0; i < hexString.Length; i++)
            {
                c = hexString[i];
                if (IsHexDigit(c))
                    numHexChars++;
            }

            // If odd number of characters, discard last character.
            if (numHexChars % 2 != 0)
            {
                numHexChars--;
            }

            return (numHexChars / 2);
        }

        /// <summary>
        /// For "1A-FF-3", the two dashes add 2 to discarded and the lone trailing 3 adds 1, so the
        /// result is {0x1A, 0xFF} with discarded 3.
        /// </summary>
        public static byte[] GetBytes(string hexString, out int discarded)
        {
            discarded = 0;
            string newString = "";
            char c;

            // Remove all non-hex digits
            for (int i = 0; i < hexString.Length; i++)
            {
                c = hexString[i];
                if (IsHexDigit(c))
                    newString += c;
                else
                    discarded++;
            }

            // If odd number of characters, discard last character
            if (newString.Length % 2 != 0)
            {
                discarded++;
                newString = newString.Substring(0, newString.Length - 1);
            }

            int byteLength = newString.Length / 2;
            byte[] bytes = new byte[byteLength];
            string hex;
            int j = 0;
            // Pairs are taken from even positions, with j advancing by two per byte, so each byte
            // consumes exactly two digits.
            for (int i = 0; i < bytes.Length; i++)
            {
                hex = new String(new Char[] { newString[j], newString[j + 1] });
                bytes[i] = HexEncoding.HexToByte(hex);
                j = j + 2;
            }
            return bytes;
        }

        public static string ToString(byte[] bytes)
        {
            string hexString = "";
            for (int i = 0; i < bytes.Length; i++)
            {
                hexString += bytes[i].ToString("X2");
            }
            return hexString;
        }

        /// <summary>
        /// An empty string passes. Any separator, such as a space or dash, fails here, unlike in
        /// GetBytes, which skips separators.
        /// </summary>
        public static bool CheckFormat(string hexString)
        {
            bool isValid = true;

            foreach (char c in hexString)
            {
                if (!IsHexDigit(c))
                {
                    isValid = false;
                    break;
                }
            }

            return isValid;
        }

        /// <summary>
        /// Upper-casing first lets a-f and A-F both match. The accepted ranges are 'A' to 'F' and
        /// '0' to '9'.
        /// </summary>
        public static bool IsHexDigit(Char c)
        {
            int numA = Convert.ToInt32('A');
            int num0 = Convert.ToInt32('0');
            c = Char.ToUpper(c);
            int numC = Convert.ToInt32(c);
            if (numC >= numA && numC < numA + 6)
                return true;
            if (numC >= num0 && numC < num0 + 10)
                return true;
            return false;
        }

        #region Private Methods

        private static byte HexToByte(string hex)
        {
            if (hex.Length > 2 || hex.Length <= 0)
                throw new System.ArgumentException("Hex must be 1 or 2 characters in length");
            byte newByte = byte.Parse(hex, System.Globalization.NumberStyles.HexNumber);
            return newByte;
        }
        #endregion
    }
}
