/*
 * Decides whether an audit record or other object should be tracked, by checking the costing state
 * of the monitored entities tied to the record's type. For each related model type, a shared probe
 * instance is filled with the record's values for the model's id properties. The probe's "id" is
 * then read and used to fetch the cached table row. Tracking is allowed when any row is enabled
 * early enough, or its costing status changed after the insert time. Missing configuration or
 * missing model support means allowed, and errors mean denied.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Activity.Schema;
using Zalmevan.ProductCore.Entity.Costing;
using Zalmevan.ProductCore.Entity.Monitoring;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;
using Zalmevan.ProductCore.Persistence;
using DotLiquid.Util;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Zalmevan.Office365.MonitoringEntities;

public class TrackedEntityFilter
{
    /// <summary>
    /// Passes no insert time, so only the enabled check applies; the status-change branch needs a
    /// non-default time.
    /// </summary>
    public static bool isAllowedForAudit(AuditRecord auditRecord, Type recordType)
    {
        return isAllowedToTrack(auditRecord, recordType);
    }

    /// <summary>
    /// A shared mutable instance per model type is reused across calls. Use of the Dictionary and
    /// its instances in isAllowedToTrack is guarded by a lock on the Dictionary.
    /// </summary>
    public static Dictionary<Type, object> instanceCache = new();
    /// <summary>
    /// Returns true as soon as any model passes, and the flag is never reset inside the loop. For
    /// example, a first model that fails and a second that passes gives true.
    /// </summary>
    public static bool isAllowedToTrack(object objectInstance, Type recordType, DateTime insertTime = default)
    {
        bool alllowed = false;
        try
        {
            // With no related models there is nothing to filter on, so every record is tracked.
            var modelList = MonitoringEntityConfig.GetRelatedEntityModelForFilter(recordType);
            if (modelList == null || modelList.Count == 0)
            {
                return true;
            }
            foreach (var filteringType in modelList)
            {
                // A model without table cache support makes the whole call return true, even if
                // models checked earlier did not allow it.
                var isCacheSupportSet = typeof(ITableCache).IsAssignableFrom(filteringType);
                if (!isCacheSupportSet)
                {
                    Log.Info("TableCache not implemented for this model " + filteringType.Name);
                    return true;
                }

                var idProperty = filteringType.GetProperty("id");
                if (idProperty == null)
                {
                    Log.Info("No Id property found for the model " + filteringType.Name);
                    return true;
                }

                object id;
                // Setting the id properties and reading "id" happen under one lock, so concurrent
                // calls cannot mix their values on the shared instance.
                lock (instanceCache)
                {
                object objectRef = null;
                // The first call for a model type creates the probe through its parameterless
                // constructor, and later calls reuse it.
                if (!instanceCache.TryGetValue(filteringType, out objectRef))
                {
                    objectRef = Activator.CreateInstance(filteringType);
                    instanceCache.Add(filteringType, objectRef);
                }
                else
                {
                    objectRef = instanceCache[filteringType];
                }

                // Each id property is mapped to a record property by a shared global identifier.
                foreach (var iproperty in PersistentManager.NHibernatePersistentManager.GetIdProperties(filteringType))
                {
                    Attributes fromMonitoringModel = AttributesCache.Exists(filteringType.FullName, iproperty);
                    var monModelPropertyInfo = filteringType.GetProperty(iproperty);
                    var matchingAttribute = AttributesCache.GetMatchingAttributeForEntityUsingGlobalIdentifier(fromMonitoringModel.globalIdentifier, recordType.FullName);
                    if (matchingAttribute != null)
                    {
                        var recordPropInfo = recordType.GetProperty(matchingAttribute.attributeName);
                        var monModelProperyiInfo = filteringType.GetProperty(iproperty);

                        var value = recordPropInfo.GetValue(objectInstance);
                        // Converts the value when the record and model property types differ, such
                        // as a string id feeding a numeric property.
                        if (recordPropInfo.PropertyType != monModelProperyiInfo.PropertyType)
                        {
                            value = ObjectUtil.ConvertToType(value, monModelProperyiInfo.PropertyType);
                        }

                        if (monModelProperyiInfo != null)
                            monModelProperyiInfo.SetValue(objectRef, value);
                    }
                    else
                    {
                        // Clears the property when the record has no matching attribute, so a
                        // value left by an earlier call is not reused.
                        monModelPropertyInfo.SetValue(objectRef, null);
                    }
                }

                id = objectRef.GetPropertyValue("id");
                }
                // The row lookup uses the id's string form as its key.
                var tableInstance = TableCache.GetForType(filteringType, id.ToString());

                // Times are compared after converting the enabled time to local. For example,
                // enabled at 10:00 with an insert at 11:00 allows the record; an insert at 09:00
                // fails this branch.
                if (tableInstance is ICostableEntity costableEntity && costableEntity.IsEnabled() &&
                    (costableEntity.RecentlyEnabledDateTime.ToLocalTime() <= insertTime ||
                     insertTime == default))
                {
                    alllowed = true;
                }
                else
                {
                    if (tableInstance is IPuRuleCostableEntity puRuleCostableEntity &&
                        puRuleCostableEntity.CostingStatusChangeDateTime != default &&
                        insertTime != default)
                    {
                        // With the same 09:00 insert, a status change at 09:30 still allows the
                        // record.
                        if (puRuleCostableEntity.CostingStatusChangeDateTime > insertTime)
                        {
                            alllowed = true;
                        }
                    }
                }
            }
        }
        catch (Exception e)
        {
            // On any exception, the value collected so far is returned, which is false unless an
            // earlier model already passed.
            Log.Exception(e);
        }
        return alllowed;
    }
}
