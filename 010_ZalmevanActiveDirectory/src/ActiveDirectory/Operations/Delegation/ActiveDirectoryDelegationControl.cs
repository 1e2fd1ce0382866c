/*
 * Loads the Active Directory delegation controls from the plugin's config file and wires them into
 * the delegation system. After loading, five named controls are cached in static fields. Every
 * other control matching the "ActiveDirectory." prefix is then registered as a low-level control
 * under Tenant. Initialize must run before anything reads these fields, and Tenant has to be
 * fetched before the loop that compares against its id.
 */
using System.Collections.Generic;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Alerting;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Delegation.DelegationControlRedirection;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using DelegationMapping = Zalmevan.ProductCore.Essentials.Delegation.DelegationMapping;

namespace ActiveDirectory.Operations.Delegation
{
	public class ActiveDirectoryDelegationControl
	{
		public static DelegationControl Tenant;
		public static DelegationControl User;
		public static DelegationControl Group;
		public static DelegationControl Contact;
		public static DelegationControl Computer;

		public static void Initialize()
		{
			Log.Info("Initializing...");
			DelegationControlLoader.Load(Plugin.ActiveDirectory.configDirectory + "/delegationControls.xls", ModulesEnum.ActiveDirectory);
			Tenant = DelegationManager.GetDelegationControl("ActiveDirectory.Tenant");
			User = DelegationManager.GetDelegationControl("ActiveDirectory.User");
			Group = DelegationManager.GetDelegationControl("ActiveDirectory.Group");
			Contact = DelegationManager.GetDelegationControl("ActiveDirectory.Contact");
			Computer = DelegationManager.GetDelegationControl("ActiveDirectory.Computer");
			var lowLevelDelegationControls = new List<DelegationControl>();
			// Tenant itself matches the prefix, so it is skipped by id to keep it out of its own
			// low-level list.
			foreach (var dc in DelegationManager.GetMatchingDelegationControls("ActiveDirectory."))
			{
				if (dc.id != Tenant.id)
				{
					Log.Info("Adding " + dc.name + " to low level delegation control of " + Tenant.name);
					lowLevelDelegationControls.Add(dc);
				}
			}
			DelegationManager.RegisterLowLevelDelegationControl(Tenant, lowLevelDelegationControls);
			DelegationMapping.AddLowLevelDelegationExclusion(typeof(Zalmevan.ActiveDirectory.Operations.Setup.Tenant.AdTenantInfo));
			DelegationMapping.AddLowLevelDelegationExclusion(typeof(AlertPolicy));
			DelegationMapping.AddLowLevelDelegationExclusion(typeof(Account));
			DelegationMapping.AddLowLevelDelegationExclusion(typeof(ScheduledReportInfo));
			DelegatedItemPermissionInfo.RegisterLowLevelDelegationControl(User.id);
			// Redirection setup comes last, after every control above has been loaded and
			// registered.
			DelegationControlRedirectionManager.Initialize(Plugin.ActiveDirectory);
		}
	}
}
