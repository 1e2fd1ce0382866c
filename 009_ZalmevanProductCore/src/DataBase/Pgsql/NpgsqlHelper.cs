/*
 * Runs raw SQL over Npgsql outside NHibernate. Each method opens its own connection, adds optional
 * parameters, executes and disposes everything before returning, so separate calls share no
 * connection or transaction. Reads either use a caller-supplied row mapper or reflection-based
 * mapping. That mapping matches public properties to columns by underscore-case name.
 */
using Zalmevan.Common.Utils;
using Npgsql;
using NpgsqlTypes;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace Zalmevan.ProductCore.DataBase.Pgsql
{
    public class NpgsqlHelper
    {
        /// <summary>
        /// Initialized once, when the type is first used, and shared by every instance built
        /// without an explicit string.
        /// </summary>
        public static string DefaultConnectionString = PgsqlManager.GetConnectionString();

        private readonly string _connectionString;

        /// <summary>
        /// A null argument falls back to the default, while an empty result from either source
        /// throws.
        /// </summary>
        public NpgsqlHelper(string connectionString = null)
        {
            _connectionString = connectionString ?? DefaultConnectionString;

            if (string.IsNullOrEmpty(_connectionString))
                throw new ArgumentException("Connection string is required.");
        }

        /// <summary>
        /// Runs a trivial query on the default connection and turns any failure, including a bad
        /// connection string, into a logged false.
        /// </summary>
        public static bool TestConnection()
        {
            try
            {
                NpgsqlHelper npgsqlHelper = new NpgsqlHelper();

                npgsqlHelper.ExecuteScalar<int>("SELECT 1");

                Log.Info("Database connection tested successfully...");

                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Database connection test failed.");

                return false;
            }
        }

        public int ExecuteNonQuery(string sql, NpgsqlParameter[] parameters = null)
        {
            using (var conn = new NpgsqlConnection(_connectionString))
            {
                conn.Open();
                using (var cmd = new NpgsqlCommand(sql, conn))
                {
                    if (parameters != null)
                    {
                        cmd.Parameters.AddRange(parameters);
                    }

                    return cmd.ExecuteNonQuery();
                }
            }
        }

        public T ExecuteScalar<T>(string sql, NpgsqlParameter[] parameters = null)
        {
            using (var conn = new NpgsqlConnection(_connectionString))
            {
                conn.Open();

                using (var cmd = new NpgsqlCommand(sql, conn))
                {
                    if (parameters != null)
                    {
                        cmd.Parameters.AddRange(parameters);
                    }

                    var result = cmd.ExecuteScalar();

                    // A null or DBNull result becomes default(T), so for int a NULL and a real 0
                    // both return 0; otherwise ChangeType converts, such as a bigint count into
                    // int.
                    return (result == DBNull.Value || result == null) ? default(T) : (T)Convert.ChangeType(result, typeof(T));
                }
            }
        }

        public List<T> GetList<T>(string sql, NpgsqlParameter[] parameters = null) where T : new()
        {
            return GetList<T>(sql, MapToObject<T>, parameters);
        }

        /// <summary>
        /// The mapper runs once per row while the reader is still open, so it must read the current
        /// row only.
        /// </summary>
        public List<T> GetList<T>(string sql, Func<NpgsqlDataReader, T> map, NpgsqlParameter[] parameters = null)
        {
            var list = new List<T>();

            using (var conn = new NpgsqlConnection(_connectionString))
            {
                conn.Open();
                using (var cmd = new NpgsqlCommand(sql, conn))
                {
                    if (parameters != null)
                    {
                        cmd.Parameters.AddRange(parameters);
                    }

                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            list.Add(map(reader));
                        }
                    }
                }
            }

            return list;
        }

        public T GetUniqueResult<T>(string sql, NpgsqlParameter[] parameters = null) where T : new()
        {
            return GetUniqueResult(sql, MapToObject<T>, parameters);
        }

        /// <summary>
        /// Only the first row is mapped and any further rows are ignored; an empty result returns
        /// default(T), null for reference types.
        /// </summary>
        public T GetUniqueResult<T>(string sql, Func<NpgsqlDataReader, T> map, NpgsqlParameter[] parameters = null)
        {
            using (var conn = new NpgsqlConnection(_connectionString))
            {
                conn.Open();
                using (var cmd = new NpgsqlCommand(sql, conn))
                {
                    if (parameters != null)
                    {
                        cmd.Parameters.AddRange(parameters);
                    }

                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            return map(reader);
                        }
                    }
                }
            }

            return default(T);
        }

        /// <summary>
        /// For each property, scans the reader's columns linearly for a case-insensitive match with
        /// the name produced by StringUtil.CamelCaseToUnderscroreCase.
        /// </summary>
        private T MapToObject<T>(NpgsqlDataReader reader) where T : new()
        {
            T obj = new T();

            var properties = typeof(T).GetProperties();

            foreach (var prop in properties)
            {
                var propName = StringUtil.CamelCaseToUnderscroreCase(prop.Name);

                int ordinal = -1;

                for (int i = 0; i < reader.FieldCount; i++)
                {
                    if (string.Equals(reader.GetName(i), propName, StringComparison.OrdinalIgnoreCase))
                    {
                        ordinal = i;
                        break;
                    }
                }

                // Properties with no matching column keep whatever value the parameterless
                // constructor gave them.
                if (ordinal < 0) continue;

                if (reader.IsDBNull(ordinal))
                {
                    // A NULL column leaves a non-nullable property unchanged rather than throwing.
                    if (IsNullableType(prop.PropertyType))
                    {
                        prop.SetValue(obj, null);
                    }
                }
                else
                {
                    object value = reader[ordinal];

                    // Convert.ChangeType cannot target Nullable<T> directly, so an int? property
                    // converts the value to int first.
                    Type targetType = IsNullableType(prop.PropertyType) ? Nullable.GetUnderlyingType(prop.PropertyType) : prop.PropertyType;

                    prop.SetValue(obj, Convert.ChangeType(value, targetType));
                }
            }

            return obj;
        }

        private bool IsNullableType(Type type)
        => Nullable.GetUnderlyingType(type) != null;
    }
}
