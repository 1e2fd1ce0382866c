/*
 * Maps queries over a source entity type onto a PU rule's precomputed table, with one mapper per
 * rule. The rule's table name resolves the target type. getALternativeColumn matches a requested
 * source column and aggregation against the rule's cached attributes and returns the target
 * column, and filter lookups on date columns update a shared tracking flag. checkIntegrity then
 * reads that flag, falling back to comparing the rule's tracking start with the source's retention
 * date, and both paths require tenant data. The remaining overrides supply the NHibernate criteria
 * to add, remove or require, the last built from the rule's own conditions.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using ZalmeVan.Essentials.Core;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.IntelligentPersistentMappingEngine.NewEngine;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Zalmevan.ProductCore.IntelligentPersistentMappingEngine.Sources
{
    public class PuRuleSourceMapper : AbstractSourceMapper
    {
        /// <summary>
        /// The rule whose table, attributes and conditions drive every decision in this mapper.
        /// </summary>
        public PuRule puRule;

        /// <summary>
        /// Per operation, the requested aggregation types that are accepted and the type to run
        /// instead; checkEligibleAggregation consults it only when the operation maps to the enum's
        /// default value.
        /// </summary>
        public static Dictionary<AggregationOperation, Dictionary<AggregationType, AggregationType>> aggregationAlernatives = new Dictionary<AggregationOperation, Dictionary<AggregationType, AggregationType>>()
        {
            {AggregationOperation.Same, new Dictionary<AggregationType, AggregationType>()
            {
                { AggregationType.CountDistinct, AggregationType.CountDistinct},
                { AggregationType.Group, AggregationType.Group},
                { AggregationType.Filter, AggregationType.Filter},
            } },
            {AggregationOperation.Sum, new Dictionary<AggregationType, AggregationType>()
            {
                { AggregationType.Count, AggregationType.Sum}
            } }
        };
        /// <summary>
        /// Set by filter lookups on date columns in getALternativeColumn and read by
        /// checkIntegrity, so those lookups must run first to count; it keeps the last verdict.
        /// </summary>
        public bool isTrackingSinceIsStatisfied = false;

        /// <summary>
        /// The target type comes from the rule's table name, with null given as the fallback if
        /// resolving it throws.
        /// </summary>
        public PuRuleSourceMapper(Type sourceType, PuRule puRule) : base(sourceType,ExceptionUtil.Try(()=>CompilerHelper.GetBaseClassType(puRule.puRuleTableName),null))
        {
            this.puRule = puRule;
        }

        public bool checkRetentionDateVsTrackingDate()
        {
            try
            {
                var retentionId= getRetentionConfigId(sourceType);
                // -1 means the source type has no retention configuration, which ends in false.
                if (retentionId!=-1)
                {
                    var retenion = getRetenionDateAndColumnName(retentionId, sourceType);
                    // True when tracking began on or before the oldest retained record's date,
                    // e.g. tracking from a day earlier than the oldest row passes, while a later
                    // start fails.
                    return puRule.trackingSince.CompareTo(retenion.olderRecordDate) <= 0;
                }
                
            } catch (Exception e)
            {
                // Failures are logged and treated as not satisfied.
                Log.Exception(e,null,true);
            }

            return false;
        }

        public bool checkIsDateType(string sourceColumnName)
        {
            try
            {
                // An unknown column name or a failed lookup throws and lands in the catch, so it
                // counts as not a date.
                var actionType=PropertyDescriptorCollectionCache.Get(sourceType)[sourceColumnName].PropertyType;
                if (actionType==typeof(DateTime))
                {
                    return true;
                }
                return false;

            }catch (Exception)
            {
                return false;
            }
        }
        
        public void verifyTrackingSinceDateIsSastisfied(string sourceColumnName,object value)
        {
             if (checkIsDateType(sourceColumnName))
             {
                 // Only DateTime columns update the flag, which becomes true when the filter value
                 // is at or after the tracking start; a non-date value here makes the cast throw.
                 isTrackingSinceIsStatisfied = puRule.trackingSince.CompareTo((DateTime)value) <= 0;
             } 
        }

        public bool checkEligibleAggregation(AggregationOperation aggregationOpertation, AggregationType aggregationType, out AggregationType alternateAggregationType)
        {
            // The alternate starts as the requested type, so callers always receive a usable
            // value.
            alternateAggregationType = aggregationType;
            var type=convertToAggregationType(aggregationOpertation);
            // Exact matches and the alternatives table are checked only when the operation maps to
            // the enum's default value; otherwise the result is plain equality with the mapped
            // type, e.g. operation Max with requested Max gives true and alternate Max.
            if(type == default(AggregationType))
            {
                if (aggregationType==type)
                {
                    return true;
                }
                if (aggregationAlernatives.ContainsKey(aggregationOpertation)&&aggregationAlernatives[aggregationOpertation].ContainsKey(aggregationType))
                {
                    alternateAggregationType = aggregationAlernatives[aggregationOpertation][aggregationType];
                    return true;
                }
            }
            return aggregationType == type;
        }

        public List<ReportRule> getPuruleCondtionAsReportRule()
        {
            try
            {
                var reportRules = new List<ReportRule>();
                // The ALL_OPERATION_ID key means no high-level restriction, so no rule is added
                // for it.
                if (!puRule.highLevelConditionKey.IsNullOrEmpty()&&!puRule.highLevelConditionKey.Equals(PuRulesCache.ALL_OPERATION_ID))
                {
                    var highLevelReportrule= convertHighLevelConditionIntoReportRule(puRule.highLevelConditionKey, puRule.highLevelConditionValue, targetType);
                    // Any part that cannot be converted makes the whole result null, unlike the
                    // empty list returned when the rule has no conditions at all.
                    if (highLevelReportrule == null)
                        return null;
                    reportRules.Add(highLevelReportrule);
                }
                if (puRule.matchingConditions != null && puRule.matchingConditions.Count > 0)
                {
                    var matchingConditions = new List<ReportRule>();
                    var success=CommonUtils.convertQueryRuleToReportRule(puRule.matchingConditions,ref matchingConditions);
                    if (!success)
                        return null;
                    reportRules.AddRange(matchingConditions);
                }
                if (puRule.externalConditions != null && puRule.externalConditions.Count > 0)
                {
                    var externalConditions = new List<ReportRule>();
                    var success=CommonUtils.convertQueryRuleToReportRule(puRule.externalConditions,ref externalConditions);
                    if (!success)
                        return null;
                    reportRules.AddRange(externalConditions);
                }
                return reportRules;
            }catch(Exception) 
            { 
            }
            // Exceptions also yield null.
            return null;
        }



        public AggregationType convertToAggregationType(AggregationOperation aggregationType)
        {
            switch (aggregationType)
            {
                case AggregationOperation.Same:
                    return AggregationType.Group;
                case AggregationOperation.Min:
                    return AggregationType.Min;
                case AggregationOperation.Max:
                    return AggregationType.Max;
                case AggregationOperation.Sum:
                    return AggregationType.Sum;
                case AggregationOperation.ValueChange:
                    // Operations without a direct aggregation counterpart map to None.
                    return AggregationType.None;
                case AggregationOperation.MaxRowIdentifier:
                    return AggregationType.None;
                case AggregationOperation.MinRowIdentifier:
                    return AggregationType.None;
                default:
                    return AggregationType.None;
            }
        }

        private ReportRule convertHighLevelConditionIntoReportRule(string condionName, string conditionValue,Type baseType)
        {
           // The condition name must be a property of the target type; public and non-public
           // instance members both qualify.
           var propInfo= baseType.GetProperty(condionName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.GetField | BindingFlags.GetProperty);
            if (propInfo == null)
                return null;
            // The rule id comes from the attribute cache, keyed by the target type's short name
            // and the condition name.
            return new ReportRule() { id = AttributesCache.GetAttributeInfo(baseType.Name, condionName, false).attributeId, condition = 0, value = conditionValue };
        }

        public override Type getTargetType()
        {
            return targetType;
        }

        public override IAlterntiveColumn getALternativeColumn(IAlternativeColumnInput alternativeColumnInput)
        {
            try
            {
                var sourceColumnName = alternativeColumnInput.getColumnName();
                var aggregationType = alternativeColumnInput.getAggregationType();
                // A rule absent from the execution cache yields no alternative.
                if (PuRulesCache.puRuleExecutionAttributesByPuRuleId.ContainsKey(puRule.id))
                {
                    foreach (var puattribute in PuRulesCache.puRuleIdByRuleTableAttribute[puRule.id].Values)
                    {
                        var aggregationOpertion = puattribute.aggregation;
                        // The first attribute whose source name matches wins. A Filter request
                        // matches even if the aggregation check fails, and the out value then
                        // still holds the requested type, because checkEligibleAggregation runs
                        // first and sets it.
                        if (puattribute.sourceAttributeName.Equals(sourceColumnName) && (checkEligibleAggregation(aggregationOpertion, aggregationType, out var computedAggregationType) || aggregationType==AggregationType.Filter))
                        {
                            // Only filter lookups feed the tracking flag.
                            if (alternativeColumnInput.isFitler())
                                verifyTrackingSinceDateIsSastisfied(sourceColumnName, alternativeColumnInput.getValue());
                            return new AlterntiveColumnOutput()
                            {
                                baseClassType = sourceType,
                                targetColumnName = puattribute.attributeName,
                                sourceAggregationType = aggregationType,
                                sourceColumnName = sourceColumnName,
                                alternativeAggregationType = computedAggregationType
                            };
                        }
                    }
                }
                return null;
            }catch(Exception)
            {
                // Any failure, including a non-date filter value on a date column, is reported as
                // no alternative.
                return null;
            }
        }

        public override bool checkIntegrity()
        {
            // Without a satisfying filter, tracking must have started no later than the retention
            // cutoff; either way tenant data must exist.
            if (!isTrackingSinceIsStatisfied)
            {
                return checkRetentionDateVsTrackingDate()&&haveDataForTenant();
            }
            // Here the flag is known to be true, so only tenant data decides.
            return (isTrackingSinceIsStatisfied&&haveDataForTenant()); 
        }

        public override Type getSourceType()
        {
            return sourceType;
        }

        public override List<ICriterion> getFilersTobeRemoved()
        {
            // No existing criteria are removed for rule tables.
            return new List<ICriterion>();
        }

        public override List<ICriterion> getFilersToBeAdded()
        {
            // Trend rules add fixed equality filters on the two units columns; other rules add
            // none.
            if (puRule.dataRecordingTypes.Contains(PURecordingTypes.Trend))
            {
                var filtersToBeAdded = new List<ICriterion>();
                filtersToBeAdded.Add(Restrictions.Eq(PuRuleTableCreator.UNITS_COLUMN_NAME,2));
                filtersToBeAdded.Add(Restrictions.Eq(PuRuleTableCreator.NO_OF_UNITS_COLUMN_NAME, 1));
                return filtersToBeAdded;
            }
            return new List<ICriterion>();
        }

        public override List<ICriterion> getFiltersShouldBePresent()
        {
            // The rule's conditions become required criteria; a null from the conversion is passed
            // on as is.
            return CommonUtils.convertReportRuleToICriterion(getPuruleCondtionAsReportRule(), sourceType);
        }
    }
}
