/*
 * Stores an intra-source role as a row that points, through roleId, to a separate management
 * profile holding its filters, and maps that row with NHibernate. Insert and Update go through
 * CreateIntraRole and UpdateIntraRole. Each builds a ManagementProfileInfo from the role's
 * filters, name and type, and stores it with PreserveObject. It then records the returned id as
 * roleId, writes the role row, and passes the profile to RoleExpand.Begin. DeleteDependencies
 * removes the linked profile, and GetRoleFilters reads the filter rows back by roleId.
 */
using System;
using Zalmevan.Common.Utils;
using System.Collections.Generic;
using Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence.Persistence;
using NHibernate.Criterion;
using NHibernate.Mapping.ByCode.Conformist;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using Zalmevan.ProductCore.Essentials.Delegation.RolesExpand;
using Zalmevan.ProductCore.Persistence;
using static Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile.ConfigurationProfileInfo;


namespace Zalmevan.ProductCore.Essentials.Delegation.Roles
{
    public class IntraSourceRole : ConfigurationProfileInfo
    {
        /// <summary>
        /// This list has no column in IntraSourceRoleMap. The filters are stored as
        /// ManagementProfileDetail rows under the management profile that roleId points to.
        /// </summary>
        public virtual List<ManagementProfileDetail> sourceRoleFilters { get; set; }
        public virtual int sourceProfileId { get; set; }
        public virtual int sourceProfileType { get; set; }
        public virtual int sourceVersion { get; set; }
        public virtual int roleId { get; set; }
        public virtual int wellKnowId { get; set; }

        /// <summary>
        /// The cast expects the deleted object to be an IntraSourceRole, because the profile to
        /// remove is found through its roleId.
        /// </summary>
        public override bool DeleteDependencies(object deletedObject)
        {
            return DeleteRoleFilters((IntraSourceRole)deletedObject);
        }

        public override bool InitialSetup(object obj, bool isClone = false)
        {
            return true;
        }

        public override object Insert(object obj)
        {
            return CreateIntraRole((IntraSourceRole)obj);
        }

        public override object Update(object obj)
        {
            return UpdateIntraRole((IntraSourceRole)obj);
        }

        /// <summary>
        /// Always returns false and changes nothing.
        /// </summary>
        public override bool UpdatePropertyValue(object obj, string propertyName, object propertyValue)
        {
            return false;
        }

        /// <summary>
        /// This method is override to update source dependencies while update or restore
        /// </summary>
        /// <param name="sourceObject"></param>
        public override object UpdateSourceDependency(object sourceObject)
        {
            return sourceObject;
        }

        /// <summary>
        /// Delete the management profile of the role
        /// </summary>
        /// <returns> Returns true if the deletion succeeded </returns>
        private bool DeleteRoleFilters(IntraSourceRole deletedObject)
        {
            // Any exception is logged and turned into false, so a failed profile delete is
            // reported to the caller instead of being thrown.
            try
            {

                Delete<ManagementProfileInfo>(deletedObject.roleId);
                return true;
            }
            catch (Exception ex)
            {
                Common.Utils.Log.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// Create intra role
        /// </summary>
        /// <param name="sourceObject"> intra source role instance </param>
        /// <returns> Returns profiled id </returns>
        public static int CreateIntraRole(IntraSourceRole sourceObject)
        {
            // The type is forced before it is copied into the profile, so the role row and its
            // profile carry the same type whatever the caller set.
            sourceObject.profileType = (int)Configurations.ConfigurationProfile.ConfigurationProfileType.IntraSourceRole;

            // Prepare the Management Profile
            var profile = new ManagementProfileInfo()
            {
                managementProfiles = new List<ManagementProfileDetail>(),
            };

            profile.managementProfiles = sourceObject.sourceRoleFilters;
            profile.name = sourceObject.name;
            profile.profileType = sourceObject.profileType;

            // PreserveObject returns the new profile id as an object. It is unboxed to int here
            // and must be stored before DBService.Insert so the role row points to it.
            object roleId = PreserveObject(profile);
            sourceObject.roleId = (int)roleId;

            // Insert the source role table
            DBService.Insert(sourceObject);
            RoleExpand.Begin(profile);

            // Returns profileId as it stands after the insert; this method does not set profileId
            // itself.
            return sourceObject.profileId;
        }

        /// <summary>
        /// Update intra role
        /// </summary>
        /// <param name="sourceObject"> intra role instance </param>
        /// <returns> Returns profiled id </returns>
        public static int UpdateIntraRole(IntraSourceRole sourceObject)
        {
            sourceObject.profileType = (int)Configurations.ConfigurationProfile.ConfigurationProfileType.IntraSourceRole;
            // Prepare management profile
            var profile = new ManagementProfileInfo()
            {
                managementProfiles = new List<ManagementProfileDetail>()
            };
            profile.managementProfiles = sourceObject.sourceRoleFilters;
            profile.name = sourceObject.name;
            profile.profileType = sourceObject.profileType;

            // The old id is saved before PreserveObject, because the field is overwritten and the
            // old profile is cleaned up later.
            int previousRoleId = sourceObject.roleId;
            object roleId = PreserveObject(profile);
            sourceObject.roleId = (int)roleId;

            // Prepare IntraSourceRole values for update
            AbstractCriterion conditions = Restrictions.And(Restrictions.Eq("profileType", (int)Configurations.ConfigurationProfile.ConfigurationProfileType.IntraSourceRole),
                                                            Restrictions.Eq("profileId", sourceObject.profileId));

            // Replace the existing IntraSourceRole entry
            DBService.DeleteDatabaseItems<IntraSourceRole>(conditions);
            DBService.Insert(sourceObject);

            // The old profile is deleted only after the new row points elsewhere. For example,
            // with previousRoleId 5 and a new id of 9, profile 5 is deleted. If the new id is also
            // 5 it is kept, and with 0 nothing is deleted.
            if (previousRoleId > 0 && previousRoleId != sourceObject.roleId)
            {
                Delete<ManagementProfileInfo>(previousRoleId);
            }

            RoleExpand.Begin(profile);
            return sourceObject.profileId;
        }

        /// <summary>
        /// Filter rows are read by matching their profileId to this role's roleId, and at most 1000
        /// are returned.
        /// </summary>
        public static List<ManagementProfileDetail> GetRoleFilters(IntraSourceRole sourceObject)
        {
            var conditions = new Conjunction();
            // The filters carry the management profile's version and draft, not the role's.
            conditions.Add(Restrictions.Eq("profileId", sourceObject.roleId));
            var gpolevel = DBService.FetchDatabaseItems<ManagementProfileDetail>(conditions, top: 1000).ToList();
            return gpolevel;

        }

        public override bool VerifyLowLevelAccess(object sourceObject, long userId)
        {
            // Always throws, so callers cannot use the base class access check on this type.
            throw new NotSupportedException();
        }
    }

    public class IntraSourceRoleMap : ClassMapping<IntraSourceRole>
    {
        public static string tableName = "productcore_delegation_" + Zalmevan.Common.Utils.StringUtil.CamelCaseToUnderscroreCase(typeof(IntraSourceRole).Name);
        public IntraSourceRoleMap()

        {
            Table(tableName);

            // The key adds version, draftId and the source profile triple to the role's own id. As
            // a result, several versions and drafts of one role can exist as separate rows.
            ComposedId(map =>
            {
                map.Property(x => x.profileId);
                map.Property(x => x.profileType);
                map.Property(x => x.version);
                map.Property(x => x.draftId);
                map.Property(x => x.sourceProfileId);
                map.Property(x => x.sourceProfileType);
                map.Property(x => x.sourceVersion);
            });
            Property(x => x.roleId);
            Property(x => x.wellKnowId);
            Property(x => x.name);
            Property(x => x.description, mapping => mapping.Length(4001));
            Property(x => x.isDefault);
            Property(x => x.accessRule);
            Property(x => x.isDraft);
            Property(x => x.isInternal);
            Property(x => x.createdBy);

        }

    }
}
