// Stand-in for the maker's VALRELIO.Services.GSqlWraper.LiteDB over MySqlConnector (MariaDB). The
// connection string is the one named in the call, else "default", from the config's connectionStrings.
// The given SQL's :NAME parameters become the driver's @NAME, never inside a quoted literal.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Text;
using MySqlConnector;
using VALRELIO.Runtime.GSql.Client.ADO;

namespace VALRELIO.Runtime.GSql.Client.ADO
{
    public interface IParameterSet
    {
        /// <summary>A name keeps one value: adding it again replaces the first.</summary>
        void AddWithValue(string name, DbType dbType, object value);
    }
}

namespace VALRELIO.Services.GSqlWraper
{
    public static class LiteDB
    {
        private const string DefaultConnectionName = "default";

        public static int ExecuteNonQuery(string sql, Action<IParameterSet> setParameters)
        {
            return Execute(sql, setParameters, DefaultConnectionName, null, null, command => command.ExecuteNonQuery());
        }

        public static DataSet ExecuteDataSet(string sql, Action<IParameterSet> setParameters, CommandType? commandType, string connectionName, int? commandTimeout)
        {
            return Execute(sql, setParameters, connectionName, commandType, commandTimeout, command =>
            {
                var dataSet = new DataSet();
                new MySqlDataAdapter(command).Fill(dataSet);
                return dataSet;
            });
        }

        public static T ExecuteAndGetInstance<T>(string sql, Action<IDataReader, T> fill, Action<IParameterSet> setParameters) where T : new()
        {
            List<T> list = ExecuteAndGetInstanceList(sql, fill, setParameters);
            return list.Count > 0 ? list[0] : default(T);
        }

        public static List<T> ExecuteAndGetInstanceList<T>(string sql, Action<IDataReader, T> fill, Action<IParameterSet> setParameters) where T : new()
        {
            return Execute(sql, setParameters, DefaultConnectionName, null, null, command =>
            {
                var list = new List<T>();
                using (IDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var item = new T();
                        fill(reader, item);
                        list.Add(item);
                    }
                }
                return list;
            });
        }

        public static bool IsDBNull(this IDataReader reader, string name)
        {
            return reader.IsDBNull(reader.GetOrdinal(name));
        }

        private static TResult Execute<TResult>(string sql, Action<IParameterSet> setParameters, string connectionName,
            CommandType? commandType, int? commandTimeout, Func<MySqlCommand, TResult> work)
        {
            string connectionString = ConfigurationManager.ConnectionStrings[connectionName ?? DefaultConnectionName].ConnectionString;
            using (var connection = new MySqlConnection(connectionString))
            using (var command = new MySqlCommand(ToDriverParameters(sql), connection))
            {
                command.CommandType = commandType ?? CommandType.Text;
                if (commandTimeout.HasValue)
                {
                    command.CommandTimeout = commandTimeout.Value;
                }
                if (setParameters != null)
                {
                    setParameters(new ParameterSet(command));
                }
                connection.Open();
                return work(command);
            }
        }

        private static string ToDriverParameters(string sql)
        {
            var result = new StringBuilder(sql.Length);
            char quote = '\0';
            for (int i = 0; i < sql.Length; i++)
            {
                char c = sql[i];
                if (quote != '\0')
                {
                    if (c == quote)
                    {
                        quote = '\0';
                    }
                }
                else if (c == '\'' || c == '"' || c == '`')
                {
                    quote = c;
                }
                else if (c == ':' && i + 1 < sql.Length && (char.IsLetter(sql[i + 1]) || sql[i + 1] == '_'))
                {
                    c = '@';
                }
                result.Append(c);
            }
            return result.ToString();
        }

        private class ParameterSet : IParameterSet
        {
            private readonly MySqlCommand _command;

            public ParameterSet(MySqlCommand command)
            {
                _command = command;
            }

            public void AddWithValue(string name, DbType dbType, object value)
            {
                string parameterName = "@" + name;
                if (_command.Parameters.Contains(parameterName))
                {
                    _command.Parameters.RemoveAt(parameterName);
                }
                var parameter = _command.CreateParameter();
                parameter.ParameterName = parameterName;
                parameter.DbType = dbType;
                parameter.Value = value ?? DBNull.Value;
                _command.Parameters.Add(parameter);
            }
        }
    }
}
