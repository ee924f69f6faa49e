/*
 * Turns raw Sony property values into display labels. Each function takes the long that
 * SonyMtpProperty holds, so it can be passed as the label function to Attach, which calls it once
 * for every allowed value. Enumerated properties compare only the low 16 bits and fall back to a
 * hex string for codes not listed. Numeric properties decode their packed fields. Decimal output
 * uses the invariant culture, so the decimal point does not change with the machine's locale.
 */
using System.Globalization;

namespace NikonControl.Devices.Sony
{
    /// <summary>
    /// Labels for the values of the Sony properties that the driver shows.
    /// </summary>
    public static class SonyPropertyValues
    {
        public static string ExposureProgramMode(long value)
        {
            // Only the low 16 bits are matched, but the Hex fallback still prints the full value
            // it was given.
            switch ((ushort)value)
            {
                case 0x0001: return "M";
                case 0x0002: return "P";
                case 0x0003: return "A";
                case 0x0004: return "S";
                case 0x8000: return "Auto";
                case 0x8001: return "Auto+";
                case 0x8050: return "Movie P";
                case 0x8051: return "Movie A";
                case 0x8052: return "Movie S";
                case 0x8053: return "Movie M";
                case 0x8054: return "Movie Auto";
                case 0x8080: return "S&Q Motion P";
                case 0x8081: return "S&Q Motion A";
                case 0x8082: return "S&Q Motion S";
                case 0x8083: return "S&Q Motion M";
                // A code missing from the list still gets a readable label, for example 0x8090
                // shows as "0x8090".
                default: return Hex(value);
            }
        }

        public static string FocusMode(long value)
        {
            switch ((ushort)value)
            {
                case 0x0001: return "MF";
                case 0x0002: return "AF-S";
                case 0x8004: return "AF-C";
                case 0x8005: return "AF-A";
                case 0x8006: return "DMF";
                default: return Hex(value);
            }
        }

        public static string WhiteBalance(long value)
        {
            switch ((ushort)value)
            {
                case 0x0002: return "Auto";
                case 0x0004: return "Daylight";
                case 0x0005: return "Fluorescent";
                case 0x0006: return "Tungsten";
                case 0x0007: return "Flash";
                case 0x8010: return "Cloudy";
                case 0x8011: return "Shade";
                case 0x8012: return "Color Temperature";
                case 0x8020: return "Custom 1";
                case 0x8021: return "Custom 2";
                case 0x8022: return "Custom 3";
                default: return Hex(value);
            }
        }

        /// <summary>
        /// The value packs the numerator in the high 16 bits and the denominator in the low 16
        /// bits: 0x000A0001 shows as 10", 0x00010FA0 as 1/4000; zero is Bulb.
        /// </summary>
        public static string ShutterSpeed(long value)
        {
            // Only the low 32 bits carry the packed fraction.
            uint packed = (uint)value;
            if (packed == 0)
                return "Bulb";
            // For example, 0x000D000A splits into numerator 13 and denominator 10, and the branch
            // below shows it as 1.3".
            int numerator = (int)(packed >> 16);
            int denominator = (int)(packed & 0xFFFF);
            // With no denominator there is no fraction to show, so the raw decimal number appears:
            // 0x00050000 gives 327680.
            if (denominator == 0)
                return value.ToString(CultureInfo.InvariantCulture);
            // Exposures of one second or longer show as seconds with up to five decimals. Shorter
            // ones stay as the unreduced fraction, so 0x0002000A shows as 2/10.
            if (numerator >= denominator)
                return ((double)numerator / denominator).ToString("0.#####", CultureInfo.InvariantCulture) + "\"";
            return numerator.ToString(CultureInfo.InvariantCulture) + "/" + denominator.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>The low 24 bits hold the sensitivity; 0xFFFFFF is AUTO.</summary>
        public static string Iso(long value)
        {
            // The bits above 24 are dropped, so 0x01000190 shows as 400.
            uint iso = (uint)value & 0x00FFFFFF;
            return iso == 0xFFFFFF ? "AUTO" : iso.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>The value is 100 times the aperture: 560 shows as f/5.6.</summary>
        public static string FNumber(long value)
        {
            // Zero or a negative value cannot be an aperture, so it is shown as the plain number.
            if (value <= 0)
                return value.ToString(CultureInfo.InvariantCulture);
            // The "0.##" format trims trailing zeros: 400 gives f/4, 350 gives f/3.5 and 1100
            // gives f/11.
            return "f/" + (value / 100.0).ToString("0.##", CultureInfo.InvariantCulture);
        }

        public static string ColorTemperature(long value)
        {
            // The value is used as kelvin directly, so 5600 gives 5600K.
            return value.ToString(CultureInfo.InvariantCulture) + "K";
        }

        private static string Hex(long value)
        {
            // X4 pads to at least four uppercase hex digits, so 0x12 gives "0x0012", while longer
            // values keep all their digits.
            return "0x" + value.ToString("X4");
        }
    }
}
