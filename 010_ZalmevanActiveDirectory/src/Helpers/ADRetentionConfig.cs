/*
 * Registers the default retention schedule for Active Directory audit records. It passes a JSON
 * map from the audit table name to its timestamp column, converted to underscore form, together
 * with a description and the current installation product id.
 */
using System;
using System.Collections.Generic;
using ActiveDirectory;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.DataBase.Retention;
using NHibernate;
using NHibernate.Criterion;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ActiveDirectory.Operations.Activity.Schema;

namespace Zalmevan.ActiveDirectory.Helpers
{
    public class ADRetentionConfig
    {
        public static void CreateADDefaultRetentionSchedules(bool includeOldSchedules = false)
        {
            try
            {
                int productId;
                // If the call context cannot supply a product id, the failure is logged and 0 is
                // used, so the schedule is still created.
                try
                {
                    productId = MicroserviceContext.GetCurrentContext().GetCurrentOrDefaultInstallationProductId();
                }
                catch
                {
                    Log.Enabled("The current context returning empty");
                    productId = 0;
                }

                // The dictionary is serialized to a JSON string before it is passed. Its single
                // entry names the audit table and the column that record age is measured against.
                RetentionConfig.CreateDefaultRetentionSchedules("AD-Audit", 62, new Dictionary<string, string>()
                {
                    {  ActiveDirectoryAuditRecordMap.tableName,
                     "TimeCreated_SystemTime".CamelCaseToUnderscroreCase()}
                }.ToJsonString(false), "Clears the Audit based records that are older than the given retention period.", productId);

            }
            catch (Exception ex)
            {
                // Any failure while creating the schedule is logged and not rethrown, so callers
                // continue.
                Log.Exception(ex, "Exception when creating default retention configurations.");
            }
        }
    }
}
