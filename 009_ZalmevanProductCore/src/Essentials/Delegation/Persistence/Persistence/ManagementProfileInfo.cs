/*
 * Stores a management profile, or role, as a configuration profile whose header row has separate
 * detail rows. Insert and Update turn the incoming object into a ManagementProfileInfo by
 * round-tripping it through JSON. They stamp each detail with the header's profileId, draftId and
 * version, then pass header and details to DelegationProfileManager. DeleteDependencies and
 * UpdateSourceDependency find the details by the same profileId, version and draftId triple. The
 * static expansion methods rebuild BoardItemsByRoles for non-deprecated roles and then recompute
 * each role's Manager flag from the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
using Zalmevan.ProductCore.Essentials.Delegation.DelegationDependentItems;
using Zalmevan.ProductCore.Essentials.Delegation.RolesExpand;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using Zalmevan.ProductCore.Essentials.Delegation.Roles;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Authentication.Models;
using Zalmevan.ProductCore.Essentials.Configurations;
using Newtonsoft.Json;

namespace Zalmevan.ProductCore.Essentials.Delegation.Persistence.Persistence
{
    public class ManagementProfileInfo : ConfigurationProfileInfo, IRoleExpand
    {
        /// <summary>
        /// Profile type of the roles (a profile type of 0 defaults to it): the management profile.
        /// </summary>
        public enum ManagementProfileType
        {
            ModuleDomainProfile = ConfigurationProfileType.ManagementProfile
        }

        /// <summary>
        /// The header table does not map this list. UpdateSourceDependency loads it from the detail
        /// table, and Insert and Update read it from the incoming object.
        /// </summary>
        public virtual List<ManagementProfileDetail>? managementProfiles { get; set; }

        public virtual ModuleType moduleType { get; set; }

        public virtual bool isDeprecated { get; set; }
        public virtual string parentRoleId { get; set; }

        public override object Update(object obj)
        {
            // Serializing to JSON and back accepts any object shape and yields a separate
            // instance. A missing detail list is treated as empty.
            var profileDetailInfo = JsonConvert.DeserializeObject<ManagementProfileInfo>(obj.ToJsonString());
            var profiles = profileDetailInfo.managementProfiles?.ToList() ?? new List<ManagementProfileDetail>();
            // Stamping gives every detail the same profileId, draftId and version as its header,
            // so the details belong to exactly that version and draft.
            foreach (var item in profiles)
            {
                item.profileId = profileDetailInfo.profileId;
                item.draftId = profileDetailInfo.draftId;
                item.version = profileDetailInfo.version;
            }
            // Returns true unless the manager reports -1.
            return DelegationProfileManager.UpdateManagementProfile(profileDetailInfo, profiles) != -1;
        }

        public override object Insert(object obj)
        {
            var profileDetailInfo = JsonConvert.DeserializeObject<ManagementProfileInfo>(obj.ToJsonString());
            var profiles = profileDetailInfo.managementProfiles?.ToList() ?? new List<ManagementProfileDetail>();
            for (var i = 0; i < profiles.Count; i++)
            {
                profiles[i].profileId = profileDetailInfo.profileId;
                profiles[i].draftId = profileDetailInfo.draftId;
                profiles[i].version = profileDetailInfo.version;
            }
            return DelegationProfileManager.CreateManagementProfile(profileDetailInfo, profiles);
        }

        public override bool DeleteDependencies(object deletedObjects)
        {
            var profile = JsonConvert.DeserializeObject<ManagementProfileInfo>(deletedObjects.ToJsonString());
            // Deletes every detail row of this profile's version and draft whatever its
            // profileType, then removes the profile's CPI record.
            var criterion = new Conjunction();
            criterion.Add(Restrictions.Eq("profileId", profile.profileId));
            criterion.Add(Restrictions.Eq("version", profile.version));
            criterion.Add(Restrictions.Eq("draftId", profile.draftId));

            DBService.DeleteDatabaseItems<ManagementProfileDetail>(criterion);
            ConfigurationProfileDelegation.DeleteCPIRecord(profile.profileId, false);
            return true;
        }

        public override bool UpdatePropertyValue(object obj, string propertyName, object propertyValue)
        {
            // Always declines property-level updates.
            return false;
        }

        public override bool InitialSetup(object obj, bool isClone = false)
        {
            return true;
        }

        public override object UpdateSourceDependency(object obj)
        {
            var profile = JsonConvert.DeserializeObject<ManagementProfileInfo>(obj.ToJsonString());
            var criterion = new Conjunction();
            criterion.Add(Restrictions.Eq("profileId", profile.profileId));
            criterion.Add(Restrictions.Eq("version", profile.version));
            criterion.Add(Restrictions.Eq("draftId", profile.draftId));
            // Unlike the delete criterion, this one also filters on profileType.
            criterion.Add(Restrictions.Eq("profileType", profile.profileType));
            var details = DBService.FetchDatabaseItems<ManagementProfileDetail>(criterion).ToList();
            profile.managementProfiles = details ?? new List<ManagementProfileDetail>();
            return profile;
        }

        public static ManagementProfileInfo CreateManagementProfileInfo()
        {
            var profile = new ManagementProfileInfo();
            profile.PrepareNew<ManagementProfileInfo>(ConfigurationProfileType.ManagementProfile, false);
            return profile;
        }

        public static void SetNewItemsDetectedStatus()
        {
            try
            {
                Log.Info($"Scanning roles with boardItems");
                // Grouping on profileId yields each id of a non-internal management profile once,
                // however many versions or drafts it has.
                var profiles =
                    DBService.FetchDatabaseItemsByProjection<ManagementProfileInfo>(Restrictions.Where<ManagementProfileInfo>(x => x.profileType == (int)ConfigurationProfileType.ManagementProfile && x.isInternal == false),
                    Projections.ProjectionList().Add(Projections.GroupProperty("profileId")));
                foreach (var profileId in profiles)
                {
                    // Projection results come back as objects, so each id is converted to int.
                    var profileIdInt = Convert.ToInt32(profileId);
                    var role = Get<ManagementProfileInfo>(profileIdInt);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        public static bool ExpandCustomRoles()
        {
            return ExpandRoles(false);
        }
        public static bool ExpandDefaultRoles()
        {
            return ExpandRoles(true);
        }

        /// <summary>
        /// Both public entry points use this method; the flag chooses default or custom roles. The
        /// ids go into a set, so a role with several versions is expanded once. The old
        /// BoardItemsByRoles rows for those ids are deleted before expansion begins. An exception
        /// is logged and returns false, and by then the deletion or some of the expansions may
        /// already be done.
        /// </summary>
        private static bool ExpandRoles(bool isDefaultRoles)
        {
            try
            {
                var profileIds = DBService.FetchDatabaseItems<ManagementProfileInfo>(null).Where(x => x.profileType == (int)ConfigurationProfileType.ManagementProfile &&
                                                                                                x.isDefault == isDefaultRoles && !x.isDeprecated)
                    .Select(x => x.profileId).ToHashSet();
                DBService.DeleteDatabaseItems<BoardItemsByRoles>(Restrictions.And(Restrictions.Eq("profileType", ConfigurationProfileType.ManagementProfile),
                                                                                              Restrictions.In("profileId", profileIds.ToArray())));
                foreach (var profileId in profileIds)
                {
                    var profile = Get<ManagementProfileInfo>(profileId);
                    // Expansion must run before UpdateRoleType, because the Manager flag is read
                    // from the board items that expansion writes.
                    RoleExpand.Begin(profile);
                    profile.UpdateRoleType();
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        public virtual void UpdateRoleType()
        {
            // Only the Manager bit changes, and all other bits are kept. For example, a role with
            // Manager set that no longer has access to management actions has that bit cleared and
            // the row saved. Roles flagged Resources are never changed.
            if (profileType == (int)ConfigurationProfileType.ManagementProfile && !moduleType.HasFlag(ModuleType.Resources))
            {
                if (BoardItemsByRoles.DoesRoleHasAccessToManagementActions(this))
                    moduleType |= ModuleType.Manager;
                else
                    moduleType &= ~ModuleType.Manager;
                DBService.Update(this);
            }
        }
    }
}
