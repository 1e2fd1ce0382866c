/*
 * Registers default retention schedules for Office 365 data through
 * RetentionConfig.CreateDefaultRetentionSchedules, giving each a name, a retention period, a JSON
 * map of table names to date columns, a description and the installation product id. The sign-in
 * schedule is created on every call, while the audit and email schedules are created only when
 * includeOldSchedules is true. Any exception is logged and not rethrown, so callers get no failure
 * signal.
 */
using Zalmevan.Common;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.DataBase.Retention;
using Zalmevan.ProductCore.Essentials;
using System;
using System.Collections.Generic;
using CallContext = Zalmevan.ProductCore.Essentials.CallContext;
using Utils = Zalmevan.Common.Utils;

namespace Zalmevan.Office365.Helpers
{
    public class O365RetentionConfig
    {
        public static void CreateO365DefaultRetentionSchedules(bool includeOldSchedules = false)
        {
            try
            {
                int installationProductId;
                // If the context lookup throws, the id falls back to 0 and creation still goes
                // ahead rather than aborting.
                try
                {
                    installationProductId = CallContext.MicroserviceContext.GetCurrentContext().GetCurrentOrDefaultInstallationProductId();
                }
                catch
                {
                    Utils.Log.Enabled("The current context returning empty");
                    installationProductId = 0;
                }

                // Each dictionary entry pairs a table with its date column, and the map is passed
                // as a JSON string.
                RetentionConfig.CreateDefaultRetentionSchedules("Analytics SignIns", 93,
                    new Dictionary<string, string>
            {
                { "o365audit_azure_sign_ins", "created_date_time" }

            }.ToJsonString(false),
                    "Clears the SignIn based records which are used for Analytics reports.",
                    installationProductId);

                // With the default of false, only the sign-in schedule above is created.
                if(includeOldSchedules)
                {
                    RetentionConfig.CreateDefaultRetentionSchedules("Audit", 93,
                    new Dictionary<string, string>
            {
                { "o365audit_audit_record", "creation_time" },
                { "o365audit_aggregated_audit_operation", "creation_time" },
                { "o365audit_aggregated_audit_operation_of_user", "creation_time" },
                { "o365audit_audit_record_process_status", "creation_time" },

            }.ToJsonString(false),
                    "Clears the Audit based records that are older than the given retention period.",
                    installationProductId);

                    // Email tables get a period of 62, not the 93 used by the audit and sign-in
                    // schedules.
                    RetentionConfig.CreateDefaultRetentionSchedules("Email", 62,
                   new Dictionary<string, string>
           {
                { "office365_rws_message_trace", "received" },
                { "office365_rws_mail_detail_atp", "date" },
                { "office365_rws_spoof_mail_report", "date" },
                { "office365_rws_mail_detail_spam", "date" },
                { "office365_rws_mail_detail_malware", "date" },

           }.ToJsonString(false),
                   "Clears the email data such as 'All Mails' report that are older than the given retention period.",
                   installationProductId);
                }

            }
            catch (Exception ex)
            {
                // Schedules created before the failing call stay in place, because nothing is
                // rolled back.
                Utils.Log.Exception(ex, "Exception when creating default retention configurations.", true);
            }
        }
    }
}
