// Stand-in for GSF.Data.AdoDataConnection: a database connection opened through the ADO.NET provider
// that the DataProviderString names (AssemblyName, ConnectionType, AdapterType); {0}, {1}... in SQL are parameters.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace GSF.Data
{
    public class AdoDataConnection : IDisposable
    {
        private readonly Type m_adapterType;

        public AdoDataConnection(string connectionString, string dataProviderString)
        {
            Dictionary<string, string> provider = dataProviderString.ParseKeyValuePairs();
            Assembly assembly = Assembly.Load(new AssemblyName(provider["AssemblyName"]));

            m_adapterType = assembly.GetType(provider["AdapterType"], true);
            Connection = (IDbConnection)Activator.CreateInstance(assembly.GetType(provider["ConnectionType"], true));
            Connection.ConnectionString = connectionString;
            Connection.Open();
        }

        public IDbConnection Connection { get; }

        public T ExecuteScalar<T>(string sqlFormat, params object[] parameters)
        {
            using IDbCommand command = CreateCommand(sqlFormat, parameters);
            return (T)ChangeType(command.ExecuteScalar(), typeof(T));
        }

        public int ExecuteNonQuery(string sqlFormat, params object[] parameters)
        {
            using IDbCommand command = CreateCommand(sqlFormat, parameters);
            return command.ExecuteNonQuery();
        }

        public DataTable RetrieveData(string sqlFormat, params object[] parameters)
        {
            using IDbCommand command = CreateCommand(sqlFormat, parameters);
            IDbDataAdapter adapter = (IDbDataAdapter)Activator.CreateInstance(m_adapterType);
            DataSet data = new();

            adapter.SelectCommand = command;
            adapter.Fill(data);

            return data.Tables[0];
        }

        /// <summary>
        /// Puts the named parameter markers in place of {0}, {1}...
        /// </summary>
        public string ParameterizedQueryString(string format, params string[] parameterNames) =>
            string.Format(format, parameterNames.Select(name => (object)("@" + name)).ToArray());

        /// <summary>
        /// Returns the bool unchanged for any provider in this stub, whereas GSF converts it to an
        /// integer for Oracle.
        /// </summary>
        public object Bool(bool value) => value;

        public void Dispose() => Connection.Dispose();

        private IDbCommand CreateCommand(string sqlFormat, object[] parameters)
        {
            IDbCommand command = Connection.CreateCommand();
            string[] names = parameters.Select((_, index) => $"p{index}").ToArray();

            // Bound by name, so {1} may come before {0} in the SQL
            command.SetQuery(ParameterizedQueryString(sqlFormat, names), names.Select(name => "@" + name).ToArray(), parameters);
            return command;
        }

        /// <summary>
        /// Converts a database value to the type asked for; DBNull becomes null or the type's default.
        /// </summary>
        internal static object ChangeType(object value, Type type)
        {
            Type valueType = Nullable.GetUnderlyingType(type) ?? type;

            if (value is null || value is DBNull)
                return valueType == type && type.IsValueType ? Activator.CreateInstance(type) : null;

            if (valueType.IsInstanceOfType(value))
                return value;

            return valueType == typeof(Guid) ? Guid.Parse(value.ToString()) : Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
        }
    }
}
