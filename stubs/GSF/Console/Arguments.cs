// Stand-in for GSF.Console.Arguments: the command line options -name and -name=value.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace GSF.Console
{
    public class Arguments
    {
        private readonly Dictionary<string, string> m_options = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Reads each -name or -name=value argument; a value, or the whole argument, may be quoted.
        /// </summary>
        public Arguments(string commandLine, bool skipFirstArgument)
        {
            MatchCollection arguments = Regex.Matches(commandLine ?? string.Empty, @"(?:""[^""]*""|[^\s""])+");

            for (int i = skipFirstArgument ? 1 : 0; i < arguments.Count; i++)
            {
                string argument = arguments[i].Value.Replace("\"", string.Empty);

                if (argument.Length < 2 || argument[0] != '-')
                    continue;

                int equals = argument.IndexOf('=');
                m_options[equals < 0 ? argument.Substring(1) : argument.Substring(1, equals - 1)] = equals < 0 ? string.Empty : argument.Substring(equals + 1);
            }
        }

        public bool Exists(string argument) => m_options.ContainsKey(argument);

        public bool TryGetValue(string argument, out string value) => m_options.TryGetValue(argument, out value);
    }
}
