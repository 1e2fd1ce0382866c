/*
 * Models a tenant domain's password policy as a partitioned record and keeps per-domain user
 * counts on it. MsolDirectoryObject supplies the tenant, object and partition fields, the
 * table-name rule and key-based equality. MsolPasswordPolicy compares records by domain and uses
 * Transform to turn sentinel values into never-expires or default settings.
 * UpdatePolicyAppliedAndBypassedCount groups a tenant's active users by domain and bypass source,
 * adds the counts to the cached policies, bulk-writes them and pushes them back into the cache.
 * HasOrgWidePolicyOnly compares every cached policy against the default domain's policy.
 */
using System;
using System.Linq;
using Zalmevan.Configurations.Entities;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.Azure.Msol.Operations.LocalCache;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using NHibernate.Linq;


namespace Zalmevan.Office365.Azure.Msol.PersistentObjects
{
    /// <summary>
    /// Base for directory records keyed by partition, tenant and object id; subclasses may redefine
    /// identity, as MsolPasswordPolicy does.
    /// </summary>
    public abstract class MsolDirectoryObject
    {
        public static string tablePrefix = "office365_do_";

        [SubPartitionId]
        public virtual int TenantId
        {
            get; set;
        }
        public virtual Guid ObjectId
        {
            get; set;
        }

        public virtual long partitionId { get; set; }
        /// <summary>
        /// Prefixes the underscore form of the given type's name with tablePrefix, so each subclass
        /// gets its own table name from its type.
        /// </summary>
        public static string GetTableName(Type objecType)
        {

            return tablePrefix + objecType.Name.CamelCaseToUnderscroreCase();
        }
        public override bool Equals(Object obj)
        {
            if (null == obj)
                return false;
            // A non-null object of another type makes this cast throw InvalidCastException instead
            // of returning false.
            var testObj = (MsolDirectoryObject)obj;
            if (partitionId == testObj.partitionId && TenantId == testObj.TenantId && ObjectId == testObj.ObjectId)
                return true;
            else return false;
        }
        public override int GetHashCode()
        {
            // Built from the same three fields Equals checks, keeping hashing consistent with
            // equality.
            var key = $"{partitionId}-{TenantId}-{ObjectId}";
            return key.GetHashCode();
        }
    }

    public class MsolPasswordPolicy : MsolDirectoryObject, IPartitionRecord, ITransformRecord
    {
        public virtual string DomainName
        {
            get; set;
        }
        public virtual long NotificationDays
        {
            get; set;
        }
        public virtual long? ValidityPeriod
        {
            get; set;
        }

        public virtual int PolicyAppliedUsers { get; set; }

        public virtual int PolicyBypassedUsers { get; set; }

        public virtual bool PasswordNeverExpires { get; set; }

        public MsolPasswordPolicy() { }

        /// <summary>
        /// Copies only the six policy fields; TenantId, ObjectId and partitionId keep their
        /// defaults on the new instance.
        /// </summary>
        public MsolPasswordPolicy(MsolPasswordPolicy source)
        {
            this.DomainName = source.DomainName;
            this.NotificationDays = source.NotificationDays;
            this.ValidityPeriod = source.ValidityPeriod;
            this.PolicyAppliedUsers = source.PolicyAppliedUsers;
            this.PolicyBypassedUsers = source.PolicyBypassedUsers;
            this.PasswordNeverExpires = source.PasswordNeverExpires;
        }

        public virtual string GetTableName() { return MsolPasswordPolicyMap.tableName; }

        /// <summary>
        /// The never-expires check must run first, because the default-filling block below is
        /// skipped once PasswordNeverExpires is true.
        /// </summary>
        public virtual void Transform()
        {
            //Microsoft After policy change at Sep 2021, the validity period is no longer displayed for accounts with NeverExpire as True
            //Went with magic number approach.
            if (ValidityPeriod.Equals(2147483647L) )
            {
                //NO PASSWORD EXPIRATION
                PasswordNeverExpires = true;
            }

            // A value of -1 in both fields means no policy was read for the domain; this step only
            // logs, and the defaults are applied afterwards.
            if (NotificationDays == -1&&ValidityPeriod == -1)
            {
                //NO PASSWORD DEFINED
                Log.Enabled($"No PasswordPolicy found for {DomainName}. Default domain policy is used instead, in reports.");
            }

            // Example: NotificationDays -1 and ValidityPeriod null become 14 and 90. With
            // ValidityPeriod at the never-expires value, NotificationDays stays -1 because this
            // block is skipped.
            if (!PasswordNeverExpires)
            {//If Password expiration is not disabled, set default values to Notifydays and Policy applied.

                if (NotificationDays == -1)
                    NotificationDays = 14;

                if ((ValidityPeriod ?? -1) == -1)
                    ValidityPeriod = 90;
            }
        }

        /// <summary>
        /// Overrides the base identity: records match on partition, tenant and DomainName, and
        /// ObjectId is ignored. DomainName must be non-null here.
        /// </summary>
        public override bool Equals(Object obj)
        {
            if (null == obj)
                return false;
            var testObj = (MsolPasswordPolicy)obj;
            if (partitionId == testObj.partitionId && TenantId == testObj.TenantId && DomainName.Equals(testObj.DomainName))
                return true;
            else return false;
        }

        public override int GetHashCode()
        {
            var key = $"{partitionId}-{TenantId}-{DomainName}";
            return key.GetHashCode();
        }

        /// <summary>
        /// Recomputes per-domain applied and bypassed user counts for one tenant, then persists
        /// them and refreshes the cache with the updated objects.
        /// </summary>
        public static void UpdatePolicyAppliedAndBypassedCount(int tenantId)
        {
            using var session = DBService.GetSession();

            // Equals default(DateTime), so the query keeps only users whose SoftDeletionTimestamp
            // was never set.
            var defaultSoftDeletionDate = new DateTime(0001, 1, 1, 00, 00, 00);
            // The grouping runs in the database, giving one row per distinct domain and
            // PasswordNeverExpiresSource pair with its user count.
            var msolUserResults = session.Query<MsolUser>().Where(x => x.SoftDeletionTimestamp.Equals(defaultSoftDeletionDate) && x.TenantId == tenantId)
                         .GroupBy(msolUserTable => new { msolUserTable.DomainName, msolUserTable.PasswordNeverExpiresSource })
                        .Select(msolUserResultTab => new { msolUserResultTab.Key, Count = msolUserResultTab.Count() }).ToList();

            MsolPasswordPolicyCache.UpdateCache(tenantId, force: true);
            var compiledPasswordPolicies = MsolPasswordPolicyCache.GetAllPwdPolicies(tenantId);
            var defaultPolicy = GetDefaultDomainPasswordPolicy(tenantId);
            foreach (var msolUserResultRowRecord in msolUserResults)
            {
                try
                {
                    // Domains are looked up lower-cased; a null result falls back to the default
                    // domain's policy, so that policy absorbs those users' counts.
                    var passwordPolicy = compiledPasswordPolicies[msolUserResultRowRecord.Key.DomainName.ToLower()];
                    passwordPolicy = passwordPolicy ?? defaultPolicy;

                    // Only the low bit of PasswordNeverExpiresSource decides the bucket. Example:
                    // source 3 with count 5 adds 5 to PolicyBypassedUsers, while source 2 adds 5
                    // to PolicyAppliedUsers.
                    if ((msolUserResultRowRecord.Key.PasswordNeverExpiresSource & 1) == 1)
                    {
                        // Counts are added with +=, so the result builds on whatever values the
                        // cached policy objects already carry.
                        passwordPolicy.PolicyBypassedUsers += msolUserResultRowRecord.Count;
                    }
                    else
                    {
                        passwordPolicy.PolicyAppliedUsers += msolUserResultRowRecord.Count;
                    }
                }
                catch (Exception e) //for Invalid Domains(Dropped from Tenant or Blank(Doesn't have Domain)).
                {
                    // A failure on one group is logged with its domain, and the loop continues
                    // with the next group.
                    Log.Exception(e);
                    Log.Error("For Domain: " + msolUserResultRowRecord?.Key?.DomainName);
                }
            }
            // Writes all cached policies, including those that received no counts, then hands the
            // same collection back to the cache.
            DBService.BulkInsertOrUpdate(compiledPasswordPolicies.Values.ToList<MsolPasswordPolicy>());
            MsolPasswordPolicyCache.UpdateCache(tenantId, force: true, compiledPasswordPolicies);
        }

        public static MsolPasswordPolicy GetDefaultDomainPasswordPolicy(int tenantId)
        {
            string defaultDomain = TenantInfo.GetDefaultDomain(tenantId);
            var passwordPolicy = MsolPasswordPolicyCache.GetPasswordPolicy(tenantId, defaultDomain);

            return passwordPolicy;
        }

        /// <summary>
        /// Returns false at the first cached policy whose ValidityPeriod or NotificationDays
        /// differs from the default domain's policy. Returns true when every policy matches,
        /// including when there are none.
        /// </summary>
        public static bool HasOrgWidePolicyOnly(int tenantId)
        {
            var defaultDomainPasswordPolicy = GetDefaultDomainPasswordPolicy(tenantId);

            var defaultValidityPeriod = defaultDomainPasswordPolicy.ValidityPeriod;

            var defaultNotificationDays = defaultDomainPasswordPolicy.NotificationDays;

            var compiledPasswordPolicies = MsolPasswordPolicyCache.GetAllPwdPolicies(tenantId);

            foreach (var passwordPolicy in compiledPasswordPolicies.Values)
            {
                // ValidityPeriod is a nullable long: two nulls compare equal, and a null against a
                // value does not.
                if (!passwordPolicy.ValidityPeriod.Equals(defaultValidityPeriod) ||
                    !passwordPolicy.NotificationDays.Equals(defaultNotificationDays))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
