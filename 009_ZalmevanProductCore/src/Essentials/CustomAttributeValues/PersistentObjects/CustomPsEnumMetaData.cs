/*
 * Keeps process-wide lookup tables of enum metadata records and maps those records to a database
 * table through NHibernate. LoadFromDb, or add for a single record, indexes each record under
 * every lowercased key of PsEnumGlobalIdentifiers and under its PsEnumIdentifier. It also stores
 * whether each key's value converts to true. The static lookups read only these tables, so they
 * find a record only after loading or adding has put it there.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AutomatedDataCollection.JsonCustomNhibernateType;
using System.Collections.Generic;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Extensions;
using System;

using Zalmevan.ProductCore.Persistence;

namespace Zalmevan.ProductCore.Essentials.CustomAttributeValues.PersistentObjects;

public class CustomPsEnumMetaData
{
    public static bool isIntialized = false;

    private static Dictionary<string, CustomPsEnumMetaData> Items = new Dictionary<string, CustomPsEnumMetaData>();

    private static Dictionary<int, CustomPsEnumMetaData> psEnumMetaDatas = new Dictionary<int, CustomPsEnumMetaData>();

    private static Dictionary<string, bool> isKeyValuePairEnums = new Dictionary<string, bool>();

    public static Dictionary<int, bool> psEnumIdentifierWithVersion = new Dictionary<int, bool>();

    public virtual Dictionary<string, object> PsEnumGlobalIdentifiers { get; set; }

    public virtual string sheetName { get; set; }


    public virtual int PsEnumIdentifier { get; set; }


    public virtual int Version { get; set; }


    public static void initialize()
    {
        LoadFromDb();
    }

    public static void LoadFromDb()
    {
        ExceptionUtil.Try(delegate
        {
            foreach (CustomPsEnumMetaData databaseItem in DBService.FetchDatabaseItems<CustomPsEnumMetaData>())
            {
                foreach (KeyValuePair<string, object> globalIdentifier in databaseItem.PsEnumGlobalIdentifiers)
                {
                    // Keys are lowercased here and in every lookup, so "Region" and "REGION" share
                    // one entry. A key already taken by an earlier row is overwritten by the later
                    // one.
                    Items[globalIdentifier.Key.ToLower()] = databaseItem;


                    // Convert.ToBoolean gives false for null and true for any nonzero number. It
                    // accepts strings only if they read True or False, ignoring case, and throws
                    // FormatException otherwise.
                    isKeyValuePairEnums[globalIdentifier.Key.ToLower()] = Convert.ToBoolean(globalIdentifier.Value);
                }

                psEnumMetaDatas[databaseItem.PsEnumIdentifier] = databaseItem;
            }

            isIntialized = true;

        });
    }

    public static bool add(CustomPsEnumMetaData customPsEnumMetaData, bool perist = false)
    {
        foreach (KeyValuePair<string, object> globalIdentifier in customPsEnumMetaData.PsEnumGlobalIdentifiers)
        {
            Items[globalIdentifier.Key.ToLower()] = customPsEnumMetaData;

            isKeyValuePairEnums[globalIdentifier.Key.ToLower()] = Convert.ToBoolean(globalIdentifier.Value);
        }

        psEnumMetaDatas[customPsEnumMetaData.PsEnumIdentifier] = customPsEnumMetaData;

        // The caches are updated first, so they hold the record even when perist is false or the
        // database write throws.
        if (perist)
            DBService.InsertIfUpdateFails(customPsEnumMetaData);

        return true;
    }

    public static bool isPsEnumIdentifier(string psEnumIdentifier)
    {
        return !(psEnumIdentifier.IsNullOrEmpty()) && Items.ContainsKey(psEnumIdentifier.ToLower());
    }

    public static int getUniqueId(string psEnumIdentifier)
    {

        // Throws KeyNotFoundException for an unknown key; isPsEnumIdentifier tells beforehand
        // whether the lookup will succeed.
        return Items[psEnumIdentifier.ToLower()].PsEnumIdentifier;
    }
    

    public override int GetHashCode()
    {
        return PsEnumIdentifier.GetHashCode();
    }

    /// <summary>
    /// Identity rests on PsEnumIdentifier alone, the mapped Id. Records that differ only in Version
    /// or sheetName are equal and hash alike.
    /// </summary>
    public override bool Equals(object? obj)
    {
        if (obj is CustomPsEnumMetaData customPsEnumMetaData)
        {
            return PsEnumIdentifier == customPsEnumMetaData.PsEnumIdentifier;
        }

        return false;
    }

    public static bool isKeyValuePairEnum(string psEnumGlobalIdentifier)
    {
        return isKeyValuePairEnums[psEnumGlobalIdentifier.ToLower()];
    }

    public virtual bool isVersionUpdated()
    {
        // A cached Version of 3 against this Version of 4 gives true, and 4 against 4 gives false.
        // After add stores this instance, it reports false.
        return !psEnumMetaDatas.ContainsKey(PsEnumIdentifier) || psEnumMetaDatas[PsEnumIdentifier].Version < Version;
    }
}
public class CustomPsEnumMetaDataMap:ClassMapping<CustomPsEnumMetaData>
{
    public CustomPsEnumMetaDataMap()
    {
        Id(x => x.PsEnumIdentifier);
        Property(x => x.sheetName);
        Property(x => x.Version);
        // The whole dictionary is stored in one json column through JsonType rather than in a
        // separate table.
        Property(x => x.PsEnumGlobalIdentifiers, map =>
        {
            map.Type<JsonType<Dictionary<string, object>>>();
            map.Column(col =>col.SqlType("json"));
        });
    }
}
