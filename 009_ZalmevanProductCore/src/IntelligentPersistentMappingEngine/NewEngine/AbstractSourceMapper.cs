/*
 * Pairs a source type with a target type and answers two questions for the mapping engine: which
 * retention cutoff filter must be added when reading the source, and whether the current tenant
 * scope has any rows to read. getRetentionFilter looks up retention configs for both types through
 * getRetentionConfigId and getRetenionDateAndColumnName. It then asks the subclass's
 * getALternativeColumn to translate the source's date field into a column name. haveDataForTenant
 * reads the current delegation scope, resolves the tenant identifier and matching attribute, and
 * runs a one-row query through checkDataExistsForCriteria. Its answers are cached in a static
 * dictionary shared by all subclasses.
 */
using Zalmevan.ProductCore.IntelligentPersistentMappingEngine.Engine.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.DataBase.Retention;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Transform;

namespace Zalmevan.ProductCore.IntelligentPersistentMappingEngine.NewEngine
{
    public abstract class AbstractSourceMapper : IColumnMapper,IFilterMapper
    {
        /// <summary>
        /// Cache keyed by the target type and the JSON of the scope filter value, shared by every mapper subclass; each
        /// entry holds whether rows were found and when that was checked.
        /// </summary>
        protected static IDictionary<string, (bool, DateTime)> hasDataForTenant = new ConcurrentDictionary<string, (bool, DateTime)>();
        public Type sourceType;
        public Type targetType;

        public AbstractSourceMapper(Type sourceClass, Type targetClass)
        {
            sourceType = sourceClass;
            targetType = targetClass;
        }
        public virtual Type getSourceType()
        {
            return sourceType;
        }

        public virtual Type getTargetType()
        {
            return targetType;
        }

        /// <summary>
        /// Defaults to false; subclasses override it to allow use without a projection.
        /// </summary>
        public virtual bool canUseWithoutProjection()
        {
            return false;
        }

        public abstract IAlterntiveColumn getALternativeColumn(IAlternativeColumnInput alternaiveColumnInput);

        public abstract bool checkIntegrity();
        public virtual ICriterion getRetentionFilter()
        {
            int? retentionConfigId = getRetentionConfigId(sourceType);
            // -1 is the value getRetentionConfigId returns when no retention config covers the
            // type.
            if (retentionConfigId != -1)
            {
                // The filter is added only when the target is not itself under a retention config,
                // so a cutoff is never applied twice.
                if(getRetentionConfigId(targetType) == -1)
                { 
                    dynamic recordDateColumnNameAndFieldNameDynamicObject =
                        getRetenionDateAndColumnName((int)retentionConfigId, sourceType);
                    // DateTime.MinValue is the marker getRetenionDateAndColumnName sets when the
                    // retention job has never run, so there is no cutoff yet.
                    if (recordDateColumnNameAndFieldNameDynamicObject.olderRecordDate.Equals(DateTime.MinValue))
                    {
                        return null;   
                    }
                    else
                    {
                        // Asks the subclass to map the source's retention date field to its name
                        // on the target side, flagged as a filter and not an aggregation.
                        AlternativeColumnInput filterDynamicObject = new AlternativeColumnInput(recordDateColumnNameAndFieldNameDynamicObject.columnName, AggregationType.Filter, false, true);
                        var alternateFilter = getALternativeColumn(
                            filterDynamicObject
                        );
                        // Keeps only rows whose date is on or after the cutoff, so rows older than
                        // the retention window are excluded.
                        return (NHibernate.Criterion.ICriterion)Restrictions.Ge((string)(alternateFilter.getALtenativeColumnName()),
                            (object)(recordDateColumnNameAndFieldNameDynamicObject.olderRecordDate));
                    }
                }
            }

            return null;

        }
        /// <summary>
        /// Scans every retention config and parses its TableNameVsColumns JSON as a table-to-column
        /// map. It returns the ConfigId of the first config that lists a table whose class type
        /// matches sourceType under CommonUtils.checkIsSameOrInheritedType. Any exception is logged
        /// and gives -1.
        /// </summary>
        public virtual int getRetentionConfigId(Type sourceType)
        {
            try
            {
                List<RetentionConfig> retentionConfigs = RetentionConfig.GetConfigList();
                foreach (var retentionConfig in retentionConfigs)
                {
                    Dictionary<string, string> tableAndColumnName =
                        retentionConfig.TableNameVsColumns.DeserializeFromJson<Dictionary<string, string>>();
                    foreach (var tableName in tableAndColumnName.Keys.ToList())
                    {
                        var classType = CommonUtils.getTableClassTypeFromTableName(tableName);
                        if (classType != null && CommonUtils.checkIsSameOrInheritedType(classType, sourceType))
                        {
                            return retentionConfig.ConfigId;
                        }
                    }
                }
            }catch(Exception ex)
            {
                Log.Exception(ex,null,true);
            }
            return -1;
        }
        /// <summary>
        /// Builds an ExpandoObject holding olderRecordDate and columnName for the first table in
        /// the config that matches sourceType. It returns null when no table matches or when an
        /// exception is logged.
        /// </summary>
        public virtual dynamic getRetenionDateAndColumnName(int configId, Type sourceType)
        {
            try
            {
                RetentionConfig retentionConfig = RetentionConfig.GetConfig(configId);
                int retentionDays = retentionConfig.RetentionDays;
                DateTime? lastRunStartedTime = retentionConfig.LastRunStartedTime;

                dynamic result = new System.Dynamic.ExpandoObject();
                if (lastRunStartedTime.HasValue)
                {
                    // The cutoff starts from the date part of the last run's start time, so a run
                    // started at 14:30 with 30 retention days counts back 30 days from that day's
                    // midnight.
                    DateTime? olderRecordDate =
                        lastRunStartedTime.HasValue ? lastRunStartedTime.Value.Date.Subtract(DateRangeUtil.GetTimeSpan(retentionDays, "d")) : null;

                    Dictionary<string, string> tableAndColumnName =
                        retentionConfig.TableNameVsColumns.DeserializeFromJson<Dictionary<string, string>>();
                    foreach (var tableNameVsColumn in tableAndColumnName.ToList())
                    {
                        var classType = CommonUtils.getTableClassTypeFromTableName(tableNameVsColumn.Key);
                        if (CommonUtils.checkIsSameOrInheritedType(classType, sourceType))
                        {
                            result.olderRecordDate = olderRecordDate;
                            // The stored column name is converted to the field name of the mapped
                            // class, which is what getALternativeColumn expects.
                            result.columnName = CommonUtils.getFieldNameFromColumnName(tableNameVsColumn.Value, classType);
                            return result;
                        }
                    }
                }
                else
                {
                    // columnName is left unset here, so callers must check olderRecordDate before
                    // reading it.
                    result.olderRecordDate = DateTime.MinValue;
                    return result;
                }

            }catch(Exception ex)
            {
                Log.Exception(ex,null,true);
            }
            return null;
        }
        /// <summary>
        /// Returns true, meaning the mapper is not excluded, when there is no scope filter, no
        /// delegation control, no tenant identifier, or a single scope value of 0. Otherwise it
        /// answers from the cache or from a one-row query.
        /// </summary>
        public virtual bool haveDataForTenant()
        {
            try
            {
                DelegationContext context = DelegationContext.GetCurrentContext();
                var scopeData = context.scopeData;
                if (scopeData?.filter == null) return true;

                DelegationControl dControl = DelegationManager.GetDelegationControl(scopeData.id);
                if (dControl == null) return true;

                string identifierName = getTenantGlobalIdentifierFromScope(dControl);
                if (identifierName.IsNullOrEmpty()) return true;

                object value = null;
                if (scopeData.filter.condition == (int)ComparisonOperator.In)
                {
                    // Sorting makes the same set of ids give the same cache key whatever order the
                    // filter listed them in; the values are boxed into an object[] for the
                    // restriction.
                    List<int> values = scopeData.filter.value.DeserializeFromJson<List<int>>();
                    values.Sort();
                    value = new object[values.Count];
                    for (int i = 0; i < values.Count; i++)
                        ((object[])value)[i] = values[i];
                }
                else
                {
                    // A non-numeric value makes int.Parse throw, which is caught below and gives
                    // false.
                    value = int.Parse(scopeData.filter.value);
                    if ((int)value == 0)
                        return true;
                }

                // The key is the target type's full name, a colon, and the JSON of the value. A
                // cached true is trusted with no expiry. A cached false is trusted for 10 minutes
                // after it was stored, after which the database is queried again.
                if (hasDataForTenant.TryGetValue(targetType.FullName + ":" + value.ToJsonString(), out var tuple))
                {
                    if (tuple.Item1)
                        return true;
                    else if (tuple.Item2.AddMinutes(10) > DateTime.Now)
                        return false;
                }

                if (scopeData != null)
                {
                    //Check data in target table
                    string attrName = getScopeAttrbuteNameForType(targetType.FullName, identifierName);
                    // The target exposes an attribute tagged with the tenant identifier, so the
                    // scope filter is applied directly to that attribute.
                    if (!attrName.IsNullOrEmpty())
                    {
                        ReportRule reportRule = scopeData.filter;
                        ICriterion criterion = ReportHelper.GetRestriction(attrName, (ComparisonOperator)reportRule.condition, value);
                        bool result = checkDataExistsForCriteria(criterion);
                        hasDataForTenant[targetType.FullName + ":" + value.ToJsonString()] = (result, DateTime.Now);
                        return result;
                    }
                    else
                    {
                        //If no attribute name is found in the target, the output of source mapper would not be having the scopes attribute
                        //In such case, get the attribute from the source mapper to check if the source mapper can still be used
                        attrName = getScopeAttrbuteNameForType(sourceType.FullName, identifierName);
                        if (!attrName.IsNullOrEmpty())
                        {
                            ReportRule reportRule = scopeData.filter;
                            // The source attribute is translated into the column name it has in
                            // this mapper's output, requested as a Group column.
                            IAlterntiveColumn ac = getALternativeColumn(new AlternativeColumnInput(attrName, AggregationType.Group, false, false, ""));
                            string columnName = ac?.getALtenativeColumnName();
                            // An untranslatable attribute returns false without caching, so the
                            // lookup is repeated on every call.
                            if (columnName.IsNullOrEmpty()) return false; 
                            ICriterion criterion = ReportHelper.GetRestriction(columnName, (ComparisonOperator)reportRule.condition, value);
                            bool result = checkDataExistsForCriteria(criterion);
                            // This result is cached under the target type's key, the same key the
                            // target-attribute branch uses.
                            hasDataForTenant[targetType.FullName + ":" + value.ToJsonString()] = (result, DateTime.Now);
                            return result;
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, null, true);
            }
            // Reached when neither type has an attribute for the identifier, or after a logged
            // exception; this false is not cached.
            return false;
        }

        /// <summary>
        /// Returns the first identifier, in the order of Confugirations.tenantIdGlobalIdentifiers,
        /// that appears in the delegation's property ids, or "" when none does.
        /// </summary>
        public string getTenantGlobalIdentifierFromScope(DelegationControl delegationControl)
        {
            foreach(var x in Confugirations.tenantIdGlobalIdentifiers)
            {
                if (delegationControl.delegationPropIds.Contains(x))
                    return x;
            }
            return "";
        }
        /// <summary>
        /// Returns the attributeName of the first attribute of the type whose globalIdentifier list
        /// contains identifierName, ignoring case. It returns null when the type has no attribute
        /// map or no attribute matches.
        /// </summary>
        public string getScopeAttrbuteNameForType(string typeFullName, string identifierName)
        {
            var dictionay = AttributesCache.GetAttributesesByNameMap(typeFullName);
            return dictionay?
                    .Where(x => x.Value.globalIdentifier?.Count() > 0 
                                && x.Value.globalIdentifier?.Where(y=>y.Equals(identifierName,StringComparison.OrdinalIgnoreCase)).Count() >0)
                    .Select(x => x.Value.attributeName)
                    ?.FirstOrDefault();
        }

        /// <summary>
        /// The criterion is always run against targetType with at most one row fetched, so the
        /// result is true exactly when one matching row exists. Query errors are logged and give
        /// false.
        /// </summary>
        public bool checkDataExistsForCriteria(ICriterion criterion)
        {
            
            try
            {
                using (var session = DBService.GetSession(false))
                {
                    return session.CreateCriteria(targetType).Add(criterion).SetMaxResults(1).List().Count == 1;
                }
            }catch(Exception ex)
            {
                Log.Exception(ex, null, true);
            }
            return false;
        }
        
        public abstract List<ICriterion> getFilersTobeRemoved();

        public abstract List<ICriterion> getFiltersShouldBePresent();

        public abstract List<ICriterion> getFilersToBeAdded();
    }
}
