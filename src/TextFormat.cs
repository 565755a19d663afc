/*
 * Builds disassembly text by filling the operand placeholders in an opcode template and formats
 * numbers as hex or decimal. ProcessOpNameString puts each value, formatted by FormatValueString,
 * inside numberIndicator.
 */
using System;

namespace SP48
{
    public static class TextFormat
    {
        public static string ProcessOpNameString(string opName, int n, int nn, int dis, int d, int d1, int n2,
            bool displayHex, string numberIndicator)
        {
            // Order matters. "+d1" goes before "+d" and "N2" before "N", so shorter tokens can't
            // eat longer ones. NZ and NC are parked as temp and temp2 so the " N" and ",N" rules
            // can't hit them; e.g. "JP NZ,NN" would otherwise have its " N" replaced. temp2 is
            // restored before temp for the same reason.
            var output = opName.Replace("+d1", "+" + d1).
                                Replace("+d", "+" + d).
                                Replace("N2", numberIndicator + FormatValueString(n2, false, displayHex, false, true) + numberIndicator).
                                Replace("NZ", "temp").
                                Replace("NC", "temp2").
                                Replace("NN", numberIndicator + FormatValueString(nn, true, displayHex, false, true) + numberIndicator).
                                Replace(",N", "," + numberIndicator + FormatValueString(n, false, displayHex, false, true) + numberIndicator).
                                Replace(" N", " " + numberIndicator + FormatValueString(n, false, displayHex, false, true) + numberIndicator).
                                Replace("(N)", "(" + numberIndicator + FormatValueString(n, false, displayHex, false, true) + numberIndicator + ")").
                                Replace("DIS", numberIndicator + FormatValueString(dis, true, displayHex, false, true) + numberIndicator).
                                Replace("temp2", "NC").Replace("temp", "NZ");
            return output;
        }

        /// <summary>
        /// Hex ignores padLeft and is the only format that takes the # prefix; e.g. 255 as a byte
        /// with prefix gives #FF, and as a word gives #00FF. Decimal with padLeft right-aligns to 5
        /// or 3 characters; e.g. 42 as a word gives three spaces then 42.
        /// </summary>
        public static string FormatValueString(int value, bool presentAsDouble, bool displayHex, bool padLeft, bool displayHexPrefix = false)
        {
            string result;
            string prefix;
            if (displayHexPrefix)
            {
                prefix = "#";
            }
            else
            {
                prefix = String.Empty;
            }

            if (displayHex)
            {
                if (presentAsDouble)
                {
                    result = prefix + String.Format("{0:X04}", value);
                }
                else
                {
                    result = prefix + String.Format("{0:X02}", value);
                }
            }
            else if (padLeft)
            {
                if (presentAsDouble)
                {
                    result = String.Format("{0,5}", value);
                }
                else
                {
                    result = String.Format("{0,3}", value);
                }
            }
            else
            {
                result = value.ToString();
            }
            return result;
        }
    }
}
