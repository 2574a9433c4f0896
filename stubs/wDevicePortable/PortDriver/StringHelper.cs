// Stand-in for the maker's string helpers: culture-independent number formatting and parsing
// for the text protocols of the device drivers.
using System.Globalization;

namespace wDevicePortable.PortDriver
{
    public static class StringHelper
    {
        /// <summary>Formats numbers with '.' as decimal separator.</summary>
        public static IFormatProvider PointFormat => CultureInfo.InvariantCulture;

        /// <summary>Parses "12.5" (surrounding blanks allowed); NaN when s is no number.</summary>
        public static float TryParseFloatNaN(string s)
        {
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : float.NaN;
        }

        /// <summary>Parses an integer; def when s is no integer.</summary>
        public static int TryParseIntDef(string s, int def)
        {
            return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) ? i : def;
        }
    }
}
