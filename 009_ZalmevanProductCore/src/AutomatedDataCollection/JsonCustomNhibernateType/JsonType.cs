using System;
using System.Data;
using System.Data.Common;
using Newtonsoft.Json;
using NHibernate.Engine;
using NHibernate.SqlTypes;
using NHibernate.UserTypes;
using Npgsql;
using NpgsqlTypes;

namespace Zalmevan.ProductCore.AutomatedDataCollection.JsonCustomNhibernateType
{
    /// <summary>
    /// Stores a property of type T as one JSON column: the whole value is serialized on write and
    /// rebuilt on read, so a change to any part rewrites the column.
    /// </summary>
    [Serializable]
    public class JsonType<T> : IUserType
    {
        public SqlType[] SqlTypes
        {
            get { return new SqlType[] { new NpgsqlExtendedSqlType(DbType.Object, NpgsqlDbType.Json) }; }
        }

        public Type ReturnedType
        {
            get { return typeof(T); }
        }

        public bool IsMutable
        {
            get { return true; }
        }

        /// <summary>
        /// Compares by JSON text, so two collections with the same content are equal and a change
        /// inside the value marks the entity dirty.
        /// </summary>
        public new bool Equals(object x, object y)
        {
            if (ReferenceEquals(x, y))
                return true;
            if (x == null || y == null)
                return false;
            return JsonConvert.SerializeObject(x) == JsonConvert.SerializeObject(y);
        }

        public int GetHashCode(object x)
        {
            return x == null ? 0 : JsonConvert.SerializeObject(x).GetHashCode();
        }

        public object NullSafeGet(DbDataReader rs, string[] names, ISessionImplementor session, object owner)
        {
            if (names.Length != 1)
                throw new InvalidOperationException($"One column name expected but received {names.Length}");

            var value = rs[names[0]];
            if (value == null || value is DBNull)
                return null;

            var json = value as string ?? value.ToString();
            return JsonConvert.DeserializeObject<T>(json);
        }

        /// <summary>
        /// Sends the JSON text typed as json, so Npgsql does not send it as plain text.
        /// </summary>
        public void NullSafeSet(DbCommand cmd, object value, int index, ISessionImplementor session)
        {
            var parameter = cmd.Parameters[index];
            if (parameter is NpgsqlParameter npgsqlParameter)
                npgsqlParameter.NpgsqlDbType = ((NpgsqlExtendedSqlType)SqlTypes[0]).NpgDbType;

            parameter.Value = value == null ? DBNull.Value : JsonConvert.SerializeObject(value);
        }

        /// <summary>
        /// A copy through JSON, so later changes to the entity's value do not alter the snapshot
        /// that dirty checks compare against.
        /// </summary>
        public object DeepCopy(object value)
        {
            if (value == null)
                return null;
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value));
        }

        public object Replace(object original, object target, object owner)
        {
            return DeepCopy(original);
        }

        public object Assemble(object cached, object owner)
        {
            return cached is string json ? JsonConvert.DeserializeObject<T>(json) : DeepCopy(cached);
        }

        public object Disassemble(object value)
        {
            return value == null ? null : JsonConvert.SerializeObject(value);
        }
    }
}
