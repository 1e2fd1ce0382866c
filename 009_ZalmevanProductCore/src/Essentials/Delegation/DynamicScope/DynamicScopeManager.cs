/*
 * Keeps a static registry of dynamic scopes and turns the scope a request asks for into query
 * filters. A request's scope is a JSON string with "sid" (the delegation id) and "data" (ids or a
 * rule). It is read from the request header, or from AppAuthenticator when the header is empty.
 * ParseScopeString converts it to a ScopeData holding a ReportRule. ApplyScope later reads that
 * from the current DelegationContext and adds it to NHibernate criteria. The helper methods decode
 * the same JSON shape into ids or display text.
 */
using Zalmevan.Common.CoreHttpContext;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Transform;
using NHibernate.Type;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;

namespace Zalmevan.ProductCore.Essentials.Delegation.DynamicScope
{
    public class DynamicScopeManager
    {
        /// <summary>
        /// The request header that carries the scope JSON.
        /// </summary>
        private static string HeaderName = "ZalmeVan-Core-DynamicScope";
        /// <summary>
        /// A static registry keyed by delegation id, filled through RegisterScope.
        /// </summary>
        private static Dictionary<int, DynamicScopeConfiguration> RegisteredScopes = new();

        /// <summary>
        /// Registration is first-wins. Any later call for the same delegation id is ignored, and
        /// its settings are discarded.
        /// </summary>
        public static void RegisterScope(DelegationControl delegationControl, string name, string nameProperty, string? hintProperty, Func<ICriterion> filterCriteria =null)
        {
            if (RegisteredScopes.ContainsKey(delegationControl.id))
            {
                return;
            }
            var scopeConfiguration = new DynamicScopeConfiguration(delegationControl.id, name, nameProperty, hintProperty, filterCriteria);
            RegisteredScopes.Add(delegationControl.id,scopeConfiguration);
        }
        
        public static bool IsDynamicScope(int delegationId) => RegisteredScopes.ContainsKey(delegationId);

        /// <summary>
        /// True if any delegation control available for the type is registered as a dynamic scope.
        /// </summary>
        public static bool IsScopeDelegationAlreadyExists(Type persistentModel)
        {
            var delegationIds = DelegationMapping.getAvaibleDelegationControlsForType(persistentModel);
            foreach (int id in delegationIds)
            {
                if (IsDynamicScope(id))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Builds every registered scope's display list, keyed by delegation id.
        /// </summary>
        public static Dictionary<int,Dictionary<string,object>> List()
        {
            var scopeList = new Dictionary<int,Dictionary<string, object>>();
            foreach (int delegationId in RegisteredScopes.Keys)
            {
                scopeList.Add(delegationId,RegisteredScopes[delegationId].GetDisplayList());
            }
            return scopeList;
        }

        /// <summary>
        /// A non-empty header takes precedence over the scope held by AppAuthenticator.
        /// </summary>
        public static ScopeData GetScopeData()
        {
            string? scopeString =
                ExceptionUtil.JustTry(() => HttpContextAccessorProxy.GetCurrentContext().Request.Headers[HeaderName].ToString());
            if(!string.IsNullOrEmpty(scopeString))
                return ParseScopeString(scopeString);
            return AppAuthenticator.GetScopeData();
        }

        /// <summary>
        /// Returns null for null or unreadable JSON, for a zero or unparsable sid, and for data
        /// "0", which the display text calls "All". It also returns null when the control lacks the
        /// ":id" attribute. Any exception is logged with the input and also yields null.
        /// </summary>
        public static ScopeData? ParseScopeString(string? scopeString)
        {
            try
            {
                if (scopeString != null)
                {
                    var scopeObject = scopeString.DeserializeFromJson<Dictionary<string, object>>(true);
                    if (scopeObject == null)
                    {
                        return null;
                    }

                    int delegationId = ExceptionUtil.JustTry(() => int.Parse(scopeObject["sid"].ToString()));
                    if (delegationId == 0)
                    {
                        return null;
                    }

                    var delegationControl = DelegationManager.GetDelegationControl(delegationId);
                    
                    string? data = scopeObject["data"].ToString();
                    if (data == "0")
                    {
                        return null;
                    }

                    ReportRule reportRule;
                    // Data containing "{" is taken as a serialized ReportRule. Otherwise it is a
                    // single id or a comma list of ids.
                    if (data.Contains("{"))
                    {
                        reportRule = data.DeserializeFromJson<ReportRule>(true);
                    }
                    else
                    {
                        string attributeRef = delegationControl.name + ":id";
                        if (!delegationControl.GetDelegationAttributeNames().Contains(attributeRef))
                            return null;
                        reportRule = new ReportRule();
                        // For example, "3,5" becomes an IN condition with value "[3,5]", and "4"
                        // becomes an Equal condition with value "4".
                        if (data.Contains(","))
                        {
                            reportRule.condition = (int)Zalmevan.Common.Constants.ComparisonOperator.IN;
                            reportRule.value = "[" + data + "]";
                        }
                        else
                        {
                            reportRule.condition = (int)Zalmevan.Common.Constants.ComparisonOperator.Equal;
                            reportRule.value = data;
                        }

                        // The rule targets the control's id attribute through that attribute's id.
                        reportRule.id = GlobalAttributeReference.Get(delegationControl.dataSource, attributeRef).attributeId;
                    }

                    return new ScopeData(delegationId, reportRule);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, scopeString);
            }
            return null;
        }

        /// <summary>
        /// Adds the current context's scope to the criteria in two steps: first the generic rule
        /// filter, then the data-source-specific scope filter. Exceptions are logged and not
        /// rethrown.
        /// </summary>
        public static void ApplyScope(ICriteria criteria)
        {
            try
            {
                ScopeData? scopeData = DelegationContext.GetCurrentContext().scopeData;
                if (scopeData != null)
                {
                    DelegationControl delegationControl =
                        DelegationManager.GetDelegationControl(scopeData.id);
                    ApplyFilter(delegationControl, criteria, scopeData.filter);
                    EssentialsDelegationControl.ApplyDataSourceScopeFilter(criteria, scopeData);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, "");
            }
        }

        /// <summary>
        /// Returns the header's data as a single int. A value that is not a plain int, such as
        /// "3,5", gives 0. When the header cannot be decoded, the result is -1.
        /// </summary>
        public static int GetScopeId(int scopeType=1)
        {
            string? scopeString =
                ExceptionUtil.JustTry(() => HttpContextAccessorProxy.GetCurrentContext().Request.Headers[HeaderName].ToString());
            try
            {
                Dictionary<string, object>? scopeObject = scopeString != null
                    ? scopeString.DeserializeFromJson<Dictionary<string, object>>(true)
                    : null;
                if (scopeObject != null)
                {
                    string? scopeData = scopeObject["data"].ToString();
                    return ExceptionUtil.JustTry((() => int.Parse(scopeData)),0);
                }
            }
            catch(Exception e)
            {
                Log.Error("Unable to get Scope data");
                Log.Exception(e,$"scopeType:{scopeType}");
            } 
            return -1;
        }
        
        /// <summary>
        /// Decodes the scope JSON into the sid and the list of data ids. For example,
        /// {"sid":4,"data":"3,5"} gives (4, [3,5]). Any failure is logged and gives (0, empty
        /// list).
        /// </summary>
        public static (int, List<int>) GetScopeData(string scopeString)
        {
            try
            {
                Dictionary<string, object>? scopeObject = scopeString != null
                    ? scopeString.DeserializeFromJson<Dictionary<string, object>>(true)
                    : null;
                if (scopeObject != null)
                {
                    string scopeData = scopeObject["data"].ToString();
                    int id = Convert.ToInt32(scopeObject["sid"].ToString());
                    return (id,
                        ExceptionUtil.JustTry(() => ("[" + scopeData + "]").DeserializeFromJson<List<int>>(true)));
                }
            }
            catch(Exception e)
            {
                Log.Error("Unable to get Scope data");
                Log.Exception(e,scopeString);
            }
            return new (0,new List<int>());
        }

        /// <summary>
        /// A data list of exactly [0] means all items. It is replaced by the ids that
        /// UserScopeCache allows the account for that sid.
        /// </summary>
        public static List<int> GetExpandedScopeData(string scopeString,long accountId)
        {
            try
            {
                (int id, List<int> ids) = GetScopeData(scopeString);
                
                if (ids.Count == 1 && ids[0]==0)
                {
                    ids = UserScopeCache.GetAllowedItems(id, accountId).Select(s=>(int)s).ToList();
                }
                return ids;
            }
            catch(Exception e)
            {
                Log.Error("Unable to get and expand Scope data");
                Log.Exception(e,scopeString);
            } 
            return new();
        }

        /// <summary>
        /// Does nothing when the control has no property matching the criteria's root entity type,
        /// or the filter data source when one is given. Otherwise it adds the rule wrapped in a
        /// disjunction inside a conjunction.
        /// </summary>
        public static void ApplyFilter(DelegationControl delegationControl, ICriteria criteria, ReportRule? filter,Type? filterDataSource=null)
        {
            Type? dataSourceType =
                criteria.GetRootEntityTypeIfAvailable();
            var nameMapping = DelegationManager.GetMatchingProperty(delegationControl, dataSourceType,filterDataSource);
            if (nameMapping != null)
            {
                Disjunction filter1 = new Disjunction();
                filter1.Add(
                    DelegationRuleManager.GetRule(delegationControl, nameMapping, new List<ReportRule> {filter},
                        dataSourceType,filterDataSource)
                );
                Conjunction conjunction = new Conjunction();
                conjunction.Add(filter1);

                criteria.Add(conjunction);
            }
        }


        /// <summary>
        /// Builds the label shown for a scope string. Data "0" gives "All" plus the plural name. A
        /// comma list gives the matching names joined in display-list order. A single id gives its
        /// name. A rule string, marked by "{", falls through to null.
        /// </summary>
        public static string? GetDisplayText(string scopeString)
        {
            if (scopeString != null)
            {
                var scopeObject = scopeString.DeserializeFromJson<Dictionary<string, object>>(true);
                if (scopeObject == null)
                {
                    return null;
                }

                int delegationId = ExceptionUtil.JustTry(() => int.Parse(scopeObject["sid"].ToString()));
                if (delegationId == 0)
                {
                    return null;
                }

                var delegationControl = DelegationManager.GetDelegationControl(delegationId);

                string? data = scopeObject["data"].ToString();
                if (data == "0")
                {
                    return "All " + delegationControl.displayNamePlural;
                }

                if (data.Contains("{"))
                {
                }
                else
                {

                    List<int> selectedIds = new List<int>();
                    if (data.Contains(","))

                    {
                        try
                        {
                            List<string> names = new List<string>();
                            selectedIds = ("[" + data + "]").DeserializeFromJson<List<int>>(true);
                            
                            // The lookup uses display list 0 from UserScopeCache and compares ids
                            // by unboxing each value to int.
                            Dictionary<string, object> scopes = UserScopeCache.GetDisplayList(0)[delegationControl.id];
                            foreach (var s in scopes)
                            {
                                if (selectedIds.Contains((int)s.Value))
                                    names.Add(s.Key);
                            }

                            return string.Join(", ", names);
                        }
                        catch (Exception e)
                        {
                            Log.Exception(e);
                            // When the name lookup fails, the fallback is a count taken from the
                            // comma split, followed by the plural name.
                            return data.Split(',').Length - 1 + " " + delegationControl.displayNamePlural;
                        }
                    }
                    else
                    {
                        var itemId = int.Parse(data);
                        Log.Info($"Parse11: {itemId} {data}");
                        try
                        {
                            var scopes = UserScopeCache.GetDisplayList(0)[delegationControl.id];
                            Log.Info("DisplayItem: " + scopes.ToJsonString(false));
                            return scopes.First(x => (int)x.Value == itemId).Key;
                        }
                        catch (Exception e)
                        {
                            Log.Exception(e);
                            // When the id is not in the display list, the fallback is "1" plus the
                            // singular name.
                            return "1 " + delegationControl.displayNameSingular;
                        }
                    }
                }
            }
            return null;
        }
    }

    /// <summary>
    /// The scope resolved for a request: id is the delegation id, and filter is the rule that
    /// ApplyFilter applies.
    /// </summary>
    public class ScopeData
    {
        public int id;
        public ReportRule? filter;

        public ScopeData(int scopeId, ReportRule scopeFilter)
        {
            this.id = scopeId;
            this.filter=scopeFilter;
        }
    }
}
