/*
 * Caches, per tenant, the role flag bits of users whose flags pass a shift filter, keyed by object
 * ID, so role checks need no database query. The first lookup for a tenant loads it under a
 * double-checked tenant lock. The load publishes its result by copying the outer dictionary,
 * adding the tenant and swapping the volatile reference under one write lock. Readers index the
 * current dictionary without locking and see either the old or the new full mapping.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Configurations;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.ProductCore.Essentials.CustomUserTypes.BitArrayCustomUserType;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Type;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.Office365.Azure.Msol.Operations.LocalCache
{
    public static class UserRoleIdCache
    {
        //OData filter doesnt work with expand keyword. Hence we are gathering it beforehands to improve performance
        private static void ConfirmCacheExistence(int tenantId)
        {
            // The unlocked check is the fast path; the second check inside the lock stops two
            // threads that both missed from loading the same tenant twice.
            if (!TenantVsUserRoleMapping.ContainsKey(tenantId))
            {
                //Took just a small percent more time while doing single run (unnecessary lock). 
                lock (LockUtil.GetLockObject($"{tenantId}-{typeof(UserRoleIdCache)}"))
                {
                    if (!TenantVsUserRoleMapping.ContainsKey(tenantId))
                    {
                        CacheUserObjectIdToRoleFlags(tenantId);
                    }
                }
            }
        }

        /// <summary>
        /// Public, so it can also be called to reload a tenant; the new map replaces that tenant's
        /// entry while other tenants' entries are carried over.
        /// </summary>
        public static void CacheUserObjectIdToRoleFlags(int tenantId)
        {
            Dictionary<Guid, BitArray> userObjectIdToRoleFlagsMapping = new Dictionary<Guid, BitArray>();

            using (var session = DBService.GetSession(false))
            {
                // Only the object ID and role flags are projected, so each result row comes back
                // as object[] in that order.
                ProjectionList projList = Projections.ProjectionList();
                projList.Add(Projections.Property("objectId"));
                projList.Add(Projections.Property("roleFlags"));

                //bitwise operation on derived sql property, cannot use t.RoleFlags
                //so we need to explicitly mention columns

                var userList = session.CreateCriteria<User>()
                .Add(Restrictions.Not(Restrictions.EqProperty(
                    Projections.SqlProjection("(role_flags >> 1) as bitwiseShiftResult", new[] { "bitwiseShiftResult" }, new IType[] { NHibernateUtil.Custom(typeof(BitArrayUserType)) }),

                Projections.SqlProjection("role_flags as bitNum", new[] { "bitNum" }, new IType[] { NHibernateUtil.Custom(typeof(BitArrayUserType)) })
                    )))
                .SetProjection(projList).List<object>().Cast<object[]>().ToList();

                // Rows reaching here passed the filter that keeps users whose role_flags differs
                // from role_flags >> 1. For a non-negative value only zero equals its own shift (6
                // >> 1 is 3, kept; 0 >> 1 is 0, dropped), so users with no flag set are left out.
                foreach (object[] userItem in userList)
                {
                    Guid objectId = (Guid)userItem[0];
                    // The projected value is converted through the custom wrapper type to
                    // BitArray; a later row with the same object ID overwrites the earlier one.
                    userObjectIdToRoleFlagsMapping[objectId] = (BitArray)(BitArrayDynamic<DirectoryRoleTemplatesInfo>)userItem[1];
                }
            }

            lock (MappingWriteLock)
            {
                // Copies instead of mutating so readers never see a dictionary mid-change; the
                // lock keeps two concurrent loads from copying the same old map and losing each
                // other's tenant.
                var updatedMapping = new Dictionary<int, Dictionary<Guid, BitArray>>(TenantVsUserRoleMapping);
                updatedMapping[tenantId] = userObjectIdToRoleFlagsMapping;
                TenantVsUserRoleMapping = updatedMapping;
            }
        }

        private static readonly object MappingWriteLock = new object();

        private static volatile Dictionary<int, Dictionary<Guid, BitArray>> TenantVsUserRoleMapping = new Dictionary<int, Dictionary<Guid, BitArray>>();

        public static bool HasAdminRole(int tenantId, Guid objectId)
        {
            ConfirmCacheExistence(tenantId);

            // Presence alone is the test: a user counts as having an admin role when a row for
            // them passed the load filter.
            return TenantVsUserRoleMapping[tenantId].ContainsKey(objectId);
        }

        public static BitArray GetUserRoleFlags(int tenantId, Guid objectId)
        {
            // Users not in the map get an all-false BitArray whose length is
            // BitArrayDynamic<DirectoryRoleTemplatesInfo>.GetLength(), so callers always receive
            // an array.
            return HasAdminRole(tenantId, objectId) ? TenantVsUserRoleMapping[tenantId][objectId] : new BitArray(BitArrayDynamic<DirectoryRoleTemplatesInfo>.GetLength());
        }
    }
}
