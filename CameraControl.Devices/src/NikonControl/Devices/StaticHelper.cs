/*
 * Static helpers that test one bit of an integer, take the third '#'-separated field of a PnP
 * string, and build a counter-numbered file name that does not yet exist.
 */
using System.IO;
using Helpers.Classes;

namespace NikonControl.Devices
{
    public class StaticHelper: BaseFieldClass
    {
        /// <summary>
        /// Bit 0 is the least significant, so b=5 with bitNumber=2 returns true.
        /// </summary>
        public static bool GetBit(int b, int bitNumber)
        {
            return ((b & (1 << bitNumber)) != 0);
        }

        public static string GetSerial(string pnpstring)
        {
            if (pnpstring == null)
            {
                return "";
            }
            string Results = "";
            if (pnpstring.Contains('#'))
            {
                string[] Parts = pnpstring.Split('#');
                // Needs at least three fields, so "a#b#c#d" gives "c" and "a#b" gives "".
                if (Parts.Length > 2)
                {
                    Results = Parts[2];
                }
                else
                {
                    Results = "";
                }
            }
            return Results;
        }

        public static string GetUniqueFilename(string prefix, int counter, string sufix)
        {
            // Counters below 10 get a leading zero, so 3 becomes "03".
            string name = prefix + (counter < 10 ? "0" + counter.ToString() : counter.ToString()) + sufix;
            if (File.Exists(name))
            {
                // Recurses with the next counter until the built name does not exist.
                return GetUniqueFilename(prefix, counter + 1, sufix);
            }

            return name;
        }
    }
}
