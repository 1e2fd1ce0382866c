using DotLiquid.Exceptions;
using NHibernate.SqlTypes;
using Npgsql;
using NpgsqlTypes;
using System;
using System.Data;

namespace Zalmevan.ProductCore.AutomatedDataCollection.JsonCustomNhibernateType
{
    /// <summary>Implementation that add support to some specific IDbDataParameter properties.</summary>
    [Serializable]
    public class NpgsqlExtendedSqlType : SqlType
    {
        /// <summary>
        /// Only this class holds the Npgsql-specific type. DbType, length, precision and scale are
        /// kept by the base SqlType.
        /// </summary>
        private readonly NpgsqlDbType _npgDbType;

        #region Constructor

        /// <summary>Initialize a new instance of <see cref="NpgsqlExtendedSqlType" /> class.</summary>
        /// <param name="dbType">The <see cref="DbType" />.</param>
        /// <param name="npgDbType">The <see cref="NpgsqlDbType" />.</param>
        public NpgsqlExtendedSqlType(DbType dbType, NpgsqlDbType npgDbType) : base(dbType)
        {
            _npgDbType = npgDbType;
        }

        /// <summary>Initialize a new instance of <see cref="NpgsqlExtendedSqlType" /> class.</summary>
        /// <param name="dbType">The <see cref="DbType" />.</param>
        /// <param name="npgDbType">The <see cref="NpgsqlDbType" />.</param>
        /// <param name="length">The length.</param>
        public NpgsqlExtendedSqlType(DbType dbType, NpgsqlDbType npgDbType, int length) : base(dbType, length)
        {
            _npgDbType = npgDbType;
        }
        
        /// <summary>Initialize a new instance of <see cref="NpgsqlExtendedSqlType" /> class.</summary>
        /// <param name="dbType">The <see cref="DbType" />.</param>
        /// <param name="npgDbType">The <see cref="NpgsqlDbType" />.</param>
        /// <param name="precision">The precision to use with this <see cref="IDbDataParameter" />.</param>
        /// <param name="scale">The scale to use with this <see cref="IDbDataParameter" />.</param>
        public NpgsqlExtendedSqlType(DbType dbType, NpgsqlDbType npgDbType, byte precision, byte scale)
            : base(dbType, precision, scale)
        {
            _npgDbType = npgDbType;
        }

        #endregion Constructor

        /// <summary>The <see cref="NpgsqlDbType" /> property value sets to <c>IDbDataParameter</c>.</summary>
        public NpgsqlDbType NpgDbType => _npgDbType;
    }
}
