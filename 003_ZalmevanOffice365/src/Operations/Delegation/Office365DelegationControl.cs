/*
 * Loads the Office 365 delegation controls from the module's spreadsheet and keeps ten of them in
 * static fields. Every other control under the "O365." prefix is registered as a low-level control
 * of the tenant control. It also excludes four persistent types from low-level delegation,
 * registers the user control's id for item permissions and starts control redirection for the
 * plugin. The static fields stay null until Initialize has run.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Alerting;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Delegation.DelegationControlRedirection;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.Office365.Operations.Setup.Tenant;

namespace Zalmevan.Office365.Operations.Delegation
{
    public class Office365DelegationControl
    {
        /// <summary>
        /// Each field is filled in Initialize from the control under its "O365." key; Site comes
        /// from "O365.SpoSite" and channelEntity from "O365.TeamsChannelEntity".
        /// </summary>
        public static DelegationControl Tenant, AllTenants, User, Group, Mailbox, Site, Teams, teamsUserEntity,
            channelEntity, chatMember;

        public static void Initialize()
        {
            Log.Info("Initializing...");
            // This has to run before the key lookups below, so the Office 365 controls are present
            // when they are resolved.
            DelegationControlLoader.Load(Plugin.Office365.configDirectory + "/delegationControls.xls", Zalmevan.Configurations.Enums.ModulesEnum.Office365);

            Tenant = DelegationManager.GetDelegationControl("O365.Tenant");
            User = DelegationManager.GetDelegationControl("O365.User");
            Group = DelegationManager.GetDelegationControl("O365.Group");
            Mailbox = DelegationManager.GetDelegationControl("O365.Mailbox");
            Site = DelegationManager.GetDelegationControl("O365.SpoSite");
            Teams = DelegationManager.GetDelegationControl("O365.Teams");
            AllTenants = DelegationManager.GetDelegationControl("O365.AllTenants");
            teamsUserEntity = DelegationManager.GetDelegationControl("O365.TeamsUserEntity");
            channelEntity  = DelegationManager.GetDelegationControl("O365.TeamsChannelEntity");
            chatMember = DelegationManager.GetDelegationControl("O365.ChatWindowMember");

            // The tenant, all-tenants and three Teams sub-entity controls are left out of this
            // list, and every other control matching the "O365." prefix becomes a low-level
            // control of Tenant. This filter reads the ids of those five fields, so they must be
            // resolved first.
            var lowLevelDelegations = new List<DelegationControl>();

            foreach (var delegationControl in DelegationManager.GetMatchingDelegationControls("O365."))
            {
                if (!delegationControl.id.EqualsAnyOf(Tenant.id, AllTenants.id, chatMember.id, channelEntity.id, teamsUserEntity.id))
                {
                    lowLevelDelegations.Add(delegationControl);
                }
            }

            DelegationManager.RegisterLowLevelDelegationControl(Tenant, lowLevelDelegations);

            DelegationMapping.AddLowLevelDelegationExclusion(typeof(TenantInfo));
            DelegationMapping.AddLowLevelDelegationExclusion(typeof(AlertPolicy));
            DelegationMapping.AddLowLevelDelegationExclusion(typeof(Account));
            DelegationMapping.AddLowLevelDelegationExclusion(typeof(ScheduledReportInfo));

            DelegatedItemPermissionInfo.RegisterLowLevelDelegationControl(User.id);

            DelegationControlRedirectionManager.Initialize(Plugin.Office365);
        }
    }
}
