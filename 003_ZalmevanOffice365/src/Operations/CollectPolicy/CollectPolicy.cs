/*
 * When the CollectPolicy config entry exists and is true, collects policy data for each tenant
 * from Graph, Teams and Outlook REST sources, grouped by resource. Each returned record is turned
 * into an instance of the type found for the source's destination table, then all rows for a
 * tenant are bulk written and added to change tracking. JSON records are mapped onto properties by
 * reflection, while Outlook results already have the target type. After each row is built, a
 * static callback named in the source can adjust it. A failing source or resource is logged and
 * skipped, so the others still load.
 */
using Module = Zalmevan.Office365.Operations.Auth.DelegatedServiceApp.Module;
using System.ComponentModel;
using System.Net;
using System.Reflection;
using Zalmevan.Common;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Exchange.Operations.Reporting;
using Zalmevan.Office365.Operations.Auth;
using Zalmevan.Office365.Operations.Auth.DelegatedServiceApp;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Essentials.DynamicTable;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.History;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Utils;
using Newtonsoft.Json;

namespace Zalmevan.Office365.Operations.CollectPolicy;

public class CollectPolicy
{
    public static void CollectionController()
    {
        if (ProductCore.AppEnvironment.AppConfig.HasConfig("CollectPolicy") && ProductCore.AppEnvironment.AppConfig.ReadConfig<bool>("CollectPolicy"))
        {
            var deleteScheduledTenantIds = TenantInfo.GetAllTenantIds(true);

            foreach (var tenantId in deleteScheduledTenantIds)
            {
                CollectDataForTenant(tenantId);
            }
        }
    }

    /// <summary>
    /// Gathers the rows of every resource into one list, writes them in a single BulkInsertOrUpdate
    /// call, and only then records change tracking for each row.
    /// </summary>
    public static void CollectDataForTenant(int tenantId)
    {
        lock (new object())
        {
            var rows = new List<object>();

            foreach (var kv in CollectionSource.CollectionInfoByResource)
            {
                try
                {
                    var resource = kv.Key;
                    // Resource keys other than these three are ignored.
                    switch (resource)
                    {
                        case "GraphAPI":
                            rows.AddRange(CollectGraphAPI(tenantId, kv.Value));
                            break;

                        case "SkypeTeamsAPI":
                            rows.AddRange(CollectTeamsAPI(tenantId, kv.Value));
                            break;

                        case "OutlookRestAPI":
                            rows.AddRange(CollectOutlookRestAPI(tenantId, kv.Value));
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }
            }

            DBService.BulkInsertOrUpdate(rows);

            foreach (var row in rows)
            {
                // Each row is tracked under its own runtime type.
                ChangeTrackPuRule.AddToChangeTrack(row, row.GetType(), Zalmevan.ProductCore.Essentials.PropertyUpdateRules.AuditDataModule.AzureAD);
            }
        }
    }

    /// <summary>
    /// One delegated token is fetched up front and reused for every source; TeamsClient fetches a
    /// new one if a request comes back unauthorized.
    /// </summary>
    private static List<object> CollectTeamsAPI(int tenantId, List<CollectionSource> collectionSources)
    {
        var accessToken = MicorosftTeams.TeamsClient.GetDelegateAccessToken(tenantId, Module.SkypeTeamsAPI);

        var rows = new List<object>();

        foreach (var collectionSource in collectionSources)
        {
            try
            {
                var type = CompilerHelper.GetBaseClassType(collectionSource.DestinationTableName);
                // When the cmdlet has no known path, CollectData returns null and reading
                // StatusCode throws; the catch logs this and moves on to the next source.
                var httpResult = MicorosftTeams.TeamsClient.CollectData(tenantId, Module.SkypeTeamsAPI, collectionSource.ResourceCmdlets, accessToken);

                if (httpResult.StatusCode == HttpStatusCode.OK && type != null)
                {
                    var data = httpResult.Content.ReadAsStringAsync().Result;
                    // Only a 200 response with a resolvable destination type yields rows, and its
                    // body is read as a JSON array of objects.
                    rows.AddRange(LoadKeyValuePairs(tenantId, type, collectionSource, JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(data)));
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        return rows;
    }

    /// <summary>
    /// Each source's Graph endpoint is requested separately, and the response may be a single
    /// object or a collection wrapped in "value".
    /// </summary>
    private static List<object> CollectGraphAPI(int tenantId, List<CollectionSource> collectionSources)
    {
        var rows = new List<object>();

        foreach (var collectionSource in collectionSources)
        {
            try
            {
                var type = CompilerHelper.GetBaseClassType(collectionSource.DestinationTableName);
                var httpResult = HttpClientUtil.Get(collectionSource.GraphEndPoint, tenantId);

                if (httpResult.StatusCode == HttpStatusCode.OK && type != null)
                {
                    var data = httpResult.Content.ReadAsStringAsync().Result;

                    var response = JsonConvert.DeserializeObject<Dictionary<string, object>>(data);

                    var result = new List<Dictionary<string, object>>();
                    result.Add(response);

                    // For example, {"value":[{...},{...}]} becomes two rows, while a plain
                    // {"id":...} stays as one row.
                    if (response.ContainsKey("value"))
                    {
                        result = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(response["value"].ToString());
                    }

                    rows.AddRange(LoadKeyValuePairs(tenantId, type, collectionSource, result));
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        return rows;
    }

    private static List<object> CollectOutlookRestAPI(int tenantId, List<CollectionSource> collectionSources)
    {
        var rows = new List<object>();

        // The generic static Collect method is looked up once and then closed over each
        // destination type.
        var outlookCollectMethod = typeof(ExchRestApiClient).GetMethod("Collect", BindingFlags.Public | BindingFlags.Static);

        foreach (var collectionSource in collectionSources)
        {
            try
            {
                var type = CompilerHelper.GetBaseClassType(collectionSource.DestinationTableName);

                if (type is null)
                    continue;

                var endPoint = collectionSource.ResourceCmdlets;

                var data = (IEnumerable<object>)outlookCollectMethod.MakeGenericMethod(type).Invoke(null, new object?[] { tenantId, endPoint, null, 0, 3, false });

                // The objects are already of the destination type, so LoadKeyValuePairs only
                // stamps the tenant id on them and runs the callback.
                rows.AddRange(LoadKeyValuePairs(tenantId, type, collectionSource, null, data.ToList()));
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        return rows;
    }

    /// <summary>
    /// If both lists are given, the dictionaries are handled first. Each item gives exactly one
    /// row, and the callback runs after the item is loaded.
    /// </summary>
    public static List<object> LoadKeyValuePairs(int tenantId, Type type, CollectionSource collectionSource, List<Dictionary<string, object>> responseValue = null, List<object> responseObject = null)
    {
        var rows = new List<object>();

        if (responseValue is not null)
        {
            foreach (var data in responseValue)
            {
                var obj = LoadObject(type, tenantId, data);

                CallBack(collectionSource, data, obj);

                rows.Add(obj);
            }
        }

        if (responseObject is not null)
        {
            foreach (var data in responseObject)
            {
                var obj = LoadObject(type, tenantId, null, data);
                CallBack(collectionSource, data, obj);
                rows.Add(obj);
            }
        }

        return rows;
    }

    /// <summary>
    /// Does nothing unless both the class name and the method name are set and a public static
    /// method by that name exists. The method receives the raw response item and the built row. For
    /// preloaded objects these two are the same instance.
    /// </summary>
    public static void CallBack(CollectionSource collectionSource, object response, object obj)
    {
        var className = collectionSource?.CallBackClassName;
        var methodName = collectionSource?.CallBackMethodName;

        Type type = null;
        if (!className.IsNullOrEmpty() && !methodName.IsNullOrEmpty())
            type = ExcelLoader.GetBaseTypeFromClassName(className);

        var methodInfo = type?.GetMethod(methodName, BindingFlags.Public | BindingFlags.Static);

        methodInfo?.Invoke(null, new[] { response, obj });
    }

    /// <summary>
    /// A passed-in object is filled in place instead of a new instance being created. JSON keys are
    /// matched to property names exactly, with case, and keys without a matching property are
    /// ignored.
    /// </summary>
    public static object LoadObject(Type type, int tenantId, Dictionary<string, object>? datafromJson, object obj = null)
    {
        obj ??= Activator.CreateInstance(type);
        var propertyInfoList = obj.GetType().GetProperties();

        if(datafromJson != null)
        {
            foreach (var data in datafromJson)
            {
                LoadCommonProperty(obj, propertyInfoList?.FirstOrDefault(p => p.Name.Equals(data.Key)), data.Value);
            }
        }

        // The tenant id property is matched in any case and set after the JSON values, so it
        // overrides any tenantid value that came from the response.
        propertyInfoList?.FirstOrDefault(p => p.Name.Equals("tenantid", StringComparison.OrdinalIgnoreCase)).SetValue(obj, tenantId);
        return obj;
    }

    /// <summary>
    /// The value is turned into text and then parsed by the property type's TypeConverter. For
    /// example, a JSON 5 becomes "5" and then the int 5. A nested object arrives as a Json.NET
    /// token whose text is its JSON. Any conversion failure is swallowed, and the property keeps
    /// its current value.
    /// </summary>
    public static void LoadCommonProperty(object obj, PropertyInfo? propertyInfo, object? propertyValue)
    {
        try
        {
            if (propertyInfo is null || propertyValue is null)
            {
                return;
            }

            propertyInfo.SetValue(obj, TypeDescriptor.GetConverter(propertyInfo.PropertyType).ConvertFromString(propertyValue.ToString()));
        }
        catch (Exception)
        {

        }
    }

    /// <summary>
    /// Callback whose parameters match what CallBack passes for JSON-mapped rows. If "Tag:" appears
    /// anywhere in Identity, the first four characters are dropped, so "Tag:Global" becomes
    /// "Global".
    /// </summary>
    public static void TeamsIdentityChange(Dictionary<string, object> responseData, object rowObject)
    {
        var type = rowObject.GetType();
        var property = type.GetProperty("Identity");
        var propertyValue = property?.GetValue(rowObject, null)?.ToString();

        if (propertyValue!.Contains("Tag:", StringComparison.OrdinalIgnoreCase))
            propertyValue = propertyValue.Substring(4);
        
        property?.SetValue(rowObject, propertyValue);
    }
}
