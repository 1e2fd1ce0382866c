/*
 * Persists arbitrary objects as JSON rows through NHibernate and reads them back as their stored
 * runtime types. Put runs any handler registered for the category, serializes the result with
 * Json.NET, records its assembly-qualified type name and inserts a row keyed by id. Update
 * rewrites only the JSON of an existing row. Get, GetMatching and GetBy find rows by exact id, a
 * LIKE pattern or equality on a column, and rebuild values from the stored type name. Get always
 * bumps lastUsedTime and usageCount, the other two only on request, and every lookup logs
 * exceptions and falls back to default or an empty dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.DataSync;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Configurations.Entities;
using Newtonsoft.Json;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Util;

namespace Zalmevan.ProductCore.Essentials.DataPreserver
{
    public class DataPreserver
    {
        public static string PricingParamsState = "PricingParamsState";
        public static string CategoryNameProduct = "Product";

        /// <summary>
        /// Members are virtual because NHibernate maps this class through DataPreserverMap and
        /// overrides them in proxies.
        /// </summary>
        public virtual string id { get; set; }
        public virtual string data { get; set; }
        public virtual string type { get; set; }
        public virtual string category { get; set; }
        public virtual string updatedBy { get; set; }
        public virtual DateTime createdTime { get; set; }
        public virtual DateTime lastUsedTime { get; set; }
        public virtual int usageCount { get; set; }

        /// <summary>
        /// Category-keyed transforms applied in Put before serialization; the static constructor
        /// creates the dictionary and no code here removes entries.
        /// </summary>
        private static readonly Dictionary<string, Func<object, object>> Handlers = null;

        static DataPreserver()
        {
            Handlers = new Dictionary<string, Func<object, object>>();
        }

        /// <summary>
        /// A duplicate name keeps the first handler, logs an error and returns false.
        /// </summary>
        public static bool RegisterHandler(string name, Func<object, object> handler)
        {
            if (!Handlers.ContainsKey(name))
            {
                Handlers.Add(name, handler);
                return true;
            }
            else
            {
                Log.Error($"type {name} is already registered");
                return false;
            }
        }

        /// <summary>
        /// Returns the row id when the insert succeeds and null otherwise; without an id a new GUID
        /// string is used, so each such call creates a new row. data must be non-null after any
        /// handler runs, since its runtime type is read.
        /// </summary>
        public static object Put(object data, string name, string source, string id = null)
        {
            var dataPreserverRepo = new DataPreserver() { id = id ?? $"{Guid.NewGuid().ToString()}", createdTime = DateTime.UtcNow, lastUsedTime = DateTime.UtcNow };

            if (Handlers.ContainsKey(name))
            {
                // The handler's return value replaces data, so the stored type and JSON describe
                // the transformed object, not the argument.
                data = Handlers[name](data);
            }

            dataPreserverRepo.type = data.GetType().AssemblyQualifiedName;
            dataPreserverRepo.data = JsonConvert.SerializeObject(data);
            dataPreserverRepo.updatedBy = source;
            dataPreserverRepo.category = name;

            if (DBService.Insert(dataPreserverRepo))
            {
                return dataPreserverRepo.id;
            }
            return null;
        }

        /// <summary>
        /// Returns true only when a row with the id exists and DBService.Update was called; a
        /// missing row or any exception yields false. The type column keeps the value written by
        /// Put, so later reads deserialize the new JSON into that type.
        /// </summary>
        public static bool Update(object data, string id)
        {
            bool result = false;
            try
            {
                using (ISession session = DBService.GetSession())
                {
                    var model = session.CreateCriteria<DataPreserver>()
                        .Add(Restrictions.Eq("id", id))
                        .List<DataPreserver>();
                    if (model != null && model.Count > 0)
                    {
                        var data1 = model.First();
                        data1.data = JsonConvert.SerializeObject(data);
                        DBService.Update(data1);
                        result = true;
                    }
                    else
                    {
                        Log.Error($"There is no matching record found for id {id} in data preserver");
                    }

                }
            }
            catch (Exception e)
            {
                Log.Exception(e);

            }
            return result;
        }

        /// <summary>
        /// Each found row has lastUsedTime stamped and usageCount incremented before deserializing.
        /// A missing row returns default(T); a value that cannot be cast to T throws
        /// InvalidCastException, is logged by the catch block and also ends as default(T).
        /// </summary>
        public static T Get<T>(string id)
        {
            try
            {
                using (ISession session = DBService.GetSession())
                {
                    var model = session.CreateCriteria<DataPreserver>()
                                 .Add(Restrictions.Eq("id", id))
                                 .List<DataPreserver>();
                    if (model != null && model.Count > 0)
                    {
                        var data = model.First();
                        data.lastUsedTime = DateTime.UtcNow;
                        data.usageCount = data.usageCount + 1;
                        DBService.Update(data);

                        // The generic DeserializeObject is closed over the stored type and invoked
                        // statically with the JSON, so the object is rebuilt as its stored type
                        // and only then cast to T.
                        var method = typeof(JsonConvert).GetMethod("DeserializeObject", generic: true);
                        var type = Type.GetType(data.type);

                        var result = GenericUtil.InvokeGenericMethod(method, type, null, new object[] { data.data });

                        return (T)result;
                    }
                    else
                    {
                        Log.Error($"There is no matching record found for id {id} in data preserver");
                        return default(T);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return default(T);
        }

        /// <summary>
        /// matchPattern is an SQL LIKE pattern on columnName, so with the defaults "abc%" returns
        /// every row whose id starts with abc, keyed by id. One failing item, such as a value that
        /// is not a T, makes the whole call return an empty dictionary.
        /// </summary>
        public static Dictionary<string, T> GetMatching<T>(string matchPattern, string columnName = "id", bool isUpdateUsage = false) where T : class
        {
            try
            {
                using (ISession session = DBService.GetSession())
                {
                    var model = session.CreateCriteria<DataPreserver>()
                                 .Add(Restrictions.Like(columnName, matchPattern))
                                 .List<DataPreserver>();

                    var kvp = new Dictionary<string, T>();
                    if (model != null && model.Count > 0)
                    {
                        model.ForEach(item =>
                        {
                            if (isUpdateUsage)
                            {
                                item.lastUsedTime = DateTime.UtcNow;
                                item.usageCount = item.usageCount + 1;
                                DBService.Update(item);
                            }
                            kvp.Add(item.id, (T)item.data.DeserializeFromJsonUsingType(Type.GetType(item.type)));
                        });
                        return kvp;
                    }
                    else
                    {
                        Log.Error($"There is no matching record found for pattern:{matchPattern} in column:{columnName} in data preserver");
                        return new Dictionary<string, T>();
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
                if (e is InvalidCastException) Log.Error("This exception caused when one or more data is not in the type of given generic type T");
            }

            return new Dictionary<string, T>();
        }

        /// <summary>
        /// Like GetMatching but with equality on columnName, category by default, and each value
        /// returned as object in its stored type through the same reflective DeserializeObject call
        /// Get uses.
        /// </summary>
        public static Dictionary<string, object> GetBy<T>(string productConfig, string columnName = "category",
            bool isUpdateUsage = false) where T : class
        {
            try
            {
                using (ISession session = DBService.GetSession())
                {
                    var model = session.CreateCriteria<DataPreserver>()
                        .Add(Restrictions.Eq(columnName, productConfig))
                        .List<DataPreserver>();

                    var kvp = new Dictionary<string, object>();
                    if (model != null && model.Count > 0)
                    {
                        model.ForEach(item =>
                        {
                            if (isUpdateUsage)
                            {
                                item.lastUsedTime = DateTime.UtcNow;
                                item.usageCount = item.usageCount + 1;
                                DBService.Update(item);
                            }

                            var method = typeof(JsonConvert).GetMethod("DeserializeObject", generic: true);
                            var type = Type.GetType(item.type);

                            var result = GenericUtil.InvokeGenericMethod(method, type, null, new object[] { item.data });
                            kvp.Add(item.id, result);
                        });
                        return kvp;
                    }
                    else
                    {
                        Log.Error($"There is no matching record found for category {productConfig} in data preserver");
                        return new Dictionary<string, object>();
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return new Dictionary<string, object>();
        }
    }
}
