/*
 * Maps a source type onto a target type for crunched statistics and limits each query to the
 * current account's delegation scope. The constructor sets userId and scopeType.
 * getALternativeColumn records each filter the query uses and picks a precomputed column whose
 * filters have all been used. It narrows eligibleGroupsIds and adds that group's criteria to
 * columnConditions. getFiltersShouldBePresent reads the first eligible group, so it needs an
 * earlier successful alternative-column lookup. getFilersToBeAdded adds scopeType and profileId
 * equality restrictions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.IntelligentPersistentMappingEngine.NewEngine;
using Zalmevan.ProductCore.Essentials.Delegation.DynamicScope;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Persister.Entity;
using NHibernate.Impl;
using NHibernate.SqlCommand;
using NHibernate.Transform;
using System.ComponentModel.Design;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Authentication;

namespace Zalmevan.ProductCore.IntelligentPersistentMappingEngine.Sources.ExcelSource
{
    public class CrunchedStatSourceMapper : ExcelSourceMapper
    {
        /// <summary>
        /// Goes into the profileId restriction; 0 for super admins, or after the dashboard check in
        /// the constructor clears it.
        /// </summary>
        public long userId;
        public int scopeType;

        /// <summary>
        /// Keyed by group id; filled by getALternativeColumn and read by getFiltersShouldBePresent
        /// for the first eligible group.
        /// </summary>
        public Dictionary<int, List<ICriterion>> columnConditions = new Dictionary<int, List<ICriterion>>();
       

        public CrunchedStatSourceMapper(Type sourceClass, Type targetClass) : base(sourceClass, targetClass)
        {

            DelegationContext delegationContext = DelegationContext.GetCurrentContext();
            Account account = delegationContext.GetImpersonatedOrLoggedInAccountObject();
            userId = account.isSuperAdmin ? 0 : account.id;

            // The lookup key is tried with full names first, then with short names. For types
            // A.B.Src and A.B.Tgt it tries "A.B.Src:A.B.Tgt", then "Src:Tgt", and otherwise gives
            // null.
            var intendedType = CrunchedStatSourceMapperProvider.sourceDelegationTypes.ContainsKey(sourceType.FullName + ":" + targetType.FullName) ? sourceType.FullName + ":" + targetType.FullName : CrunchedStatSourceMapperProvider.sourceDelegationTypes.ContainsKey(sourceType.Name + ":" + targetType.Name) ? sourceType.Name + ":" + targetType.Name : null;
             
            var DelegationScopeType = CrunchedStatSourceMapperProvider.sourceDelegationTypes[intendedType];
            var ss = DelegationManager.GetDelegationControl(DelegationScopeType);
             
            scopeType = ss.id;

            var configMapKey = targetType.FullName;
            
            // userId is set to 0 only when the account is not a super admin, the target's full
            // name passes VerifyDashboard, UserScopeCache allows the scope, and
            // HasDashboardDelegation is false for that name.
            if (userId != 0 && ReportAccessVerifier.VerifyDashboard(configMapKey))
            { 
                 if (UserScopeCache.CheckAllowed(userId, scopeType, DynamicScopeManager.GetScopeId(1)))
                 {
                      if (!ReportAccessVerifier.HasDashboardDelegation(configMapKey))
                      {
                          userId = 0;
                      }
                 }
            }

        }

        /// <summary>
        /// Returns true only when every listed filter is in filtersUsedInQuery. For example,
        /// filters [a, b] with only a used gives 1 != 2, so false. An empty list, or any exception,
        /// also gives false.
        /// </summary>
        public bool checkColumnConditionIsPresent(List<Filter> filters)
        {
             
            try
            { 
                if (filters.Count == 0)
                {
                    return false;
                }
                return filters.Where(x => filtersUsedInQuery.Contains(x)).Count() == filters.Count;

            }
            catch (Exception)
            { 
            }
            return false;
           
        }

        /// <summary>
        /// Starts from the base list, or a new list if the base gives null, and adds scopeType =
        /// scopeType and profileId = userId. For a super admin this becomes profileId = 0.
        /// </summary>
        public override List<ICriterion> getFilersToBeAdded()
        { 
            var addCriterion =    base.getFilersToBeAdded();

            if(addCriterion == null) addCriterion= new List<ICriterion>();
            addCriterion.Add(Restrictions.Eq("scopeType", scopeType));
            addCriterion.Add(Restrictions.Eq("profileId", userId));
            
           
            return addCriterion;
        }

        public override List<ICriterion> getFiltersShouldBePresent()
        { 
            var intendedType = CrunchedStatSourceMapperProvider.filtersShouldBePresent.ContainsKey(sourceType.FullName + ":" + targetType.FullName) ? sourceType.FullName + ":" + targetType.FullName : CrunchedStatSourceMapperProvider.filtersShouldBePresent.ContainsKey(sourceType.Name + ":" + targetType.Name) ? sourceType.Name + ":" + targetType.Name : null;

            // The criteria for eligibleGroupsIds[0] are copied with ToList, so later AddRange
            // calls don't change the provider's cached list. A missing key or group gives an empty
            // list.
            var returnFilter = (intendedType.IsNullOrEmpty() || !CrunchedStatSourceMapperProvider.filtersShouldBePresent[intendedType].ContainsKey(eligibleGroupsIds[0])) ? null : CrunchedStatSourceMapperProvider.filtersShouldBePresent[intendedType][eligibleGroupsIds[0]].ToList();

            if (returnFilter == null)
            {
                returnFilter = new List<ICriterion>();
            }
            if (columnConditions.Count() > 0 && columnConditions.ContainsKey(eligibleGroupsIds[0]))
            {
                returnFilter.AddRange(columnConditions[eligibleGroupsIds[0]]);

            }
            // A temporary criteria on the source type is used only to collect the criteria that
            // the delegation rules and partition id add. Those criteria are then appended to the
            // returned filters.
            CriteriaImpl criteriaImpl = new CriteriaImpl(sourceType, null);
            DelegationRuleManager.UpdateDelegationRules(criteriaImpl, true);
            PartitionRecordManager.UpdatePartitionId(criteriaImpl);
            var expressions = criteriaImpl.IterateExpressionEntries().Select(x => x.Criterion);
            returnFilter.AddRange(expressions);
            return returnFilter;
        

        }


        /// <summary>
        /// Records a filter from the input, then looks for a precomputed column whose key's first part is
        /// the requested column name. If nothing matches, it falls back to the base mapping.
        /// </summary>
        public override IAlterntiveColumn getALternativeColumn(IAlternativeColumnInput alternativeColumnInput)
        {

            // Recorded filters are what checkColumnConditionIsPresent later tests candidate
            // columns against.
            if (alternativeColumnInput.isFitler() && alternativeColumnInput.getFilter() != null)
                filtersUsedInQuery.Add(alternativeColumnInput.getFilter());
            var intendedType = CrunchedStatSourceMapperProvider.columnFiltersAsFilter.ContainsKey(sourceType.FullName + ":" + targetType.FullName) ? sourceType.FullName + ":" + targetType.FullName : CrunchedStatSourceMapperProvider.columnFiltersAsFilter.ContainsKey(sourceType.Name + ":" + targetType.Name) ? sourceType.Name + ":" + targetType.Name : null;
            
            if (!intendedType.IsNullOrEmpty())
            {
                Dictionary<string, Dictionary<int, List<Filter>>> alternativeFilterColumns;

                alternativeFilterColumns = CrunchedStatSourceMapperProvider.columnFiltersAsFilter[intendedType];
                // Each key splits on ':' into column name, target column and source aggregation.
                // Only keys whose first part equals the requested column are kept.
                var alternativeColumnsWithFilter = CrunchedStatSourceMapperProvider.columnFiltersAsFilter[intendedType].Where(x => x.Key.Split(":")[0] == alternativeColumnInput.getColumnName()).ToList();

                // Candidates are ordered by how many filters their first group entry needs, most
                // first. For counts 1 and 3, the 3-filter candidate is tried first.
                alternativeColumnsWithFilter.Sort((x, y) =>
                {

                    if (x.Value.Values.First().Count() == y.Value.Values.First().Count())
                    {
                        return 0;
                    }
                    else if (x.Value.Values.First().Count() < y.Value.Values.First().Count())
                    {
                        return 1;
                    }
                    else
                        return -1;

                });
                foreach (var alternativeColumnWithFilter in alternativeColumnsWithFilter)
                {
                    var targetColumName = alternativeColumnWithFilter.Key.Split(":")[1]; 
                    var sourceAgg = alternativeColumnWithFilter.Key.Split(":")[2];
                    var aggType = alternativeColumnInput.getAggregationType();
                    // Within a candidate, the first group whose filters are all used and whose
                    // aggregation passes checkAggregation decides the result.
                    foreach (var eligibleFilter in alternativeColumnWithFilter.Value)
                    {
                        
                        if(checkColumnConditionIsPresent(eligibleFilter.Value))
                        {
                             
                             if (checkAggregation(sourceAgg, aggType, out AggregationType alternativeAggregationType))
                             {
                                // Keeps the current eligible groups that this candidate also has.
                                // With no eligible groups yet, it uses all of the candidate's
                                // groups. For example, [1, 2, 3] against {2, 3, 5} gives [2, 3].
                                // An empty result moves on to the next group entry.
                                var narrowedGroupsIds = (eligibleGroupsIds ?? alternativeColumnWithFilter.Value.Keys.ToList()).Where(x => alternativeColumnWithFilter.Value.ContainsKey(x)).ToList();
                                if (narrowedGroupsIds.Count == 0) continue;
                                eligibleGroupsIds = narrowedGroupsIds;
                                eligibleGroupsIds.ForEach(x =>
                                {
                                    // The criteria for each narrowed group come from
                                    // columnFiltersAsICriterion under the same type key and column
                                    // key. Repeated matches add to the group's list instead of
                                    // replacing it.
                                    if(columnConditions.NotContainsKey(x)) columnConditions[x] = new List<ICriterion>();
                                    columnConditions[x].AddRange(CrunchedStatSourceMapperProvider.columnFiltersAsICriterion[intendedType][alternativeColumnWithFilter.Key][x]);
                                }); 
                                // targetColumnName comes from the key's second part, and the
                                // alternative aggregation comes from checkAggregation.
                                return new AlterntiveColumnOutput
                                {
                                    sourceColumnName = alternativeColumnInput.getColumnName(),
                                    baseClassType = sourceType,
                                    targetColumnName = targetColumName,
                                    sourceAggregationType = alternativeColumnInput.getAggregationType(),
                                    alternativeAggregationType = alternativeAggregationType
                                }; 
                             }
                    
                        }
                    } 
                }

            } 
            // Reached when no type key exists or no candidate passed both the filter check and the
            // aggregation check.
            return base.getALternativeColumn(alternativeColumnInput);

        }



        /// <summary>
        /// These getters hand back the provider's static dictionaries, shared with
        /// CrunchedStatSouceMappingConfig.
        /// </summary>
        public override Dictionary<string, Dictionary<int, List<ICriterion>>> getFilterCache()
        {
            return CrunchedStatSourceMapperProvider.filtersShouldBePresent;
        }
        public override Dictionary<string, Dictionary<string, Dictionary<string, List<int>>>> getSourceToTargetPairs()
        {
            return CrunchedStatSourceMapperProvider.sourceToTargerColumnsMap;
        }
        public override Dictionary<string, string> getRowIntEligibleColumn()
        {
            return CrunchedStatSourceMapperProvider.rowIntEligibleColumns;
        }

        /// <summary>
        /// Returns false while impersonation is set. When the context user's isSuperAdmin is
        /// explicitly false, it also returns false if the scope id is -1 or 0. A null context or
        /// user skips that check. Otherwise the base result decides.
        /// </summary>
        public override bool checkIntegrity()
        {
             
            var impersonation = DelegationContext.GetCurrentContext()?.impersonation;
            if (impersonation != null && impersonation.isSet) return false;
            if (DelegationContext.GetCurrentContext()?.user?.isSuperAdmin == false)
            {
                var userScopeId = DynamicScopeManager.GetScopeId(1);
                if (userScopeId == -1 || userScopeId == 0) return false;
            }
            return base.checkIntegrity();
        }
        public override bool canUseWithoutProjection()
        {
          
            // Only the short-name "SourceName:TargetName" key is checked here. A missing key gives
            // false.
            if(CrunchedStatSourceMapperProvider.canUseWithoutGroupConditionCache.ContainsKey(sourceType.Name + ":" + targetType.Name))
            {

                return CrunchedStatSourceMapperProvider.canUseWithoutGroupConditionCache[sourceType.Name + ":" + targetType.Name];
            }
            return false;
        }
    }
}
