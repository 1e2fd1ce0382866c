/*
 * Lazily builds the list of SQL type names that the current NHibernate dialect maps from
 * System.Data.DbType values. QueryExecutor uses the list to decide which columns need a VARCHAR
 * cast.
 */
using System.Runtime.CompilerServices;

using Zalmevan.Common.Utils;

using NHibernate;
using System.Collections.Concurrent;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using System.Collections.Generic;
using NHibernate.Dialect;
using NHibernate.SqlTypes;
using NHibernate.Tool.hbm2ddl;
using System;
using System.Data;
using System.Data.Common;

namespace Zalmevan.ProductCore.DataBase.Pgsql.Debugger;

public class SqlHelper
{
    public static List<string> sqlTypes = new List<string>();

    public static bool isTypesRegistered = false;
    public static List<string> GetAvailableTypes()
    {
        if(!isTypesRegistered)
            RegisterTypes();
        
        return sqlTypes;
    }

    public static void RegisterTypes()
    {
        try
        {
            // If getting the dialect throws, the flag stays false and the next GetAvailableTypes
            // call tries again.
            var dialect = NHibernate.Dialect.Dialect.GetDialect();

            foreach (System.Data.DbType dbType in Enum.GetValues(typeof(System.Data.DbType)))
            {
                try
                {
                    var sqlType = dialect.GetTypeName(new SqlType(dbType));
                    sqlTypes.Add(sqlType);
                }
                catch (Exception)
                {
                    // The dialect has no mapping for this type; skip it.
                }
            }

            // The flag is set only after the loop. DbTypes the dialect cannot map are simply
            // absent, and later calls return the cached list.
            isTypesRegistered = true;
        }
        catch (Exception exception)
        {
            Log.Exception(exception);
        }
    }
}
