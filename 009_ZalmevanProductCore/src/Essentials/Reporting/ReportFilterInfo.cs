/*
 * Carries a saved report filter as plain public fields: identifiers, name, description, sharing
 * and visibility values, its rule list and persistent model, with query rule filters held as one
 * string.
 */
using System.Collections.Generic;

using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Filter;

namespace Zalmevan.ProductCore.Essentials.Reporting
{
    public class ReportFilterInfo
    {

        public int filterId;
        public string filterName;
        public string description;
        public string objectClass;
        public bool saveToOtherReports;
        public int visibility;
        public long addedBy;
        public int defaultFilterUniqueId;
        public List<ReportRule> filters;
        public string persistentModel;
        public string queryRuleFilters;
    }
}
