/*
 * Holds one report's configuration, covering its module, model, filters, sorting, grouping,
 * facets, actions, workflow and display names, plus a few helpers. classType turns the
 * persistentModel name into a Type through ReportConfigCache. propertyInfo passes that Type to
 * PropertyDescriptorCollectionCache. Both are recomputed on each access and are excluded from
 * JSON. Custom report ids are a fixed base plus a sequence number. ReportAccessConfig is a
 * separate flat record of a report's id, name, description, url, download file extension and
 * source.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
using ConfigurationProfile = Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
using Zalmevan.ProductCore.Essentials.QueryBuilder;
using Zalmevan.Configurations.Enums;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Zalmevan.ProductCore.DataBase;
using Newtonsoft.Json;
using Zalmevan.ProductCore.MicroserviceManagement.Data;
using Zalmevan.Common.Constants;
using static Zalmevan.ProductCore.Essentials.Reporting.Configuration.ReportConfigCache;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using static Zalmevan.ProductCore.Essentials.Reporting.Configuration.ReportConfig;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;

namespace Zalmevan.ProductCore.Essentials.Reporting.Configuration
{
    public class ReportConfig
    {
        /// <summary>
        /// What a report group tab's configTypeId holds (ReportGroupTab.configType): a report config
        /// id (10) or a default filter id (20).
        /// </summary>
        public enum ConfigTypeGroup
        {
            ConfigId = 10,
            FilterId = 20
        }

        public virtual Zalmevan.Configurations.Enums.ModulesEnum  module { get; set; }   
        public virtual int? scopeType { get; set; }
        public virtual long profileId { get; set; }
        public virtual int reportId { get; set; }
        public virtual string reportName { get; set; }
        public virtual string reportDescription { get; set; }
        public virtual Dictionary<string, int> sortBy { get; set; }
        public virtual bool isAscending { get; set; }
        public virtual List<string> searchColumns { get; set; }
        public virtual Dictionary<string, List<object>> filters { get; set; }
        public virtual QueryRule queryRuleDefaultFilters { get; set; }
        public virtual Dictionary<string, List<object>> subQuery { get; set; }
        public virtual List<string> groupBy { get; set; }
        public virtual Dictionary<string,string> aggreagateColumns { get; set; }
        /// <summary>
        /// Full type name that classType resolves.
        /// ReportAttributesConstraintCache.InvertAllToExcludeFormat also uses it to list the
        /// model's attribute ids.
        /// </summary>
        public virtual string persistentModel { get; set; }
        public virtual List<string> easyFilterConfigIds { get; set; }
        public virtual Dictionary<string, object> queryParams { get; set; }
        public virtual string packName { get; set; }
        public virtual string routeName { get; set; }
        public virtual Dictionary<string, object> dynamicSegments { get; set; }
        public virtual Dictionary<string, List<string>> facets { get; set; }
        public virtual Dictionary<string,int> keywords { get; set; }
        public virtual List<string> labels { get; set; }
        public virtual string displayPersistentModelName { get; set; }
        public virtual string displayPersistentModelNameSingular { get; set; }
        public virtual string reportLinks { get; set; }
        public virtual List<int> quickActions { get; set; }
        public virtual string primaryFilterColumn { get; set; }
        public virtual Dictionary<string, object> inlineActions { get; set; }
        public virtual int workloadType { get; set; }
        public virtual List<int> scheduleType { get; set; }
        public virtual List<Dictionary<string, object>> defaultWorkflow { get; set; }
        public virtual List<string> managementClassList { get; set; }
        public virtual Dictionary<string, object> nestedReportConfig { get; set; }
        public virtual List<string> syncTypes { get; set; }
        public virtual ProfiledAttributesConfigTypes reportType { get; set; }

        /// <summary>
        /// Static and not readonly, so changing it shifts every custom id issued afterwards.
        /// </summary>
        public static int customReportIdStarting = 999999000;

        [JsonIgnore]
        public virtual Type classType
        {
            get
            {
                // Returns null when the name does not resolve; a warning is logged and null is
                // passed on to callers such as propertyInfo.
                var t = ReportConfigCache.GetPersistentModelTypeForFullName(persistentModel, true);
                if (t == null) Log.Warn("ClassType retrived for a Model : " + persistentModel + " is Not found");
                return t;
            }
        }
        [JsonIgnore]
        public virtual PropertyDescriptorCollection propertyInfo
        {
            get
            {

                // classType is resolved again on each access. PropertyDescriptorCollectionCache
                // keeps one collection per Type under a lock, so TypeDescriptor.GetProperties runs
                // only on the first request for a type.
                return PropertyDescriptorCollectionCache.Get(classType);
            }
        }

        public virtual string intelligentFilterColumnName { get; set; }

        /// <summary>
        /// Only managementClassList starts non-null; every other collection stays null until it is
        /// assigned.
        /// </summary>
        public ReportConfig()
        {
            managementClassList = new List<string>();
        }

        public static int GetCustomReportId()
        {
            // Adds the next value from the ReportConfig sequence to the base. If the sequence
            // returns 5, the id is 999999005, above the range used for other reports.
            return customReportIdStarting + SequenceIdGenerator.GetNextInt<ReportConfig>();
        }

        public virtual ReportConfig Clone()
        {
            // Delegates to the CloneByJson extension. classType and propertyInfo are computed
            // rather than stored, so a copy with the same persistentModel resolves the same type.
            var report = this.CloneByJson();
            return report;
        }
        public virtual string releaseVersion { get; set; }

        public virtual bool isDeprecated { get; set; }

        public virtual bool isRetiring { get; set; }
        public virtual bool isSubReport { get; set; }
        public virtual ConfigurationProfileType createFromConfigurationProfileType { get; set; }
        public virtual string globalSearchConfig { get; set; }  
        public virtual List<string> sampleQueries { get; set; }
        public virtual bool hideEditOption { get; set; }
        public virtual bool puRuleInterLinkProcess { get; set; }

        /// <summary>
        /// Returns the stored column name unchanged; because the method is virtual, a derived
        /// config can return a different column.
        /// </summary>
        public virtual string GetIntelligentFilterColumn()
        {
            return intelligentFilterColumnName;
        }
    }

    /// <summary>
    /// Kept apart from ReportConfig; it carries only what is needed to identify a report and reach
    /// its output, with no query settings.
    /// </summary>
    public class ReportAccessConfig
    {
        public int reportId { get; set; }
        public string? reportName { get; set; }
        public string? reportDescription { get; set; }
        public string? url { get; set; }
        public FileExtension downloadedFileExtension { get; set; }
        public string? source { get; set; }

    }
}
