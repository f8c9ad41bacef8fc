using MisoLargeLoadStream.Model;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace MisoLargeLoadStream
{
    /// <summary>
    /// ProxyEMS naming rules used by MISO SVPP data packets.
    /// EMSStation(10), EMSDevice(9), and SignalName(16) are fixed-length fields.
    /// </summary>
    public static class MisoNaming
    {
        /// <summary>Length of a station name and of a signal name.</summary>
        public const int NameLength = 16;

        public const int ControlAreaLength = 4;
        public const int EmsStationLength = 10;
        public const int EmsDeviceLength = 9;
        public const char PadChar = '_';

        public const string DefaultControlArea = "MISO";
        public const string DefaultLocation = "B";

        public const string AnalogLocation = "A";

        /// <summary>Valid location characters for phasor signal names.</summary>
        public const string PhasorLocations = "BLTGRCS";

        /// <summary>
        /// Gives "FREQ_____", the full 9-character device field.
        /// </summary>
        public static readonly string FrequencyDeviceName = "FREQ".PadRight(EmsDeviceLength, PadChar);
        public const string FrequencyKey = "[FREQ]";
        public const string RocofKey = "[DFDT]";
        public const string FrequencyType = "FR";
        public const string RocofType = "DF";

        /// <summary>Required MISO SVPP signal type codes.</summary>
        public static readonly string[] RequiredTypes =
            { "VA", "VB", "VC", "V1", "IA", "IB", "IC", "I1" };

        private static readonly string[] s_typeOrder =
            new[] { FrequencyType, RocofType }.Concat(RequiredTypes).ToArray();

        /// <summary>
        /// Characters allowed in catalog station names and device acronyms. Underscores
        /// are allowed (and encouraged) to improve readability.
        /// </summary>
        private static readonly Regex s_partCharacters = new Regex(
            "^[A-Z0-9" + PadChar + "]*$", RegexOptions.Compiled);

        /// <summary>True for the generated frequency/ROCOF signal-name keys.</summary>
        public static bool IsFrequencyKey(string sourceKey)
        {
            return string.Equals(sourceKey, FrequencyKey, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(sourceKey, RocofKey, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>"IA" for an Ia phasor: channel type plus phase code.</summary>
        public static string GetTypeCode(Phasor phasor)
        {
            // An empty Type yields '\0' from FirstOrDefault, so anything but I, including blank or
            // null, maps to V.
            char type = char.ToUpperInvariant((phasor.Type ?? "V").Trim().FirstOrDefault());
            if (type != 'I')
                type = 'V';

            // Map positive and negative sequence onto the 1/2 phase codes
            char phase = char.ToUpperInvariant((phasor.Phase ?? "+").Trim().FirstOrDefault());

            switch (phase)
            {
                case '+':
                    phase = '1';
                    break;
                case '-':
                    phase = '2';
                    break;
                case '0':
                case 'A':
                case 'B':
                case 'C':
                case 'N':
                    // pass phase as is
                    break;
                default:
                    phase = '?';
                    break;
            }

            // E.g. Type "I" and Phase "a" give "IA"; Phase "+" gives "V1" or "I1".
            return string.Format("{0}{1}", type, phase);
        }

        /// <summary>"FR" for the device frequency, "DF" for its rate of change.</summary>
        public static string GetFrequencyTypeCode(string sourceKey)
        {
            // Any other key, including null, is treated as frequency.
            return string.Equals(sourceKey, RocofKey, StringComparison.OrdinalIgnoreCase) ?
                RocofType : FrequencyType;
        }

        /// <summary>True if the type code is one of the required MISO signal types.</summary>
        public static bool IsRequiredType(string typeCode)
        {
            return RequiredTypes.Contains(typeCode, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Sort order that places frequency, ROCOF and then the required types first; other types sort last.</summary>
        public static int GetTypeSortOrder(string typeCode)
        {
            int index = Array.FindIndex(s_typeOrder, type =>
                type.Equals(typeCode, StringComparison.OrdinalIgnoreCase));

            // Unknown types get 10, one past the last index, so FR=0, DF=1, VA=2 ... I1=9 all sort
            // first.
            return index < 0 ? s_typeOrder.Length : index;
        }

        /// <summary>Normalizes a value into a fixed-length uppercase segment, pad char padded/truncated.</summary>
        public static string ToSegment(string value, int length)
        {
            StringBuilder segment = new StringBuilder(length);
            foreach (char character in (value ?? string.Empty).Trim().ToUpperInvariant())
            {
                // Longer input is cut off once the segment is full.
                if (segment.Length == length)
                    break;

                // Anything but A-Z or 0-9 becomes the pad char, e.g. "ab-c 1" at length 9 gives
                // "AB_C_1___".
                segment.Append((character >= 'A' && character <= 'Z') || (character >= '0' && character <= '9') ? character : PadChar);
            }

            // Null or blank input comes out as all pad chars.
            return segment.ToString().PadRight(length, PadChar);
        }

        /// <summary>
        /// Returns a specific, actionable message when a station name or device acronym is not valid, or null when valid.
        /// </summary>
        public static string CheckTextPart(string value, int length, string column)
        {
            if (string.IsNullOrEmpty(value))
                return string.Format("{0} is blank - enter exactly {1} characters using A-Z, 0-9 and {2} (pad unused characters with {3}).", column, length, PadChar, PadChar);

            // Spaces are checked before the general character check so the message can suggest the
            // underscore form instead of just rejecting the space.
            if (value.IndexOf(' ') >= 0)
                return string.Format("{0} \"{1}\" contains spaces - use underscores ({2}) instead, e.g., \"{3}\".", column, value, PadChar, value.Replace(' ', PadChar));

            if (!s_partCharacters.IsMatch(value))
            {
                // Lowercase letters land here too, since the pattern is case-sensitive; each bad
                // character is listed once, in first-seen order.
                string invalid = new string(value.Where(c => !((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == PadChar)).Distinct().ToArray());
                return string.Format("{0} \"{1}\" contains invalid character(s) \"{2}\" - use only A-Z, 0-9 and {3}.", column, value, invalid, PadChar);
            }

            // Length is checked only after the characters pass, so one message never mixes both
            // problems.
            if (value.Length < length)
                return string.Format("{0} \"{1}\" is {2} characters - must be exactly {3}, pad unused characters with {4}, e.g., \"{5}\".", column, value, value.Length, length, PadChar, value.PadRight(length, PadChar));

            if (value.Length > length)
                return string.Format("{0} \"{1}\" is {2} characters - must be exactly {3}.", column, value, value.Length, length);

            return null;
        }

        /// <summary>
        /// Returns a specific, actionable message when a location or instance number is not
        /// a whole number within range, or null when valid. The parsed number is returned
        /// through the out parameter. With a rounding hint, fractional input (e.g., 1.5) suggests the nearest whole number.
        /// </summary>
        public static string CheckNumberPart(string value, int minimum, int maximum, string column,
            out int number, string roundingHint = null)
        {
            // Stays 0 whenever a message is returned.
            number = 0;

            if (string.IsNullOrWhiteSpace(value))
                return string.Format("{0} is blank - enter a whole number from {1} to {2}.", column, minimum, maximum);

            decimal parsedValue;
            // NumberStyles.Number accepts sign, decimal point, thousands separators and
            // surrounding spaces, but no exponent.
            if (!decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out parsedValue))
                return string.Format("{0} \"{1}\" is not a number - enter a whole number from {2} to {3}.", column, value, minimum, maximum);

            // Fractions are rejected before the range check; the hint rounds half away from zero,
            // so 1.5 suggests 2 and 2.5 suggests 3.
            if (parsedValue != decimal.Truncate(parsedValue))
                return column + " \"" + value + "\" is not a whole number" + (roundingHint == null ? "" :
                    string.Format(" - {0}, e.g., {1:0}", roundingHint, Math.Round(parsedValue, MidpointRounding.AwayFromZero))) + ".";

            // This range check keeps decimal.ToInt32 below within int range, so it cannot
            // overflow.
            if (parsedValue < minimum || parsedValue > maximum)
                return string.Format("{0} \"{1}\" is out of range - enter a whole number from {2} to {3}.", column, value, minimum, maximum);

            number = decimal.ToInt32(parsedValue);
            return null;
        }

        /// <summary>Validates the MisoControlArea configuration setting.</summary>
        public static string CheckControlArea(string controlArea)
        {
            return CheckTextPart(controlArea, ControlAreaLength, "MisoControlArea configuration setting");
        }

        /// <summary>Control area + EMS station + two-digit instance.</summary>
        public static string FormatStationName(MisoConfigRow row)
        {
            // An empty EMS station yields an empty name rather than a partial one.
            if (string.IsNullOrEmpty(row.StnEmsStation))
                return string.Empty;

            // With valid parts this is 4 + 10 + 2 = 16 characters; device ID 7 becomes "07".
            return row.StnControlArea + row.StnEmsStation + FormatNumber(row.StnDeviceID, "00");
        }

        /// <summary>Location + three-digit nominal kV + EMS device + sequence + type.</summary>
        public static string FormatSignalName(MisoConfigRow row)
        {
            if (string.IsNullOrEmpty(row.SigLocation))
                return string.Empty;

            // With a 1-character location, 3-digit kV, 9-character device and 2-character type, a
            // 16-character name leaves one character for the sequence; 69 kV becomes "069".
            return row.SigLocation + FormatNumber(row.SigNominalKV, "000") + row.SigEmsDevice + row.SigSequence + row.SigType;
        }

        /// <summary>Formats a numeric value; non-numeric text is returned as is.</summary>
        public static string FormatNumber(string value, string format)
        {
            decimal parsedValue;
            // Text that does not parse passes through unchanged so it still shows up in the name.
            return decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out parsedValue)
                ? parsedValue.ToString(format, CultureInfo.InvariantCulture)
                : value ?? string.Empty;
        }

        /// <summary>Proposed EMS station segment derived from a device acronym.</summary>
        public static string ProxyEmsStation(string deviceAcronym) => ToSegment(deviceAcronym, EmsStationLength);

        /// <summary>Proposed EMS device segment derived from a device acronym.</summary>
        public static string ProxyEmsDevice(string deviceAcronym) => ToSegment(deviceAcronym, EmsDeviceLength);

        /// <summary>
        /// Null counts as empty; duplicates differing only in case collapse to the first one seen.
        /// </summary>
        internal static string[] DistinctValues(IEnumerable<MisoConfigRow> rows, Func<MisoConfigRow, string> selector)
            => rows.Select(row => selector(row) ?? string.Empty).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }
}
