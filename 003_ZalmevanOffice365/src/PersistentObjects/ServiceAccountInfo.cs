/*
 * Holds one service account's credentials and status per tenant, persisted by
 * ServiceAccountInfoMap with the int tenantId as primary key. MakeCopyWithoutPassword produces a
 * copy with the password left null, carrying over status, updateRequired and role. The static
 * collection is a process-wide dictionary keyed by Guid that is separate from the mapping.
 */
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;

namespace Zalmevan.Office365.PersistentObjects
{
    [Serializable]
    public class ServiceAccountInfo
    {
        public virtual int tenantId { get; set; }
        public virtual string tenantName { get; set; }
        public virtual string displayName { get; set; }
        public virtual string accountName { get; set; }
        public virtual string password { get; set; }
        /// <summary>
        /// Defaults to "--" until a status is assigned.
        /// </summary>
        public virtual string status { get; set; } = "--";
        public virtual bool updateRequired { get; set; }= false;
        public virtual bool isValidationError { get; set; } = false;
        public virtual string role { get; set; }

        public ServiceAccountInfo()
        {
        }

        public ServiceAccountInfo(int tenantId, string tenantName, string displayName, string accountName, string password)
        {
            this.tenantId = tenantId;
            this.tenantName = tenantName;
            this.displayName = displayName;
            this.accountName = accountName;
            this.password = password;
        }

        public virtual ServiceAccountInfo MakeCopyWithoutPassword()
        {
            // Passing null for the password is what keeps the secret out of the copy;
            // isValidationError is not carried over.
            var data= new ServiceAccountInfo(this.tenantId, this.tenantName, this.displayName, this.accountName, null);
            data.status = this.status;
            data.updateRequired = this.updateRequired;
            data.role= this.role;
            return data;
        }

        /// <summary>
        /// Static, so one instance of this dictionary is shared by all ServiceAccountInfo objects.
        /// </summary>
        public static Dictionary<Guid, ServiceAccountInfo> collection = new Dictionary<Guid, ServiceAccountInfo>();
    }

    public class ServiceAccountInfoMap : ClassMapping<ServiceAccountInfo>
    {
        public ServiceAccountInfoMap()
        {
            // Keying on tenantId allows a single stored account row per tenant.
            Id(x=>x.tenantId);
            Property(x => x.tenantName);
            Property(x => x.displayName);
            Property(x => x.accountName);
            Property(x => x.password);
            Property(x => x.status);
            Property(x => x.updateRequired);
            Property(x => x.role);
        }
    }
}
