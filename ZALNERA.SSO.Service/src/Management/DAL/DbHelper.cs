/*
 * Runs parameterized SQL against PostgreSQL through Npgsql. Each call opens a new connection from
 * the ConnectionString setting and disposes it when the call returns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Npgsql;
using ZALNERA.SSO.Utility;

namespace ZALNERA.SSO.Management.DAL
{
    /// <summary>
    /// 数据库访问（PostgreSQL），连接字符串为 Setting.xml 的 ConnectionString，参数依次名为 @p0、@p1…
    /// </summary>
    internal static class DbHelper
    {
        public static List<T> Query<T>(string sql, Func<IDataRecord, T> map, params object[] parameters)
        {
            // Rows are mapped into a list inside Run, so reading finishes before the connection is
            // disposed. No rows gives an empty list.
            return Run(sql, parameters, command =>
            {
                var list = new List<T>();
                using (IDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        list.Add(map(reader));
                    }
                }
                return list;
            });
        }

        public static int Execute(string sql, params object[] parameters)
        {
            return Run(sql, parameters, command => command.ExecuteNonQuery());
        }

        /// <summary>
        /// 读取字段，NULL 时为类型的默认值
        /// </summary>
        public static T Field<T>(this IDataRecord record, string name)
        {
            object value = record[name];
            // The unboxing cast needs the column's exact .NET type, so for example a bigint column
            // read as int throws InvalidCastException.
            return value == DBNull.Value ? default(T) : (T)value;
        }

        private static T Run<T>(string sql, object[] parameters, Func<NpgsqlCommand, T> action)
        {
            using (var connection = new NpgsqlConnection(SSOSettings.Instance.Value("ConnectionString")))
            using (var command = new NpgsqlCommand(sql, connection))
            {
                for (int i = 0; i < parameters.Length; i++)
                {
                    // Parameters are named by position (p0, p1 and so on), and a null argument is
                    // sent as DBNull.
                    command.Parameters.AddWithValue("p" + i, parameters[i] ?? DBNull.Value);
                }
                // The connection opens only after the parameters are bound, and the using blocks
                // dispose it even when the action throws.
                connection.Open();
                return action(command);
            }
        }
    }
}
