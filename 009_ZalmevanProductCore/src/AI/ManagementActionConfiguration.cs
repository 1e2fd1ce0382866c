/*
 * Builds one stored action record for each management function that any report configuration
 * refers to, and maps that record to a table. PrepareActionTable first reads every
 * ReportConfiguration row in a single session and gathers the integer keys of each
 * managementActions JSON object into a set. Only after that session is closed does it resolve each
 * key through ManagementFunctionInfo.Get and write a row keyed by functionId. The method inserts
 * and updates rows but never deletes any.
 */
using Zalmevan.ProductCore.Essentials.Mgmt.Function.Configuration;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.AI
{
    /// <summary>
    /// The members are virtual so that NHibernate can create proxies for instances loaded from the
    /// database.
    /// </summary>
    public class MgmtActionConfiguration
    {
        public virtual int functionId { get; set; }
        public virtual string displayName { get; set; }
        public virtual string functionName { get; set; }
        public virtual string description { get; set; }
        /// <summary>
        /// detectedReports, suggestedReports and isVerified are never filled from function
        /// metadata; PrepareActionTable only copies them forward from a row already stored under
        /// the same functionId.
        /// </summary>
        public virtual string detectedReports { get; set; }
        public virtual string suggestedReports { get; set; }
        public virtual bool isVerified { get; set; }
        public virtual string category { get; set; }
        public static void PrepareActionTable()
        {
            // A set is used so that a function listed by several reports, or listed twice, is
            // looked up and written only once.
            HashSet<int> distinctFunctionId = new HashSet<int>();

            using (var session = DBService.GetSession())
            {
                List<ReportConfiguration> allReportConfiguration = (List<ReportConfiguration>)session.CreateCriteria<ReportConfiguration>().List<ReportConfiguration>();

                foreach (ReportConfiguration reportConfig in allReportConfiguration)
                {
                    // A report whose managementActions is null or empty adds nothing. Otherwise
                    // the text must be a JSON object whose keys parse as integers:
                    // {"12":"a","40":"b"} adds 12 and 40, and the string values are ignored here.
                    if (!string.IsNullOrEmpty(reportConfig.managementActions))
                    {
                        Dictionary<int, string> managementActions = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<int, string>>(reportConfig.managementActions);

                        // The JSON literal null deserializes to a null dictionary, and this check
                        // skips it.
                        if (managementActions != null)
                        {

                            foreach (KeyValuePair<int, string> action in managementActions)
                            {
                                distinctFunctionId.Add(action.Key);
                            }
                        }
                    }
                }
            }

            foreach (int functionId in distinctFunctionId)
            {
                // An id for which Get returns null gets no row.
                ManagementFunctionInfo managementFunctionInfo = ManagementFunctionInfo.Get(functionId);

                if (managementFunctionInfo != null)
                {
                    MgmtActionConfiguration mgmtActionConfig = new MgmtActionConfiguration();
                    mgmtActionConfig.functionId = managementFunctionInfo.functionId;
                    mgmtActionConfig.displayName = managementFunctionInfo.displayName;
                    mgmtActionConfig.description = managementFunctionInfo.description;
                    mgmtActionConfig.functionName = managementFunctionInfo.functionName;
                    // ServiceId 1 becomes "Office365", 101 becomes "ActiveDirectory", and any
                    // other value becomes "Others".
                    mgmtActionConfig.category = managementFunctionInfo.ServiceId == 1 ? "Office365" : managementFunctionInfo.ServiceId == 101 ? "ActiveDirectory" : "Others";

                    // Looks up an existing row by functionId. A null result means no row exists,
                    // so the new object keeps default values for the three carried-over fields.
                    MgmtActionConfiguration mgmt = DBService.FetchDatabaseFirstItem<MgmtActionConfiguration>(Restrictions.Eq(
                        "functionId", functionId), null);

                    // The existing row's detectedReports, suggestedReports and isVerified values are
                    // carried over so an update keeps them.
                    if (mgmt != null)
                    {
                        mgmtActionConfig.detectedReports = mgmt.detectedReports;
                        mgmtActionConfig.suggestedReports = mgmt.suggestedReports;
                        mgmtActionConfig.isVerified = mgmt.isVerified;
                    }
                    DBService.TryInsertOrUpdate(mgmtActionConfig);
                }
            }

        }
    }

    public class MgmtActionConfigurationMap : ClassMapping<MgmtActionConfiguration>
    {
        public MgmtActionConfigurationMap()
        {
            // The key is not generated; it is taken from the function's own id, so each functionId
            // maps to at most one row.
            Id(x => x.functionId);
            Property(x => x.displayName);
            Property(x => x.functionName);
            Property(x => x.description, mapping =>
            {
                // The long text columns are given a length of 4001, which is above 4000.
                mapping.Length(4001);
            });

            Property(x => x.detectedReports, mapping =>
            {
                mapping.Length(4001);
            });

            Property(x => x.suggestedReports, mapping =>
            {
                mapping.Length(4001);
            });
            Property(x => x.isVerified);

            Property(x => x.category);
        }
    }
}
