/*
 * Loads the essentials delegation controls from the config directory's delegationControls.xls once
 * and keeps the named controls in static fields. It also builds ManagementProfileDetail rules that
 * limit data to the current or impersonated user, and adds a data-source scope filter to
 * NHibernate criteria. Initialize must succeed before the other methods run, because they read the
 * ids of Account and LoggedInUser, which stay null until then.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Enums;
using Zalmevan.Common;
using NHibernate;
using Zalmevan.ProductCore.Essentials.Delegation.DynamicScope;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence.Persistence;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;

namespace Zalmevan.ProductCore.Essentials.Delegation
{
    public class EssentialsDelegationControl
    {
        /// <summary>
        /// Each field stays null until Initialize fetches it by name from DelegationManager, and
        /// code that reads the id of a null field throws.
        /// </summary>
        public static DelegationControl Account;
        public static DelegationControl Report;
        public static DelegationControl Board;
        public static DelegationControl Dashboard;
        public static DelegationControl Alert;
        public static DelegationControl ScheduleReport;
        public static DelegationControl Notification;
        public static DelegationControl ManagementActions;
        public static DelegationControl Microservice;
        public static DelegationControl CPIMicroservice;
        public static DelegationControl MonitoringEntity;
        public static DelegationControl Explorer;
        public static DelegationControl DataSource;
        public static DelegationControl LoggedInUser;
        /// <summary>
        /// Set only after every lookup in the try block has succeeded, so a failed run leaves it
        /// false and the next call loads again.
        /// </summary>
        private static bool isInitialized;
        public static void Initialize()
        {
            if (isInitialized)
            {
                Log.Info("Already Initialized");
                return;
            }

            Log.Info("Initializing...");
            // This call is outside the try block, so an exception it throws reaches the caller and
            // leaves isInitialized false.
            DelegationControlLoader.Load(Plugin.Essentials.configDirectory + "/delegationControls.xls", ModulesEnum.essentials);
            try
            {
                Account = DelegationManager.GetDelegationControl("Droid.Account");
                Report = DelegationManager.GetDelegationControl("Droid.Report");
                Board = DelegationManager.GetDelegationControl("Droid.Board");
                Dashboard = DelegationManager.GetDelegationControl("Droid.Dashboard");
                Alert = DelegationManager.GetDelegationControl("Droid.Alert");
                ScheduleReport = DelegationManager.GetDelegationControl("Droid.ScheduleReport");
                ManagementActions = DelegationManager.GetDelegationControl("Droid.ManagementActions");
                Microservice = DelegationManager.GetDelegationControl("Droid.Microservice");
                CPIMicroservice = DelegationManager.GetDelegationControl("Droid.CPIMicroservice");
                Explorer = DelegationManager.GetDelegationControl("Droid.Explorer");
                MonitoringEntity = DelegationManager.GetDelegationControl("Droid.MonitoringEntity");
                DataSource = DelegationManager.GetDelegationControl("Droid.DataSource");
                LoggedInUser = DelegationManager.GetDelegationControl("Droid.LoggedInUser");
                isInitialized = true;
            }
            catch (Exception e)
            {
                Log.Error("Error in delegationControl loading");
                Log.Exception(e);
            }
        }

        /// <summary>
        /// As an iterator, this method reads the delegation context only when the result is
        /// enumerated, not when it is called, so it must be enumerated while the user's context is
        /// current.
        /// </summary>
        public static IEnumerable<ManagementProfileDetail> GetDelegatedPermissionRuleForCurrentUser()
        {
            var context = DelegationContext.GetCurrentContext();
            ReportRule reportRule_scopeId = new ReportRule()
            {
                id = 806002,
                condition = (int)Zalmevan.Common.Constants.ComparisonOperator.Equal,
                value = context.impersonation.isSet ? context.impersonation.accountId.ToString() : context.user.id.ToString()
            };
            yield return new ManagementProfileDetail()
            {
                delegationId = EssentialsDelegationControl.Account.id,
                _filterObj = new List<ReportRule>() { reportRule_scopeId },
                toInclude = true
            };
        }

        /// <summary>
        /// Returns a single Account-scoped detail at once, matching the impersonated account id or
        /// else context.userId against rule 800102.
        /// </summary>
        public static ManagementProfileDetail GetAccountDelegationForCurrentUser()
        {
            DelegationContext context = DelegationContext.GetCurrentContext();
            var userId = context.impersonation.isSet ? context.impersonation.accountId : context.userId;
            ReportRule reportRule_scopeId = new ReportRule()
            {
                id = 800102,
                condition = (int)Zalmevan.Common.Constants.ComparisonOperator.Equal,
                value = userId.ToString()
            };
            return new ManagementProfileDetail()
            {
                delegationId = EssentialsDelegationControl.Account.id,
                _filterObj = new List<ReportRule>() { reportRule_scopeId },
                toInclude = true
            };
        }

        /// <summary>
        /// Scopes by the objectId of the impersonated or logged-in account object and tags the
        /// detail with the LoggedInUser control.
        /// </summary>
        public static ManagementProfileDetail GetDroidIdDelegationForCurrentUser()
        {
            var context = DelegationContext.GetCurrentContext();
            Account account = context.GetImpersonatedOrLoggedInAccountObject();
            ReportRule reportRule_loggedInUserObjectId = new ReportRule()
            {
                id = 835001,
                condition = (int)Zalmevan.Common.Constants.ComparisonOperator.Equal,
                value = account.objectId.ToString()
            };
            return new ManagementProfileDetail()
            {
                delegationId = LoggedInUser.id,
                _filterObj = new List<ReportRule> { reportRule_loggedInUserObjectId },
                toInclude = true
            };
        }


        public static void ApplyDataSourceScopeFilter(ICriteria criteria, ScopeData scopeData)
        {
            var type = criteria.GetRootEntityTypeIfAvailable();
            // Looked up before the checks below; only its dataSource is used, and only when the
            // filter is applied.
            DelegationControl delegationControlDefault = DelegationManager.GetDelegationControl(scopeData.id);
            // The filter is added only when the root entity type is mapped to the DataSource
            // control and no scope delegation exists for that type yet, which keeps the type from
            // being filtered twice.
            if (DelegationMapping.DoesTypeHasDelegationControl(type, DataSource)
                && !DynamicScopeManager.IsScopeDelegationAlreadyExists(type))
            {
                DynamicScopeManager.ApplyFilter(DataSource, criteria, scopeData.filter, delegationControlDefault.dataSource);
            }
        }
    }
}
