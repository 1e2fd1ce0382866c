/*
 * Turns a user-activity report request into filter rules and decides whether the query needs the
 * base audit table. Validate should run first: it makes filterRules non-null, appends rules from a
 * saved filter, rewrites logon-time rules into shifted local times and derives startTime and
 * endTime from datePeriod. addFilterConditions then adds rules by attribute id to a caller's list,
 * while GetReportRules builds them by attribute name for a given type on top of filterRules.
 * IsBaseTable reads filterRules and the target fields once and caches its answer in the two
 * isBaseTable fields.
 */
using System.Data;
using System.Globalization;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Activity.Schema;
using Zalmevan.Office365.Operations.Delegation;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.QueryBuilder;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Filter;
using Zalmevan.ProductCore.IntelligentPersistentMappingEngine.NewEngine;
using Zalmevan.ProductCore.IntelligentPersistentMappingEngine.Sources.AggregationFrameWork;

namespace Zalmevan.Office365.Operations.Activity.Statistics;
public class UserActivityFilter
{
    public int resultStatusId { get; set; }
    public int period { get; set; }
    public int tenantId;
        
    public DatePeriod datePeriod { get; set; }
    public DateTime startTime { get; set; }
    public DateTime endTime { get; set; }
    public List<Guid> userIds = new();
    public List<int> workloadIds { get; set; } = new();
    public List<int> operationIds { get; set; } = new();
    public List<object> aggregateFilter { get; set; } = new();
    public List<List<object>> customConditions { get; set; } = new();
    public string filterId { get; set; }
    private int _filterId { get; set; }
    public string filterName { get; set; }
    public List<ReportRule> filterRules { get; set; }
    public string unSavedFilterId { get; set; }
    public string usId { get; set; }
    public string targetName { get; set; }
    public List<string> userNames { get; set; } = new();
    public List<string> targetNames { get; set; } = new();
    //Holds the query rule conditions
    public QueryRule queryRule { get; set; }

    /// <summary>
    /// The static constructor resolves these column names into BaseTableAttributeIds on the
    /// AuditRecordWithUserDetail attribute set.
    /// </summary>
    public static List<string> BaseTableColumns = new()
    {
        "TenantId",
        "ResultStatusId",
        "UserId",
        "CreationTime",
        "WorkloadId",
        "OperationId",
        "RecordType",
        "Operation"
    }; 
    
    public static List<int> BaseTableAttributeIds = new();

    /// <summary>
    /// isBaseTableVerified marks that isBaseTable already holds the computed answer, so IsBaseTable
    /// only evaluates once per instance.
    /// </summary>
    public bool isBaseTableVerified;
    public bool isBaseTable;
    
    public UserActivityFilter()
    {
        // resultStatusId 0 means no status condition in both rule builders.
        period = 2;
        resultStatusId = 0;
    }
    
    static UserActivityFilter()
    {
        // If one lookup throws, the error is logged and BaseTableAttributeIds keeps only the ids
        // added before it.
        try
        {
            foreach (var each in BaseTableColumns)
            {
                BaseTableAttributeIds.Add(AttributesCache.GetAttributeInfo(UserStats.AuditRecordWithUserDetailFullName, each).attributeId);
            }
        }
        catch (Exception ex)
        {
            Log.Exception(ex);
        }
    }
    
    public void GetCriteria()
    {
    }
    
    public bool IsBaseTable()
    {
        try
        {
            // Because the answer is cached, later changes to filterRules, targetName or
            // targetNames do not affect it.
            if (!isBaseTableVerified)
            {
                isBaseTableVerified = true;
                // A delegation forces the base table, and that answer is cached like any other.
                if (UserHasOffice365Delegation()) return isBaseTable = true;
                
                // The aggregated table is chosen only when no target is filtered and every rule
                // maps to an aggregated column; an empty rule list counts as fully mapped. A null
                // filterRules makes the helper throw inside its own try and return false, which
                // selects the base table.
                if (targetName is null && targetNames.Count == 0 && ReportRuleContainsBaseClassProps(filterRules))
                {
                    isBaseTable = false;
                }
                else
                {
                    isBaseTable = true; 
                }
            }
            Log.Info($"user stats is used base table {isBaseTable}");

            return isBaseTable;
        }
        catch (Exception ex)
        {
            Log.Exception(ex);
            return true;
        }
    }

    public static bool UserHasOffice365Delegation()
    {
        var user = DelegationContext.GetCurrentContext().user;
        
        // Every control whose id matches the "o365." prefix is checked except the Tenant and User
        // controls; holding any other one for the current user returns true.
        foreach (var control in DelegationManager.GetMatchingDelegationControls("o365."))
        {
            if (control.id.EqualsAnyOf(
                    Office365DelegationControl.Tenant.id,
                    Office365DelegationControl.User.id
                     )) continue;
            
            if (DelegationRuleManager.UserHasDelegation(user.id, control.id))
            {
                return true;
            }
        }
        
        return false;
    }
    
    /// <summary>
    /// Returns true only when every rule's attribute has an alternative column in the mapping from
    /// AuditRecordWithUserDetail to AggregatedAuditOperationWithUserDetail. The first unmapped
    /// rule, or any exception, returns false.
    /// </summary>
    private bool ReportRuleContainsBaseClassProps(List<ReportRule> reportRules)
    {
        try
        {
            AbstractSourceMapper sourceMapperInfo = new PeriodicAggregationSourceMapper(typeof(AuditRecordWithUserDetail), typeof(AggregatedAuditOperationWithUserDetail));
            
            foreach (var rule in reportRules)
            {
                var attributeName = AttributesCache.GetAttributeObj(rule.id).attributeName;
                IAlternativeColumnInput columnInfo = new AlternativeColumnInput(attributeName, AggregationType.SimpleGroupBy, false, true, "");
                
                var storageColumn = sourceMapperInfo.getALternativeColumn(columnInfo);
                if (storageColumn == null)
                {
                    return false;
                }
            }
            
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public bool Validate()
    {
        try
        {
            filterRules ??= new List<ReportRule>();
            // Convert.ToInt32 throws on a non-numeric id, which is caught below and makes Validate
            // return false. An id of 0 loads nothing.
            if (!string.IsNullOrEmpty(filterId))
            {
                _filterId = Convert.ToInt32(filterId);
                if (_filterId != 0)
                {
                    ReportsFilter filter = ReportHelper.GetFilter(_filterId);
                    if (filter != null)
                    {
                        // Saved rules are appended after any rules the request already carried.
                        filterRules.AddRange(filter.filters.DeserializeFromJson<List<ReportRule>>());
                    }

                    if (filter != null && !filter.queryRuleFilters.IsNullOrEmpty())
                        queryRule = filter.queryRuleFilters.DeserializeFromJson<QueryRule>();
                }
            }
            
            if (filterRules.Any(f => f.id == 300004))
            {
                // First throws when no rule 391004 with condition 23 exists, so Validate returns
                // false in that case.
                ReportRule logon_time = filterRules.First(f => f.id == 391004 && f.condition == 23);
                if (Int32.TryParse(logon_time.value, out var logontimeValue) && Enum.IsDefined(typeof(DatePeriod), logontimeValue))
                    datePeriod = (DatePeriod)logontimeValue;
                else
                    datePeriod = DatePeriod.undefined;

                // Each 391004 rule is renumbered to 300022, and its value is shifted by the
                // machine's current UTC offset. With conditions 3 or 5 the value is one instant
                // cut to its date: 22:00Z with a +05:30 offset becomes 03:30 the next day, and
                // .Date keeps midnight of that day. Any other condition expects two
                // comma-separated instants, and each one is shifted without truncation.
                foreach (var rule in filterRules.Where(f => f.id == 391004))
                {
                    rule.id = 300022;
                    
                    if(rule.condition.EqualsAnyOf(3,5)) rule.value = DateTime.Parse(rule.value, null, DateTimeStyles.RoundtripKind).Add(DateTimeOffset.Now.Offset).Date + "";
                
                    else
                    {
                        var logon = rule.value.Split(",");
                        rule.value = DateTime.Parse(logon[0], null, DateTimeStyles.RoundtripKind).Add(DateTimeOffset.Now.Offset) + "," + DateTime.Parse(logon[1], null, DateTimeStyles.RoundtripKind).Add(DateTimeOffset.Now.Offset);
                    }
                }
            }

            // When rule 300004 is absent, datePeriod keeps whatever the caller set, so a preset
            // period still yields a range here.
            if (datePeriod > DatePeriod.undefined)
            {
                var utcDate = DateTime.UtcNow;
                // Adding the local offset to UtcNow gives the local wall-clock time, so the ranges
                // from DateRangeUtil are in local time.
                var currentUtcOffset = TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow).Ticks;
                var tempDate = utcDate.AddTicks(currentUtcOffset);
                var dateRangeUtil = DateRangeUtil.Compute(tempDate, default(DateTime), true);
                startTime = dateRangeUtil.duration[datePeriod][0];
                endTime = dateRangeUtil.duration[datePeriod][1];
            }

            return true;
        }
        catch (Exception ex)
        {
            Log.Exception(ex);
            return false;
        }
    }
    
    /// <summary>
    /// Appends rules to the caller's list in this order: aggregate filter, filterRules, then one
    /// rule per non-empty request field. An exception is logged and swallowed, and rules added
    /// before it stay in the list.
    /// </summary>
    public void addFilterConditions(List<ReportRule> reportRules)
    {
        try
        {
            var workloadAttribute = AttributesCache.GetAttributeInfo(UserStats.AuditRecordWithUserDetailFullName, "WorkloadId");
            var resultStatusAttribute = AttributesCache.GetAttributeInfo(UserStats.AuditRecordWithUserDetailFullName, "ResultStatusId");
            var username = AttributesCache.GetAttributeInfo(UserStats.AuditRecordWithUserDetailFullName, "userPrincipalName");
            var operationIdAttribute = AttributesCache.GetAttributeInfo(UserStats.AuditRecordWithUserDetailFullName, "OperationId");
            var targetNameAttribute = AttributesCache.GetAttributeInfo(UserStats.AuditRecordWithUserDetailFullName, "ObjectId");
            var localTimeAttribute = AttributesCache.GetAttributeInfo(UserStats.AuditRecordWithUserDetailFullName, "LocalTime");
            var userGuid = AttributesCache.GetAttributeInfo(UserStats.AuditRecordWithUserDetailFullName, "UserGuid");
            
            if (aggregateFilter.Any())
            {
                Log.Enabled(aggregateFilter.ToJsonString() ?? "");
                // aggregateFilter is read as [field name, ComparisonOperator name, value]; a wrong
                // shape or unknown operator throws and stops all later rules.
                var aggregateField = (string) aggregateFilter[0];
                var attribute = AttributesCache.GetAttributeInfo(UserStats.AuditRecordWithUserDetailFullName, aggregateField);
                
                var comparisonOperator = (ComparisonOperator)Enum.Parse(typeof(ComparisonOperator), aggregateFilter[1].ToString());
                var value = aggregateFilter[2];
                
                reportRules.Add(
                    ReportRule.CreateReportRule(
                        attribute.attributeId, (int) comparisonOperator,value?.ToString())
                );
            }
            
            // Validate must run first, because AddRange throws on a null filterRules and every
            // rule after this one is then skipped.
            reportRules.AddRange(filterRules);
               
            if (workloadIds.Any())
            {
                reportRules.Add(new ReportRule{id=workloadAttribute.attributeId, condition=(int)ComparisonOperator.OneOfThese, value=workloadIds.ToJsonString()});
            }

            if (operationIds.Any())
            {
                reportRules.Add(new ReportRule{id=operationIdAttribute.attributeId, condition=(int)ComparisonOperator.OneOfThese, value=operationIds.ToJsonString()});
            }

            if (userIds.Any())
            {
                reportRules.Add(new ReportRule{id=userGuid.attributeId, condition=(int)ComparisonOperator.OneOfThese, value=userIds.ToJsonString()});
            }
            
            // The time range is added only when both bounds are set; a single set bound is
            // ignored.
            if (startTime != DateTime.MinValue && endTime != DateTime.MinValue)
            {
                reportRules.Add(new ReportRule{id=localTimeAttribute.attributeId, condition=(int)ComparisonOperator.GreaterThanOrEqualsTo, value=startTime.ToString()});
                reportRules.Add(new ReportRule{id=localTimeAttribute.attributeId, condition=(int)ComparisonOperator.LessThanOrEqualsTo, value=endTime.ToString()});
            }

            if (targetName != null)
            {
                reportRules.Add(new ReportRule{id=targetNameAttribute.attributeId, condition=32, value=targetName});
            }
            
            if (resultStatusId != 0)
            {
                // resultStatusId 1 filters on "1", and any other non-zero value filters on "0".
                reportRules.Add(new ReportRule{id=resultStatusAttribute.attributeId, condition=(int)ComparisonOperator.Equal, value=(resultStatusId == 1 ? 1 : 0).ToString()});
            }

            if (userNames.Any())
            {
                reportRules.Add(new ReportRule{id=username.attributeId, condition=(int)ComparisonOperator.OneOfThese, value=userNames.ToJsonString()});
            }
            
            if (targetNames.Any())
            {
                reportRules.Add(new ReportRule{id=targetNameAttribute.attributeId, condition=(int)ComparisonOperator.OneOfThese, value=targetNames.ToJsonString()});
            }
        }
        catch (Exception ex)
        {
            Log.Exception(ex," ");
        }
    }

    /// <summary>
    /// Returns filterRules itself when it is non-null, so the conditions are appended to it. A
    /// second call adds them again, and addFilterConditions called afterwards also sees them.
    /// </summary>
    public List<ReportRule> GetReportRules(Type type)
    {
        var conditions = filterRules ?? new List<ReportRule>();

        string logonTimeAttribute = "LocalTime";
            
        try
        {
            // The same aggregate filter shape as in addFilterConditions, but here the rule is
            // built by attribute name for the given type.
            if (aggregateFilter.Any())
            {
                var aggregateField = (string) aggregateFilter[0];
                var comparisonOperator = (ComparisonOperator)Enum.Parse(typeof(ComparisonOperator), aggregateFilter[1].ToString());
                var value = aggregateFilter[2];
                
                conditions.Add(ReportRule.CreateWithType(type, aggregateField, comparisonOperator, value));
            }
            
            if (workloadIds.Any()) conditions.Add(ReportRule.CreateWithType(type, "WorkloadId", ComparisonOperator.OneOfThese, workloadIds));
            if (operationIds.Any()) conditions.Add(ReportRule.CreateWithType(type, "OperationId", ComparisonOperator.OneOfThese, operationIds));
            if (userIds.Any()) conditions.Add(ReportRule.CreateWithType(type, "UserGuid", ComparisonOperator.OneOfThese, userIds));
            if (startTime != DateTime.MinValue && endTime != DateTime.MinValue)
            {
                conditions.Add(ReportRule.CreateWithType(type, logonTimeAttribute, ComparisonOperator.GreaterThanOrEqualsTo, startTime));
                conditions.Add(ReportRule.CreateWithType(type, logonTimeAttribute, ComparisonOperator.LessThanOrEqualsTo, endTime));
            }

            if (resultStatusId != 0) conditions.Add(ReportRule.CreateWithType(type, "ResultStatusId", ComparisonOperator.Equal, resultStatusId == 1 ? 1 : 0));
            if (targetName != null) conditions.Add(ReportRule.CreateWithType(type, "ObjectId", ComparisonOperator.Contains, targetName));
            if (userNames.Any()) conditions.Add(ReportRule.CreateWithType(type, "userPrincipalName", ComparisonOperator.OneOfThese, userNames));
            if (targetNames.Any()) conditions.Add(ReportRule.CreateWithType(type, "ObjectId", ComparisonOperator.OneOfThese, targetNames));
        }
        catch (Exception ex)
        {
            // On an exception the whole filter is logged as JSON, and the conditions added so far
            // are still returned.
            Log.Exception(ex, this.ToJsonString(true));
        }
        
        return conditions;
    }
}
