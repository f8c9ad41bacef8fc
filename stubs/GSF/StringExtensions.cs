// Stand-in for the GSF string extensions that the tool calls: key=value; pair strings.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace GSF
{
    public static class StringExtensions
    {
        /// <summary>
        /// Parses "key=value; key=value" into a dictionary whose keys ignore case. A value in braces
        /// may hold ; and =, and braces nest; the outer braces are removed. Keys and values are trimmed.
        /// </summary>
        public static Dictionary<string, string> ParseKeyValuePairs(this string value)
        {
            Dictionary<string, string> pairs = new(StringComparer.OrdinalIgnoreCase);
            StringBuilder pair = new();
            int depth = 0;

            foreach (char character in value + ";")
            {
                if (character == '{')
                    depth++;
                else if (character == '}' && depth > 0)
                    depth--;

                if (character != ';' || depth > 0)
                {
                    pair.Append(character);
                    continue;
                }

                string text = pair.ToString();
                int equals = text.IndexOf('=');
                pair.Clear();

                if (equals < 0 || text.Substring(0, equals).Trim().Length == 0)
                    continue;

                string pairValue = text.Substring(equals + 1).Trim();

                if (pairValue.Length > 1 && pairValue[0] == '{' && pairValue[pairValue.Length - 1] == '}')
                    pairValue = pairValue.Substring(1, pairValue.Length - 2).Trim();

                pairs[text.Substring(0, equals).Trim()] = pairValue;
            }

            return pairs;
        }

        /// <summary>
        /// Joins pairs back into "key=value; key=value", putting a value that holds ; = { or } in braces.
        /// </summary>
        public static string JoinKeyValuePairs(this Dictionary<string, string> pairs) =>
            string.Join("; ", pairs.Select(pair => $"{pair.Key}={(pair.Value.IndexOfAny(new[] { ';', '=', '{', '}' }) < 0 ? pair.Value : "{" + pair.Value + "}")}"));
    }
}
