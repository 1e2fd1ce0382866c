/*
 * Carries the settings of one report request (saved filter id, a list of filter ids, several lists
 * of rules, columns, sorting and grouping) and turns the filter parts into rules.
 * UpdateNotSavedFilter copies an anonymous filter cached for a browser tab into the unsaved
 * fields. It has to run before GetComputedReportRules or IsDynamicNDaysFilterApplied if those
 * should see the cached values. GetComputedReportRules joins saved filters, fetched through
 * ReportHelper, with the in-memory rule lists in a fixed order. The remaining methods answer
 * yes-or-no questions about which filters are present.
 */
namespace Zalmevan.ProductCore.Essentials.Reporting.Configuration
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Dynamic;
    using System.Linq;
    using Zalmevan.Common.Constants;
    using Zalmevan.Common.Extensions;
    using Zalmevan.Common.Utils;
    using Zalmevan.ProductCore.AI;
    using Zalmevan.ProductCore.Essentials.Caching;
    using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
    using Zalmevan.ProductCore.Essentials.QueryBuilder;
    using Zalmevan.ProductCore.Essentials.Reporting.Filter;
    using Zalmevan.ProductCore.Persistence;
    using MessagePack;
    using Microsoft.AspNetCore.Builder;
    using NHibernate.Criterion;

    public class ReportDetails
    {
        public virtual CustomReportInfo customReportInfo { get; set; }
        public virtual int scheduledReportId { get; set; }

        public virtual int reportId { get; set; }

        public virtual string searchStr { get; set; }

        public virtual List<string> searchColumns { get; set; }

        public virtual Dictionary<string, int> sortOptions { get; set; }
        public virtual int filterId { get; set; }

        public virtual HashSet<long> selectedColumns { get; set; }

        public virtual List<ReportRule> easyFilterForServer { get; set; }


        public virtual List<ReportRule> unSavedFilterRules { get; set; }
        public virtual List<ReportRule> mandatoryFilterRule { get; set; }
        public virtual List<ReportRule> globalFilters { get; set; }
        public virtual List<string> groupBy { get; set; }
        public virtual Dictionary<string, string> aggreagateColumns { get; set; }
        public virtual List<Dictionary<string, dynamic>> viewColumns { get; set; }
        public virtual int intelligentFilterStatus { get; set; }
        public virtual List<ReportRule> intelligentFilters { get; set; }
        public virtual DateTime lastFilterConfigurationModifiedTime { get; set; }
        public virtual bool isDefaultFilterOnly { get; set; }
        public virtual int reportViewMode { get; set; }
        public virtual string tempPeristentModel { get; set; }
        public virtual List<int?> filterIdList { get; set; }
        public virtual QueryRule unsavedQueryRules { get; set; }
        public virtual QueryRule mandatoryQueryRules { get; set; }
        public virtual Dictionary<string, object> reportGroupParams { get; set; }
        public virtual Dictionary<int, string> userBasedClientTransformer { get; set; }
        public virtual QueryRule subScopeFilters { get; set; }

        /// <summary>
        /// An empty but non-null set counts as no selection.
        /// </summary>
        public virtual bool hasSelectedColumns()
        {
            return this.selectedColumns != null && this.selectedColumns.Count() > 0;
        }

        /// <summary>
        /// Does nothing unless both ids are non-empty. Each cached part replaces the current value
        /// only when it holds data, so a cached null or empty entry keeps what is already set. A
        /// missing cache entry is logged and nothing changes.
        /// </summary>
        public virtual void UpdateNotSavedFilter(String unSavedFilterId = "", String usId = "")
        {
            if (!unSavedFilterId.IsNullOrEmpty() && !usId.IsNullOrEmpty())
            {
                var p = BrowserTabCache.Get<AnonymousFilterParams>(usId, unSavedFilterId);

                if (p != null)
                {
                    if (p.filters != null)
                    {
                        this.unSavedFilterRules = p.filters;
                    }

                    if (p.viewColumns != null && p.viewColumns.Count > 0)
                    {
                        this.viewColumns = p.viewColumns;
                    }

                    if (!p.persistentModel.IsNullOrEmpty())
                    {
                        this.tempPeristentModel = p.persistentModel;
                    }


                    if (p.queryRule != null)
                    {
                        this.unsavedQueryRules = p.queryRule;
                    }

                }
                else
                {
                    Log.Enabled(" filter is null for tabGUID " + usId + " and filterId " + this.filterId +
                                " - This should not happen");
                }
            }
        }

        /// <summary>
        /// Rules are appended in this order: saved filter, filters from filterIdList, unsaved,
        /// mandatory, easy, intelligent, global. Any null source is skipped, and with no sources
        /// the result is an empty list.
        /// </summary>
        public virtual List<ReportRule> GetComputedReportRules()
        {
            List<ReportRule> rules = new List<ReportRule>();

            if (this.filterId != 0)
            {
                ReportsFilter filter = ReportHelper.GetFilter(this.filterId);
                if (filter != null)
                {
                    List<ReportRule> filterRules = filter.filters.DeserializeFromJson<List<ReportRule>>();
                    // The saved filter's rules become the start of the list, and every later
                    // source is appended after them.
                    rules = ReportHelper.UpdateFilterValue(filterRules, this);
                }
            }

            if (filterIdList != null)
            {
                // A JSON round trip turns the List<int?> into the List<int> that GetReportFilters
                // takes.
                List<int> reportFilterIds =
                    filterIdList.ToJsonString().DeserializeFromJson<List<int>>();
                List<ReportsFilter> reportFilters = ReportHelper.GetReportFilters(reportFilterIds);

                if (reportFilters.Count > 0)
                {
                    foreach (var filter in reportFilters)
                    {
                        // A filter row with no stored rules is skipped instead of being
                        // deserialized.
                        if (filter.filters != null)
                        {
                            List<ReportRule> filterRules = filter.filters.DeserializeFromJson<List<ReportRule>>();
                            rules.AddRange(ReportHelper.UpdateFilterValue(filterRules, this));
                        }
                    }
                }
            }


            if (this.unSavedFilterRules != null)
            {
                rules.AddRange(this.unSavedFilterRules);
            }

            if (this.mandatoryFilterRule != null)
            {
                rules.AddRange(this.mandatoryFilterRule);
            }

            if (this.easyFilterForServer != null  && this.easyFilterForServer.Count > 0)
            {
                rules.AddRange(this.easyFilterForServer);
            }

            if (this.intelligentFilters != null && this.intelligentFilters.Count > 0)
            {
                // Logs the intelligent filters as JSON before they are added.
                Log.Enabled(this.intelligentFilters.ToJsonString(true) ?? "");
                rules.AddRange(this.intelligentFilters);
            }

            if (this.globalFilters != null)
            {
                rules.AddRange(this.globalFilters);
            }

            return rules;
        }

        /// <summary>
        /// Returns the empty string when filterId is 0, when the filter is not found, or when it
        /// has no query-rule text.
        /// </summary>
        public virtual String GetSavedFilterQueryRule()
        {
            String queryRuleFilters = "";
            if (this.filterId != 0)
            {
                ReportsFilter filter = ReportHelper.GetFilter(this.filterId);
                if (filter != null && !filter.queryRuleFilters.IsNullOrEmpty())
                {
                    queryRuleFilters = filter.queryRuleFilters;
                }
            }
            return queryRuleFilters;
        }

        /// <summary>
        /// When isDefaultFilterOnly is set, the result is false unless includeDefaultFilter is
        /// passed. Otherwise the easy and unsaved lists only need to be non-null. For example,
        /// filterId 0 with an empty easyFilterForServer list still gives true. Mandatory and global
        /// rules are not considered.
        /// </summary>
        public virtual bool HasAnyFilter(bool includeIF = true, bool includeDefaultFilter = false)
        {
            return (!this.isDefaultFilterOnly || includeDefaultFilter) && (this.easyFilterForServer != null ||
                                                                           this.unSavedFilterRules != null ||
                                                                           this.filterId != 0 || includeIF && this.HasIF());
        }

        /// <summary>
        /// Reads the filter row through DBService directly. The result is true only where
        /// GetSavedFilterQueryRule would return non-empty text.
        /// </summary>
        public virtual bool IsQueryRulePresentInView()
        {
            if (this.filterId != 0)
            {
                ReportsFilter filter = DBService.FetchDatabaseFirstItem<ReportsFilter>(Restrictions.Eq("filterId", this.filterId));
                if (filter != null && !filter.queryRuleFilters.IsNullOrEmpty())
                {
                    return true;
                }
            }

            return false;
        }

        public virtual bool HasIF()
        {
            return this.intelligentFilters != null && this.intelligentFilters.Count > 0;
        }

        /// <summary>
        /// Picks the easy rules if there are any, otherwise the unsaved rules. If that still leaves
        /// nothing, it flattens unsavedQueryRules. Saved, mandatory and global rules are never
        /// checked.
        /// </summary>
        public virtual bool IsDynamicNDaysFilterApplied()
        {
            List<ReportRule> filterForServer = new List<ReportRule>();
            if (this.easyFilterForServer != null && this.easyFilterForServer.Count > 0)
            {
                filterForServer = this.easyFilterForServer;
            }
            else
            {
                filterForServer = this.unSavedFilterRules;
            }

            if (this.unsavedQueryRules != null && (filterForServer == null || filterForServer.Count == 0))
            {
                filterForServer = QueryGenerator.GetAllReportRules(this.unsavedQueryRules);
            }

            if (filterForServer != null && filterForServer.Count > 0)
            {
                foreach (var filter in filterForServer)
                {
                    // A rule matches when its attribute takes date-time input, its condition is
                    // Is, and the text before the first colon parses to an int defined in
                    // DynamicNValue. For example, a value of "7:x" tests 7. The attribute lookup
                    // may give null, and then a null input type is passed on. The first match
                    // returns true.
                    if (ReportRule.IsDateTimeInput(AttributesCache.GetAttributeObj(filter.id)?.inputType) &&
                        filter.condition == (int)ComparisonOperator.Is &&
                        int.TryParse(filter.value?.Split(":")[0], out int dynamicNDaysValue) && Enum.IsDefined(typeof(DynamicNValue), dynamicNDaysValue))
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
