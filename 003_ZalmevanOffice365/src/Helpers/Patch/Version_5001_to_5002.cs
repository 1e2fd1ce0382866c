/*
 * Runs this version's upgrade steps, almost all of them before load. DoPreLoadPatch hands eight
 * tasks to the static BatchExecutionTracker in a fixed order. They change columns to text, rebuild
 * the exchange user, mailbox permission, sign-in and Teams views around schema changes, and clear
 * cached report attributes. DoPatch runs only the placeholder task, then closes the batch and
 * records its status as an app event. Unlike Version_5000_to_5001, no entry point here calls an
 * older patch class. Each task apart from the placeholder returns true on success, or false after
 * logging an exception.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using NHibernate;
using Polly;
using Zalmevan.Common;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Essentials;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Office365.Azure.Msol.PersistentObjects;
using Zalmevan.Office365.MicrosoftTeam.PersistentObjects;
using Zalmevan.Office365.Operations.Activity.Schema;
using Zalmevan.Office365.Exchange.PersistentObjects;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.SharePoint.PersistentObjects;
using Zalmevan.ProductCore.Essentials.Caching;
using System.Linq;
using Zalmevan.ProductCore.Essentials.ReportBoard;
using System.Collections.Generic;
using Zalmevan.Common;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Persistence;
using Newtonsoft.Json;
using NHibernate;
using NHibernate.Cfg;
using NHibernate.Mapping;
using NHibernate.Transform;
using System.Data;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.Office365.Exchange.PersistentObjects;
using Zalmevan.ProductCore.Essentials.ReportBoard;
using Zalmevan.Office365.MicrosoftTeam.PersistentObjects;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Tracking;

namespace Zalmevan.Office365.Helpers.Patch;

public class Version_5001_to_5002
{
    private static BatchExecutionTracker _batchExecutionTracker;
    private static string patchId;
    /// <summary>
    /// Builds the same "Patch-" plus product version id as Version_5000_to_5001, so both trackers
    /// are created with one id string.
    /// </summary>
    static Version_5001_to_5002()
    {
        patchId = "Patch-" + InstallationConfig.productVersion;
        _batchExecutionTracker = new BatchExecutionTracker(patchId, false);
    }
    public static void NoPatch()
    {
        _batchExecutionTracker.NoPatch();
    }
    /// <summary>
    /// Tasks run in the listed order inside one try, so an exception escaping Execute skips every
    /// later task. Closing the batch and recording its status happen only in DoPatch.
    /// </summary>
    public static void DoPreLoadPatch()
    {
        if (_batchExecutionTracker.HasAnyPendingTask())
        {
            try
            {
                Log.Info("PreLoad Patching...");
                _batchExecutionTracker.Execute(nameof(SamplePatchFunction), SamplePatchFunction);
                // The key is the method name plus a digit, so
                // nameof(UpdateMailboxMessageAttributes) + 1 gives
                // "UpdateMailboxMessageAttributes1", and + 3 further down gives
                // "UpdateSignInViews3".
                _batchExecutionTracker.Execute(nameof(UpdateMailboxMessageAttributes) + 1, UpdateMailboxMessageAttributes);
                _batchExecutionTracker.Execute(nameof(UpdateExternalForwardingMailboxAddresses) + 1, UpdateExternalForwardingMailboxAddresses);
                // The exchange user view rebuild, with its schema update, runs before the sign-in
                // and Teams view rebuilds and the column changes that follow.
                _batchExecutionTracker.Execute(nameof(UpdateExchangeUserView) + 1, UpdateExchangeUserView);
                _batchExecutionTracker.Execute(nameof(UpdateSignInViews) + 3, UpdateSignInViews);
                _batchExecutionTracker.Execute(nameof(UpdateSpoWebAttributes), UpdateSpoWebAttributes);
                _batchExecutionTracker.Execute(nameof(UpdateReportColumns), UpdateReportColumns);
                _batchExecutionTracker.Execute(nameof(UpdateTeamsAttributes), UpdateTeamsAttributes);

            }
            catch (Exception ex) { Log.Exception(ex, " "); }
        }
    }

    /// <summary>
    /// Changes two SpoWeb columns to text. If the second change throws, the first has already been
    /// applied and the method returns false.
    /// </summary>
    public static bool UpdateSpoWebAttributes()
    {
        try
        {
            DbPatchHelper.UpdateColumnType(typeof(SpoWeb), "description", "text", false);
            DbPatchHelper.UpdateColumnType(typeof(SpoWeb), "siteLogoDescription", "text", false);
            return true;
        }
        catch (Exception ex)
        {
            Log.Exception(ex);
        }
        return false;
    }

    /// <summary>
    /// Clears the cached report-attribute configuration for three predefined guest-user reports.
    /// Each enum value is cast to int to build the id list.
    /// </summary>
    public static bool UpdateReportColumns()
    {
        try
        {
            Log.Info("Cleaning up updated reports...");
            ProfiledReportAttributesCache.Clear(new List<int>() {
            (int)PredefinedReports.PendingInvitedGuestUsers,
            (int)PredefinedReports.AcceptedInvitedGuestUsers,
            (int)PredefinedReports.GuestUsers}, ProfiledAttributesConfigTypes.ReportAttribute);
        }
        catch (Exception ex)
        {
            // Besides logging, the failure message is recorded as an app event keyed by the patch
            // id plus "-UpdateReportColumns-Err", so it shows up in the batch-independent tracking
            // data.
            Tracker.UpdateAppEvent(patchId + "-UpdateReportColumns-Err", ex.Message);
            Log.Exception(ex);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Drops the Teams members and owner views if they exist, then changes six Teams columns to
    /// text, then recreates both views. The column changes therefore run with neither view present.
    /// </summary>
    public static bool UpdateTeamsAttributes()
    {
        try
        {
            if (DBService.CheckViewExists(TeamsMembersViewMap.viewName))
                DBService.DropView(TeamsMembersViewMap.viewName);
            if (DBService.CheckViewExists(TeamsOwnerViewMap.viewName))
                DBService.DropView(TeamsOwnerViewMap.viewName);

            DbPatchHelper.UpdateColumnType(typeof(Teams), "t_DiscoverySettings", "text", false);
            DbPatchHelper.UpdateColumnType(typeof(Teams), "t_FunSettings", "text", false);
            DbPatchHelper.UpdateColumnType(typeof(Teams), "t_GuestSettings", "text", false);
            DbPatchHelper.UpdateColumnType(typeof(Teams), "t_MemberSettings", "text", false);
            DbPatchHelper.UpdateColumnType(typeof(Teams), "t_MessagingSettings", "text", false);
            DbPatchHelper.UpdateColumnType(typeof(Teams), "T_proxyAddresses", "text", false);

            // Reached only if all six column changes succeeded. Otherwise the views stay dropped
            // and the method returns false.
            TeamsMembersViewMap.CreateView();
            TeamsOwnerViewMap.CreateView();
            return true;
        }
        catch (Exception ex)
        {
            Log.Exception(ex);
        }
        return false;
    }

    /// <summary>
    /// Deletes the default report boards first, then drops each sign-in view only if it exists, and
    /// recreates both.
    /// </summary>
    public static bool UpdateSignInViews()
    {
        try
        {
            ReportBoard.DeleteDefaultBoards();
            if (DBService.CheckViewExists(SignInAccessPolicyViewMap.viewName))
                DBService.DropView(SignInAccessPolicyViewMap.viewName);
            if (DBService.CheckViewExists(RiskSignInViewMap.viewName))
                DBService.DropView(RiskSignInViewMap.viewName);
            SignInAccessPolicyViewMap.CreateView();
            RiskSignInViewMap.CreateView();

            Log.Info("SignIn views Updated");
            return true;
        }
        catch (Exception ex)
        {
            Log.Exception(ex);
        }
        return false;
    }

    /// <summary>
    /// Same drop and recreate sequence as Version_5000_to_5001's view rebuild. Here the NHibernate
    /// schema update runs while the views are absent, in place of the archive flag update.
    /// </summary>
    public static bool UpdateExchangeUserView()
    {
        try
        {
            if (DBService.CheckViewExists(MailboxPermissionViewMap.viewName))
                DBService.DropView(MailboxPermissionViewMap.viewName);

            // Drop exchange materialized view
            var materializedViewDropped = DBService.DropMaterilaizedView(ExchangeUserViewMap.viewName);
            // When the materialized-view drop returns false, the name is dropped as a plain view,
            // and any leftover "_temp" materialized view is removed.
            if (!materializedViewDropped)
                DBService.DropView(ExchangeUserViewMap.viewName);
            if (DBService.CheckMaterializedViewExists(ExchangeUserViewMap.viewName + "_temp"))
                DBService.DropMaterilaizedView(ExchangeUserViewMap.viewName + "_temp");

            Log.Info("Exchange User View is Dropped..");
            // Update properties from xml to db
            PersistentManager.NHibernatePersistentManager.UpdateSchema();
            // Recreate the exchange materialized view
            CacheManager.Put("exchange-materialized-view-created", false);
            // Recreation starts only after the schema update has returned. The cache flag is reset
            // first, then the view is created with the default argument and again with true, and
            // the permission view is created last.
            ExchangeUserViewMap.CreateView();
            ExchangeUserViewMap.CreateView(true);
            MailboxPermissionViewMap.CreateView();

            Log.Info("Exchange User View is Updated..");
            return true;
        }
        catch (Exception ex)
        {
            Log.Exception(ex);
        }
        return false;
    }

    /// <summary>
    /// Widens the Who and Whom columns of the forwarding-domain table to text, one call per column.
    /// </summary>
    public static bool UpdateExternalForwardingMailboxAddresses()
    {
        try
        {
            DbPatchHelper.UpdateColumnType(typeof(ExternalForwardingDomainInfo), "Who", "text", false);
            DbPatchHelper.UpdateColumnType(typeof(ExternalForwardingDomainInfo), "Whom", "text", false);
            Log.Info("Updated the columns Who and Whom to Text in ExternalForwardingDomainInfo");
            return true;
        }
        catch (Exception ex)
        {
            Log.Exception(ex);
        }
        return false;
    }

    /// <summary>
    /// Changes four MailboxMessageConfiguration columns to text in sequence. A failure part way
    /// leaves the earlier columns changed and returns false.
    /// </summary>
    public static bool UpdateMailboxMessageAttributes()
    {
        try
        {
            DbPatchHelper.UpdateColumnType(typeof(MailboxMessageConfiguration), "SendAddressDefault", "text", false);
            DbPatchHelper.UpdateColumnType(typeof(MailboxMessageConfiguration), "EventsToDeleteIDs", "text", false);
            DbPatchHelper.UpdateColumnType(typeof(MailboxMessageConfiguration), "DeclineMeetingMessage", "text", false);
            DbPatchHelper.UpdateColumnType(typeof(MailboxMessageConfiguration), "OOFEventSubject", "text", false);

            Log.Info("Updated the columns Mailbox MessageConfigurations SendAddressDefault, EventsToDeleteIDs, DeclineMeetingMessage, OOFEventSubject to Text");

            return true;
        }
        catch (Exception ex)
        {
            Log.Exception(ex);
        }
        return false;
    }

    /// <summary>
    /// Not among the tasks registered in this class. It drops the sign-in access policy view,
    /// changes seven ConditionalAccessPolicies columns to text, and recreates the view only if
    /// every change succeeded.
    /// </summary>
    public static bool UpdateConditionalAccessPolicyColumnType()
    {
        try
        {
            DBService.DropView(SignInAccessPolicyViewMap.viewName);
            DbPatchHelper.UpdateColumnType(typeof(ConditionalAccessPolicies), "includeLocationsList", "text", false);
            DbPatchHelper.UpdateColumnType(typeof(ConditionalAccessPolicies), "excludeLocationsList", "text", false);
            DbPatchHelper.UpdateColumnType(typeof(ConditionalAccessPolicies), "T_deviceStates", "text", false);
            DbPatchHelper.UpdateColumnType(typeof(ConditionalAccessPolicies), "T_conditionalCount", "text", false);
            DbPatchHelper.UpdateColumnType(typeof(ConditionalAccessPolicies), "grantControlsCustomAuthenticationFactors", "text", false);
            DbPatchHelper.UpdateColumnType(typeof(ConditionalAccessPolicies), "grantControlsTermsOfUse", "text", false);
            DbPatchHelper.UpdateColumnType(typeof(ConditionalAccessPolicies), "sessionControlsSignInFrequency", "text", false);

            Log.Info("Updated the some columns of ConditionalAccessPolicies to Text");
            SignInAccessPolicyViewMap.CreateView();
            return true;
        }
        catch (Exception ex)
        {
            Log.Exception(ex);
        }
        return false;
    }

    /// <summary>
    /// Only the placeholder task runs here, so the pending check mainly decides whether the batch
    /// is closed and its status recorded.
    /// </summary>
    public static void DoPatch()
    {
        if (_batchExecutionTracker.HasAnyPendingTask())
        {
            try
            {
                Log.Info("Patching...");
                _batchExecutionTracker.Execute(nameof(SamplePatchFunction), SamplePatchFunction);
            }
            catch (Exception ex) { Log.Exception(ex); }
            finally
            {
                // Runs even if Execute throws. It closes the batch and stores the serialized
                // tracker under the product version plus "-UpdateStatus-Batch".
                _batchExecutionTracker.Done(true, false);
                Tracker.UpdateAppEvent(InstallationConfig.productVersion + "-UpdateStatus-Batch", JsonConvert.SerializeObject(_batchExecutionTracker));
            }
        }
    }

    public static bool SamplePatchFunction()
    {
        return true;
    }
}
