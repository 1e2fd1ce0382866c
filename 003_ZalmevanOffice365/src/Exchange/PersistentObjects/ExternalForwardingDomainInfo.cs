/*
 * Stores one row per partition, tenant and external domain, with two string sets that are
 * flattened into JSON text and counts before saving. Callers build an instance with the
 * two-argument constructor, fill Who and Whom, then call Transform. The mapping persists only the
 * three-part key and the flattened columns, so the sets are not restored when a row is loaded.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;

namespace Zalmevan.Office365.Exchange.PersistentObjects
{
    public  class ExternalForwardingDomainInfo: IPartitionRecord
    {
        public virtual long partitionId { get; set; }
        [SubPartitionId]
        public virtual int tenantId { get; set; }
        public virtual String domainName { get; set; }
        public virtual String who { get; set; }
        public virtual HashSet<String> Who { get; set; }      
        public virtual int whoCount { get; set; }
        public virtual string whom { get; set; }
        public virtual HashSet<String> Whom { get; set; }
        public virtual int whomCount { get; set; }
     
        /// <summary>
        /// NHibernate uses this constructor to build loaded rows, so Who and Whom stay null because
        /// the mapping never fills them.
        /// </summary>
        public ExternalForwardingDomainInfo()
        {
        }

        /// <summary>
        /// partitionId stays zero until it is set elsewhere; both sets start empty so Transform can
        /// read their counts.
        /// </summary>
        public ExternalForwardingDomainInfo(int tenantId,string domainName)
        {
            this.tenantId = tenantId;
            this.domainName = domainName;
            this.Who = new HashSet<string>();
            this.Whom = new HashSet<string>();
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            ExternalForwardingDomainInfo other = (ExternalForwardingDomainInfo)obj;
            // Equality uses exactly the three composed-id columns, so instances that differ only
            // in their sets or counts are equal.
            if (this.partitionId == other.partitionId && this.tenantId == other.tenantId && this.domainName == other.domainName)
                return true;
            return false;
        }

        public override int GetHashCode()
        {
            // Hashes the concatenated key text, for example partitionId 12, tenantId 3 and domain
            // a.com give 123a.com, so equal keys always hash alike.
            return (this.partitionId.ToString() + this.tenantId.ToString() + this.domainName).GetHashCode();
        }
        public virtual String GetTableName()
        {
            return ExternalForwardingDomainInfoMap.tableName;
        }
        public virtual void Transform()
        {
            try
            {
                this.who = this.Who?.ToJsonString();
                this.whom = this.Whom?.ToJsonString();
                // The ?. above covers only the JSON step; a null Who makes this Count read throw,
                // and the catch logs it, leaving both counts at their previous values.
                this.whoCount = this.Who.Count;
                this.whomCount = this.Whom.Count;
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }
    }
        
    public class ExternalForwardingDomainInfoMap : ClassMapping<ExternalForwardingDomainInfo>
    {

        /// <summary>
        /// Computed once when the class loads, and the entity's GetTableName returns this same
        /// value.
        /// </summary>
        public static String tableName = Operations.DevHelper.TablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(ExternalForwardingDomainInfo).Name);

        public ExternalForwardingDomainInfoMap()
        {
            this.Table(tableName);
            this.ComposedId(map =>
            {
                map.Property(x => x.partitionId);
                map.Property(x => x.tenantId);
                map.Property(x => x.domainName);
            });

            this.Property(x => x.who, mapping => { mapping.Length(4001); });
            this.Property(x => x.whoCount);
            this.Property(x => x.whom, mapping => { mapping.Length(4001); });
            this.Property(x => x.whomCount);
        }
    }
}
