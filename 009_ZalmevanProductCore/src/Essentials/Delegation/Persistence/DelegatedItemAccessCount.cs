/*
 * Holds a per-user access counter keyed by user, high-level delegation type, high-level delegation
 * id and low-level delegation id. It gives value equality and a string id built from those four
 * key fields. The static entry point walks the keys of
 * DelegationManager.LowLevelDelegationControlMapping, logs each one and calls the per-control
 * overload for it.
 */
using System;
using System.Runtime.CompilerServices;
using NHibernate.Mapping.ByCode;
using System.ComponentModel.DataAnnotations;

using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using NHibernate.Dialect;
using Zalmevan.ProductCore.Essentials.Delegation.Impersonation;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence.Persistence;

namespace Zalmevan.ProductCore.Essentials.Delegation.Persistence
{
    public class DelegatedItemAccessCount
    {
        public virtual long userId { get; set; }
        public virtual int highLevelDelegationType { get; set; }
        public virtual int highLevelDelegationId { get; set; }
        public virtual int lowLevelDelegationId { get; set; }
        public virtual int count { get; set; }
        public virtual DateTime updateTime { get; set; }

        public DelegatedItemAccessCount()
        { }

        /// <summary>
        /// Only the four key fields are compared, so records that differ only in count or
        /// updateTime are equal. A null obj gives false, because each lifted comparison against
        /// null is false.
        /// </summary>
        public override bool Equals(object obj)
        {
            var o = (DelegatedItemAccessCount)obj;
            return o?.userId == userId && o?.highLevelDelegationType == highLevelDelegationType
                 && o?.highLevelDelegationId == highLevelDelegationId && o?.lowLevelDelegationId == lowLevelDelegationId;

        }
        public override int GetHashCode()
        {
            // The hash uses the same four fields as Equals, joined by "|". For example, user 5,
            // type 2, high-level id 10 and low-level id 3 give "5|2|10|3".
            return (userId.ToString() + "|" + highLevelDelegationType.ToString() + "|" + highLevelDelegationId.ToString() + "|" + lowLevelDelegationId.ToString()).GetHashCode();
        }

        /// <summary>
        /// The parameter highLevelDelegationControlId is stored in highLevelDelegationType, and
        /// updateTime is stamped with the current UTC time.
        /// </summary>
        public DelegatedItemAccessCount(
            long userId, int highLevelDelegationControlId, int highLevelDelegationId,
            int lowLevelDelegationId, int count)
        {
            this.userId = userId;
            highLevelDelegationType = highLevelDelegationControlId;
            this.highLevelDelegationId = highLevelDelegationId;
            this.lowLevelDelegationId = lowLevelDelegationId;
            this.count = count;
            updateTime = DateTime.UtcNow;
        }

        /// <summary>
        /// The id is always derived from the key fields in the same "5|2|10|3" form as the hash.
        /// The setter discards any assigned value.
        /// </summary>
        public virtual string id { 
            get =>userId.ToString() + "|" + highLevelDelegationType.ToString() + "|" + highLevelDelegationId.ToString() + "|" + lowLevelDelegationId.ToString();
            set {}
        }
        /// <summary>
        /// Each mapped control is logged and passed to the overload. The overload's result is
        /// ignored, so this returns true once the loop ends.
        /// </summary>
        public static bool ComputeUserAccess(long userId)
        {
            foreach (var item in DelegationManager.LowLevelDelegationControlMapping.Keys)
            {
                Log.Info($"Computing for {userId} on {item.name}");
                ComputeUserAccess(item, userId);
            }
            return true;
        }
        public static bool ComputeUserAccess(DelegationControl highLevelDelegationControl, long userId)
        {
            try
            {
                return false;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "");
                return false;
            }
        }
        public static object GetUserAccess(long userId)
        {
            return null;
        }
    }
}
