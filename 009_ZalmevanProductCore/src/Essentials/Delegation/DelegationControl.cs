/*
 * Describes one delegation rule set tied to a data source type and turns it into query criteria.
 * GetDelegationControlForChild copies the settings for a subtype and rebuilds each filter rule
 * against that subtype. GetDelegationAttributeNames narrows the delegation property ids to those a
 * proxy type can resolve. GetSubQuery builds a detached criteria that projects the delegation
 * properties, adding the control's own filter only under a user-scope context with dynamic scope
 * on. The filter property is built lazily there from _filterRule and then reused.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using NHibernate.Criterion;
using Newtonsoft.Json;
using Zalmevan.Configurations.Enums;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Reporting.Filter;
using NHibernate.Type;
using NHibernate;
using NHibernate.Linq;

namespace Zalmevan.ProductCore.Essentials.Delegation {
    public class DelegationControl {
        public static readonly string logicalDataKey = "ZalmeVan.DelegationControl.Microservice.Map";
        private List<string> _delegationAttributeNames;
        public int id { get; set; }
        public string name { get; set; }
        public bool hasGrouping { get; set; }
        public int groupId { get; set; }
        public Type dataSource { get; set; }
        /// <summary>
        /// Stays null until GetSubQuery builds it from _filterRule; after that it is reused as is.
        /// </summary>
        public ICriterion filter { get; set; }
        public string filterRule { get; set; }
        public List<ReportRule> _filterRule { get; set; }
        public HashSet<string> delegationPropIds { get; set; }
        public string displayNameSingular { get; set; }
        public string displayNamePlural { get; set; }
        public Type dataSourceUsedToExpandDelegationItems { get; set; }
        public Type expandedDelegationItemsDataSource { get; set; }
        public bool expandDelegationItems { get; set; }
		public bool DenyAccessIfRulesAreEmpty { get; set; }
        public ModulesEnum module { get; set; }
        [JsonIgnore]
        public PropertyDescriptorCollection dataSourceProps {
            get {
                // The descriptors are fetched from the cache on each access. JsonIgnore keeps them
                // out of Newtonsoft serialization.
                return PropertyDescriptorCollectionCache.Get(dataSource);
            }
        }
        /// <summary>
        /// If set, dg of listed props applies to self. e.g., in security control a user can use his own rules for viewing security page.
        /// </summary>
        public bool updateDelegationForSelf { get; set; }

        public DelegationControl() { }
        public DelegationControl GetDelegationControlForChild(Type type) {
            // A null type is logged, and the same instance is returned unchanged.
            if (type == null) {
                Log.Error("Given type is null");
                return this;
            }

            // Passes when type equals dataSource or derives from it. Any other type is logged and
            // falls through, so the same instance is returned.
            if (dataSource.IsAssignableFrom(type)) {
                var child = new DelegationControl() {
                    id = id,
                    name = name,
                    hasGrouping = hasGrouping,
                    groupId = groupId,
                    dataSource = type,
                    _filterRule = new List<ReportRule>(),
                    filterRule = null
                };

                // filter is not copied, so the child's GetSubQuery rebuilds it from these retyped
                // rules.
                foreach (var filterRule in _filterRule) {
                    child._filterRule.Add(ReportRule.CreateWithType(type, filterRule.propertyName, (Zalmevan.Common.Constants.ComparisonOperator)filterRule.condition, filterRule.value));
                }
                child.filterRule = child._filterRule.ToJsonString();

                // The reference is copied, so parent and child share one HashSet and a change to
                // either is seen by both.
                child.delegationPropIds = delegationPropIds;
                child.displayNameSingular = displayNameSingular;
                child.displayNamePlural = displayNamePlural;
                child.dataSourceUsedToExpandDelegationItems = dataSourceUsedToExpandDelegationItems;
                child.expandedDelegationItemsDataSource = expandedDelegationItemsDataSource;
                child.expandDelegationItems = expandDelegationItems;
                child.DenyAccessIfRulesAreEmpty = DenyAccessIfRulesAreEmpty;
                child.module = module;
                child.updateDelegationForSelf = updateDelegationForSelf;
                return child;
            } else {
                Log.Error($"{type.Name} is not a child class of {dataSource.Name}");
            }
            return this;
        }
        public HashSet<string> GetDelegationAttributeNames(Type proxyDataSource = null) {
            // Without a proxy, the stored set itself is returned, not a copy.
            if (proxyDataSource == null) return delegationPropIds;
            var deli = new HashSet<string>();
            foreach (var delPropId in delegationPropIds) {
                // A property id is kept only when the proxy type resolves an attribute reference
                // for it.
                if (GlobalAttributeReference.Get(proxyDataSource, delPropId) != null)
                    deli.Add(delPropId);
            }

            return deli;
        }
        /// <summary>
        /// True for any targetType other than dataSource, including null.
        /// </summary>
        public bool CanApplyDelegationOnSource(Type targetType) { return dataSource != targetType; }

        public DetachedCriteria GetSubQuery(Dictionary<string, Type> delegationPropertiesToTargetTypes, List<ReportRule> customFilter, Type filterDataSourceType, bool canApplyDelegationOnSource = false) {
            var customFilterCon = new Conjunction();
            // When filterDataSourceType is given, it supplies the property descriptors here and
            // also becomes the query root below.
            var dataSourceProps = filterDataSourceType != null
                                    ? PropertyDescriptorCollectionCache.Get(filterDataSourceType)
                                    : this.dataSourceProps;
            CustomFilterHelper.SetCustomFilterCriteria(customFilter, dataSourceProps, customFilterCon);
            
            // With no context set, this falls back to the logged-in user's context or to a blank
            // one. A blank context has isUserScope false, so the delegation filter is skipped.
            var DGFilter = DelegationContext.GetCurrentContext();

            if (filter == null && filterRule != null) {
                filter = (ICriterion)GenericUtil.InvokeGenericMethod(CustomFilterHelper.GetRestrictionMethodInfo, dataSource, null, _filterRule);
            }
            // Conjunction.Add returns the same junction, so customFilterCon itself gains the
            // filter. An App context gets only the custom filter.
            var criteria = (filter != null && DGFilter.isUserScope && DGFilter.applyDynamicScope)
                            ? customFilterCon.Add(filter)
                            : customFilterCon;

            ProjectionList projs = Projections.ProjectionList();
            foreach (var propName in delegationPropertiesToTargetTypes) {
                // Keys are property names and values are target types. An unknown name gives a
                // null propType, and the property is projected unchanged.
                var propType = dataSourceProps[propName.Key]?.PropertyType;
                var isPropStringType = propType == typeof(string);
                IProjection property = Projections.Property(propName.Key);
                // For example, a Guid property with a string target is projected as
                // lower(cast(prop as string)). A string property is lowercased too.
                if (propType != propName.Value && propName.Value == typeof(string) && propType == typeof(Guid)) {
                    property = Projections.Cast(NHibernateUtil.String, property);
                    isPropStringType = true;
                }
                if (isPropStringType) projs.Add(Projections.SqlFunction("lower", NHibernateUtil.String, property));
                else projs.Add(property);
            }

            var queryCriteria = DetachedCriteria.For(filterDataSourceType ?? dataSource)
                              .SetProjection(projs)
                              .Add(criteria);

            // The single & evaluates both operands, but the truth result is the same as &&. Rules
            // are updated only when both flags are true, and canApplyDelegationOnSource defaults
            // to false.
            if (updateDelegationForSelf & canApplyDelegationOnSource)
				DelegationRuleManager.UpdateDelegationRules(queryCriteria.GetExecutableCriteria(DBService.GetSession()), true);

            return queryCriteria;
        }
    }
}
