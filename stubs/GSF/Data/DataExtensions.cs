// Stand-in for the GSF.Data command extensions that the tool calls.
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;

namespace GSF.Data
{
    public static class DataExtensions
    {
        /// <summary>
        /// Runs the SQL with the values given to its @name parameter markers, in their order of appearance.
        /// </summary>
        public static int ExecuteNonQuery(this IDbCommand command, string sql, params object[] parameters)
        {
            command.SetQuery(sql, Regex.Matches(sql, @"@\w+").Cast<Match>().Select(match => match.Value).Distinct().ToArray(), parameters);
            return command.ExecuteNonQuery();
        }

        /// <summary>
        /// Sets the SQL and gives each parameter name the value at its index.
        /// </summary>
        internal static void SetQuery(this IDbCommand command, string sql, string[] names, object[] parameters)
        {
            command.CommandText = sql;

            for (int i = 0; i < names.Length && i < parameters.Length; i++)
            {
                IDbDataParameter parameter = command.CreateParameter();
                parameter.ParameterName = names[i];
                parameter.Value = parameters[i] ?? System.DBNull.Value;
                command.Parameters.Add(parameter);
            }
        }
    }
}
