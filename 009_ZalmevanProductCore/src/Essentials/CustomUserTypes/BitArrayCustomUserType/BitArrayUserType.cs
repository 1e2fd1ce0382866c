/*
 * Maps bit sets to a PostgreSQL varbit column through Npgsql for NHibernate. A mapped property can
 * be a plain BitArray or one of the wrappers: BitArray128, BitArray256, BitArray512,
 * BitArrayEnum<> or BitArrayDynamic<>. When writing, NullSafeSet unwraps any wrapper to its inner
 * BitArray. When reading, NullSafeGet wraps the column value back into the type named by the type
 * field, which SetParameterValues fills from the mapping parameters. Equals and DeepCopy use the
 * same unwrapping, so dirty checking compares bits rather than wrapper references.
 * NpgsqlExtendedSqlType carries the Npgsql db type next to the generic DbType.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Zalmevan.ProductCore.Essentials.CustomUserTypes.GenericT;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using Newtonsoft.Json;
using NHibernate;
using NHibernate.Engine;
using NHibernate.Properties;
using NHibernate.SqlTypes;
using NHibernate.UserTypes;
using Npgsql;
using NpgsqlTypes;

namespace Zalmevan.ProductCore.Essentials.CustomUserTypes.BitArrayCustomUserType;

[Serializable]
public class BitArrayUserType : IUserType, IParameterizedType
{
    /// <summary>
    /// Set from the mapping's parameter (its one value, whatever its name); empty leaves reads as plain BitArray or null.
    /// </summary>
    public String type = "";

    public SqlType[] SqlTypes
    {
        // A new array is built on each access. NullSafeSet reads element 0 of it to set the
        // parameter's types.
        get { return new SqlType[] {new NpgsqlExtendedSqlType(DbType.Binary, NpgsqlDbType.Varbit)}; }
    }


    public Type ReturnedType
    {
        get { return typeof(BitArray); }
    }

    public bool IsMutable
    {
        get { return true; }
    }

    /// <summary>
    /// Values are unwrapped before comparing, so a BitArray128 and a plain BitArray holding the
    /// same bits are equal. Arrays of different lengths are unequal, for example 3 bits against 4,
    /// and equal lengths are then compared bit by bit.
    /// </summary>
    public new bool Equals(object x, object y)
    {
        if (x == y)
            return true;
        if (x == null || y == null)
            return false;
        var a = ToBitArray(x);
        var b = ToBitArray(y);
        if (a == b)
            return true;
        if (a == null || b == null || a.Length != b.Length)
            return false;
        for (int i = 0; i < a.Length; i++)
        {
            if (a[i] != b[i])
                return false;
        }
        return true;
    }

    /// <summary>
    /// The fixed-size wrappers are matched by exact type, so a subclass of one falls through to the
    /// final cast. Generic wrappers are read by reflection through a property named bitArray. Any
    /// other value must already be a BitArray, or the cast throws InvalidCastException.
    /// </summary>
    private static BitArray ToBitArray(object value)
    {
        if (value == null)
            return null;
        if (value.GetType() == typeof(BitArray128))
            return (BitArray)(BitArray128)value;
        if (value.GetType() == typeof(BitArray256))
            return (BitArray)(BitArray256)value;
        if (value.GetType() == typeof(BitArray512))
            return (BitArray)(BitArray512)value;
        if (value.GetType().IsGenericType && (value.GetType().GetGenericTypeDefinition() == typeof(BitArrayEnum<>) || value.GetType().GetGenericTypeDefinition() == typeof(BitArrayDynamic<>)))
            return (BitArray)value.GetType().GetProperty("bitArray").GetValue(value);
        return (BitArray)value;
    }

    public int GetHashCode(object x)
    {
        return x.GetHashCode();
    }

    public void NullSafeSet(DbCommand cmd, object value, int index, ISessionImplementor session)
    {
        var iDataParameter = cmd.Parameters[index];
        // Only an NpgsqlParameter gets the varbit type. A parameter from another provider keeps
        // whatever type it already had.
        var parameter = iDataParameter as NpgsqlParameter;
        if (parameter != null)
        {
            parameter.DbType = SqlTypes[0].DbType;
            parameter.NpgsqlDbType = ((NpgsqlExtendedSqlType)SqlTypes[0]).NpgDbType;
        }
        if (value == null)
            iDataParameter.Value = DBNull.Value;
        else
        {
            if (value.GetType() == typeof(BitArray128))
            {
                iDataParameter.Value = (BitArray)(BitArray128)value;
            }
            else if (value.GetType() == typeof(BitArray256))
            {
                iDataParameter.Value = (BitArray)(BitArray256)value;
            }
            else if (value.GetType() == typeof(BitArray512))
            {
                iDataParameter.Value = (BitArray)(BitArray512)value;
            }
            else if (value.GetType().IsGenericType && (value.GetType().GetGenericTypeDefinition() == typeof(BitArrayEnum<>) || value.GetType().GetGenericTypeDefinition() == typeof(BitArrayDynamic<>)))
            {
                iDataParameter.Value = (BitArray)value.GetType().GetProperty("bitArray").GetValue(value);
                // A generic wrapper whose inner array is null is written as SQL NULL, the same as
                // a null value.
                if (iDataParameter.Value == null)
                {
                    iDataParameter.Value = DBNull.Value;
                }
            }
            else
            {
                iDataParameter.Value = value;
            }
        }
    }

    public object NullSafeGet(DbDataReader rs, String[] names, ISessionImplementor session, object owner)
    {
        if (names.Length != 1)
            throw new InvalidOperationException($"One column name expected but received {names.Length}");
        
        // A NULL column is not always read back as null. Fixed-size identifiers give a new
        // parameterless wrapper, and generic identifiers give an instance built from the string
        // "null". "BitArray" and unknown identifiers give null.
        if (rs[names[0]].GetType() == typeof(DBNull))
        {
            return ConvertToAptBitArrayType(type);
        }

        // The cast relies on Npgsql returning a bit varying column as a BitArray.
        return ConvertToAptBitArrayType(type, (BitArray) rs[names[0]]);
    }

    /// <summary>
    /// The bits are copied into a new BitArray, so later changes to the entity leave NHibernate's
    /// snapshot unchanged. A generic wrapper is rebuilt through its constructor that takes a
    /// BitArray, and one with a null inner array copies to null.
    /// </summary>
    public object DeepCopy(object value)
    {
        if (value == null)
            return null;

        if (value.GetType() == typeof(BitArray128))
        {
            return new BitArray128(new BitArray((BitArray)(BitArray128)value));
        }
        else if (value.GetType() == typeof(BitArray256))
        {
            return new BitArray256(new BitArray((BitArray)(BitArray256)value));
        }
        else if (value.GetType() == typeof(BitArray512))
        {
            return new BitArray512(new BitArray((BitArray)(BitArray512)value));
        }
        else if (value.GetType().IsGenericType && (value.GetType().GetGenericTypeDefinition() == typeof(BitArrayEnum<>) || value.GetType().GetGenericTypeDefinition() == typeof(BitArrayDynamic<>)))
        {
            var bitArray = (BitArray)value.GetType().GetProperty("bitArray").GetValue(value);
            if (bitArray == null)
            {
                return null;
            }
            return Activator.CreateInstance(value.GetType(), args:new BitArray(bitArray));
        }
        else
        {
            return new BitArray((BitArray)value);
        }
    }

    /// <summary>
    /// Replace, Assemble and Disassemble all hand values back unchanged, without going through
    /// DeepCopy.
    /// </summary>
    public object Replace(object original, object target, object owner)
    {
        return original;
    }

    public object Assemble(object cached, object owner)
    {
        return cached;
    }

    public object Disassemble(object value)
    {
        return value;
    }

    public void SetParameterValues(IDictionary<string, string> parameters)
    {
        // The mappings name their one parameter in several ways (type, cl, Type, Value, assemblyQualifiedName, …).
        if (parameters is null || parameters.Count == 0)
            return;
        // A key named exactly "type" wins. Without it, the first value in the dictionary's
        // enumeration order is taken.
        type = parameters.ContainsKey("type") ? parameters["type"] : parameters.Values.First();
    }

    /// <summary>
    /// Identifiers are checked in a fixed order. The three fixed-size identifier strings come
    /// first. Next comes any identifier that Type.GetType resolves to a generic type, such as the
    /// assembly-qualified name of BitArrayDynamic&lt;LicenseHoldingType&gt;. Every other
    /// identifier, including an empty one, returns data unchanged.
    /// </summary>
    public object ConvertToAptBitArrayType(string typeIdentifier, BitArray data = null)
    {
        if (typeIdentifier == BitArray128.TypeIdentifierString)
        {
            if (data == null)
            {
                return new BitArray128();
            }
            else
            {
                return new BitArray128(data);    
            }
            
        }
        else if (typeIdentifier == BitArray256.TypeIdentifierString)
        {
            if (data == null)
            {
                return new BitArray256();
            }

            return new BitArray256(data);
        }
        else if (typeIdentifier == BitArray512.TypeIdentifierString)
        {
            if (data == null)
            {
                return new BitArray512();
            }
            return new BitArray512(data);
        }
        else if (!String.IsNullOrEmpty(typeIdentifier) && Type.GetType(typeIdentifier) != null && Type.GetType(typeIdentifier).IsGenericType)
        {
            var type = Type.GetType(typeIdentifier);
            if (data == null)
            {
                // The string "null" is passed as the only constructor argument. The generic type
                // therefore needs a constructor that accepts a string, or Activator throws
                // MissingMethodException.
                return Activator.CreateInstance(type, args:"null");
            }
            return Activator.CreateInstance(type, args:data);
        }
        else if (typeIdentifier == ("BitArray"))
        {
            return data;
        }

        return data;
    }
    
}

[Serializable]
public class NpgsqlExtendedSqlType : SqlType 
{
    private readonly NpgsqlDbType _npgDbType;

    public NpgsqlExtendedSqlType(DbType dbType, NpgsqlDbType npgDbType) : base(dbType)
    {
        _npgDbType = npgDbType;
    }

    public NpgsqlExtendedSqlType(DbType dbType, NpgsqlDbType npgDbType, int length) : base(dbType, length)
    {
        _npgDbType = npgDbType;
    }

    public NpgsqlExtendedSqlType(DbType dbType, NpgsqlDbType npgDbType, byte precision, byte scale) : base(dbType, precision, scale)
    {
        _npgDbType = npgDbType;
    }

    public NpgsqlDbType NpgDbType
    {
        get { return _npgDbType; }
    }
}
