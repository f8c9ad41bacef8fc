// Stand-in for GSF.Data.Model.TableOperations: records of the table named as T, columns named as its
// properties, the ID column assigned by the database.
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;

namespace GSF.Data.Model
{
    public class TableOperations<T> where T : class, new()
    {
        /// <summary>
        /// This stub always takes the property named ID as the database-assigned key and the class
        /// name as the table, whereas GSF reads both from attributes on the model when they are
        /// present.
        /// </summary>
        private const string KeyColumn = "ID";
        private static readonly PropertyInfo[] s_properties = typeof(T).GetProperties().Where(property => property.CanWrite).ToArray();
        private static readonly PropertyInfo[] s_valueProperties = s_properties.Where(property => property.Name != KeyColumn).ToArray();
        private readonly AdoDataConnection m_connection;

        public TableOperations(AdoDataConnection connection)
        {
            m_connection = connection;
        }

        public T QueryRecordWhere(string filterExpression, params object[] parameters) =>
            QueryRecordsWhere(filterExpression, parameters).FirstOrDefault();

        public IEnumerable<T> QueryRecordsWhere(string filterExpression, params object[] parameters)
        {
            DataTable table = m_connection.RetrieveData($"SELECT {string.Join(", ", s_properties.Select(property => property.Name))} FROM {typeof(T).Name} WHERE {filterExpression}", parameters);

            return table.Rows.Cast<DataRow>().Select(row =>
            {
                T record = new();

                foreach (PropertyInfo property in s_properties)
                    property.SetValue(record, AdoDataConnection.ChangeType(row[property.Name], property.PropertyType));

                return record;
            }).ToList();
        }

        public int AddNewRecord(T record) =>
            m_connection.ExecuteNonQuery($"INSERT INTO {typeof(T).Name} ({string.Join(", ", s_valueProperties.Select(property => property.Name))}) VALUES ({string.Join(", ", s_valueProperties.Select((_, index) => $"{{{index}}}"))})", s_valueProperties.Select(property => property.GetValue(record)).ToArray());

        public int UpdateRecord(T record) =>
            m_connection.ExecuteNonQuery($"UPDATE {typeof(T).Name} SET {string.Join(", ", s_valueProperties.Select((property, index) => $"{property.Name} = {{{index}}}"))} WHERE {KeyColumn} = {{{s_valueProperties.Length}}}", s_valueProperties.Select(property => property.GetValue(record)).Append(typeof(T).GetProperty(KeyColumn).GetValue(record)).ToArray());
    }
}
