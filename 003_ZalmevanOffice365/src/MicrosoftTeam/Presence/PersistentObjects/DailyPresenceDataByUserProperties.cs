/*
 * Aggregates per-user presence data into daily rows keyed by tenant, user property type, property
 * value, period and date. The same shape is used for seven user properties: department, job title,
 * city, state, country, company name and manager. AggregateData runs one aggregation pass for each
 * property. Each pass builds an aggregation map grouped by that property's column. It tags the
 * output with the property type and tenant, and limits the source view to daily rows where that
 * column has a value. Equality and hashing use only the five key fields, so the status totals
 * never affect identity.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Delegation;
using Zalmevan.ProductCore.Essentials.PeriodicAggregator;
using NHibernate.Criterion;

namespace Zalmevan.Office365.MicrosoftTeam.Presence.PersistentObjects;

public class DailyPresenceDataByUserProperties
{
    /// <summary>
    /// TenantId, userPropertyType, propertyValue, period and Date together form the row's identity
    /// in Equals and GetHashCode. The members are virtual so NHibernate can proxy the entity.
    /// </summary>
    public virtual int             TenantId                     { get; set; }
    public virtual int             userPropertyType             { get; set; }
    public virtual string             propertyValue             { get; set; }
    public virtual int       period                             { get; set; }
    public virtual DateTime         Date                         { get; set; }
    /// <summary>
    /// The is* members hold one long total per presence status for the row, and firstAvailableCount
    /// holds a further count. None of these take part in equality.
    /// </summary>
    public virtual long           isAvailable                      { get; set; }
    public virtual long          isAway                          { get; set; }
    public virtual long          isBeRightBack                   { get; set; }
    public virtual long          isBusy                          { get; set; }
    public virtual long          isDoNotDisturb                  { get; set; }
    public virtual long          isInACall                       { get; set; }
    public virtual long          isInAConferenceCall             { get; set; }
    public virtual long          isInActive                      { get; set; }
    public virtual long          isInAMeeting                    { get; set; }
    public virtual long          isOffline                      { get; set; }
    public virtual long          isOffWork                       { get; set; }
    public virtual long          isOutOfOffice                   { get; set; }
    public virtual long          isPerecenceUnknown              { get; set; }
    public virtual long          isPresenting                    { get; set; }
    public virtual long          isUrgentInterruptionsOnly       { get; set; }
    public virtual long          isAvailableIdle              { get; set; }
    public virtual long          isBusyIdle                { get; set; }
    public virtual long          firstAvailableCount              { get; set; }

    

    /// <summary>
    /// The table name is read from the mapping class, so the mapping and this entity always refer
    /// to the same table.
    /// </summary>
    public virtual string GetTableName() => DailyPresenceDataByUserPropertiesMap.tableName;

   
    /// <summary>
    /// Compares only the five key fields. Two rows for the same tenant, property type, value,
    /// period and date are equal even when their status totals differ.
    /// </summary>
    public override bool Equals(Object obj)
    {
        if (obj == null)
        {
            return false;
        }
        var item = (DailyPresenceDataByUserProperties)obj;
        if (period == item.period &&  TenantId == item.TenantId && userPropertyType == item.userPropertyType &&
            propertyValue == item.propertyValue && Date == item.Date)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Joins the same five fields as Equals with "|" and hashes the resulting string. For example,
    /// tenant 5, type 2 and value "Sales" give "5|2|Sales|&lt;date&gt;|&lt;period&gt;". String.Join
    /// writes a null propertyValue as empty text.
    /// </summary>
    public override int GetHashCode()
    {
        return String.Join("|", new List<object>() 
            { TenantId,  userPropertyType, propertyValue, Date, period})
            .GetHashCode();
    }

    /// <summary>
    /// Runs seven aggregation passes for one tenant, one per user property, in a fixed order. Each
    /// pass creates a new map, sets its two scope conditions and then calls AggregateStats.
    /// </summary>
    public static void AggregateData(int tenantId)
    {
        //department

        string propertyTypeColumn = nameof(UserPresenceUserInfoView.department);
        // The lambda reads propertyTypeColumn when it is invoked, not when it is created. Each
        // call below therefore filters on the column assigned just before it, so moving a call
        // above its assignment would filter on the previous property's column.
        Func<Dictionary<Type,List<ICriterion>>>addScopeConditionMethod = () =>
        {
            var intervalTenantScope = new Dictionary<Type, List<ICriterion>>();
            var type = typeof(UserPresenceUserInfoView);
            intervalTenantScope[type] = new List<ICriterion>();
            // Only day-period rows of the view are aggregated. Rows whose current property is null
            // are dropped, so no group is formed for a missing value.
            intervalTenantScope[type].Add(Restrictions.Eq("period", (int)PeriodType.Day));
            intervalTenantScope[type].Add(Restrictions.IsNotNull(propertyTypeColumn));
            return intervalTenantScope;
        };
        propertyTypeColumn = nameof(UserPresenceUserInfoView.department);
        // The selector picks the view column whose values become propertyValue. The scope
        // conditions stamp every output row with the property type and the tenant.
        var map = new DailyPresenceDataByUserPropertiesAggregationMap(x => x.department);
        map.AddScopeCondition(nameof(userPropertyType),PresenceConstants.UserPropertyType.Department);
        map.AddScopeCondition(nameof(ConstStatConfig.subFields.TenantId),tenantId);
        map.AggregateStats(addScopeConditionMethod());
            

        //jobTitle
        propertyTypeColumn = nameof(UserPresenceUserInfoView.jobTitle);
        map = new DailyPresenceDataByUserPropertiesAggregationMap(x => x.jobTitle);
        map.AddScopeCondition(nameof(userPropertyType),PresenceConstants.UserPropertyType.JobTitle);
        map.AddScopeCondition(nameof(ConstStatConfig.subFields.TenantId),tenantId);
        map.AggregateStats(addScopeConditionMethod());
        
        //city
        propertyTypeColumn = nameof(UserPresenceUserInfoView.city);
        map = new DailyPresenceDataByUserPropertiesAggregationMap(x => x.city);
        map.AddScopeCondition(nameof(userPropertyType),PresenceConstants.UserPropertyType.City);
        map.AddScopeCondition(nameof(ConstStatConfig.subFields.TenantId),tenantId);
        map.AggregateStats(addScopeConditionMethod());

        
        //state
        propertyTypeColumn = nameof(UserPresenceUserInfoView.state);
        map = new DailyPresenceDataByUserPropertiesAggregationMap(x => x.state);
        map.AddScopeCondition(nameof(userPropertyType),PresenceConstants.UserPropertyType.State);
        map.AddScopeCondition(nameof(ConstStatConfig.subFields.TenantId),tenantId);
        map.AggregateStats(addScopeConditionMethod());

        //country
        propertyTypeColumn = nameof(UserPresenceUserInfoView.country);
        map = new DailyPresenceDataByUserPropertiesAggregationMap(x => x.country);
        map.AddScopeCondition(nameof(userPropertyType),PresenceConstants.UserPropertyType.Country);
        map.AddScopeCondition(nameof(ConstStatConfig.subFields.TenantId),tenantId);
        map.AggregateStats(addScopeConditionMethod());
        
        //companyName
        propertyTypeColumn = nameof(UserPresenceUserInfoView.companyName);
        map = new DailyPresenceDataByUserPropertiesAggregationMap(x => x.companyName);
        map.AddScopeCondition(nameof(userPropertyType),PresenceConstants.UserPropertyType.Company);
        map.AddScopeCondition(nameof(ConstStatConfig.subFields.TenantId),tenantId);
        map.AggregateStats(addScopeConditionMethod());


        //manager
        propertyTypeColumn = nameof(UserPresenceUserInfoView.managerUpn);
        // The manager pass groups by managerUpn, so its propertyValue holds the manager's UPN
        // rather than a name.
        map = new DailyPresenceDataByUserPropertiesAggregationMap(x => x.managerUpn);
        map.AddScopeCondition(nameof(userPropertyType),PresenceConstants.UserPropertyType.Manager);
        map.AddScopeCondition(nameof(ConstStatConfig.subFields.TenantId),tenantId);
        map.AggregateStats(addScopeConditionMethod());

    }
    
    
}
