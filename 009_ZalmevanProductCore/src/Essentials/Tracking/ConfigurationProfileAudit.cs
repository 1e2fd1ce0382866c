/*
 * Defines an audit record entity and its NHibernate by-code mapping. ConfigurationProfileAuditMap
 * registers the identity key and every property as a column, so sessions can save and load these
 * records.
 */
using System;
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Mapping.ByCode;
namespace Zalmevan.ProductCore.Essentials.Tracking
{
    public class ConfigurationProfileAudit
    {
        /// <summary>
        /// All properties are virtual, which NHibernate needs so it can create proxies for the
        /// entity.
        /// </summary>
        public virtual long id { get; set; }
        public virtual int moduleId { get; set; }
        public virtual int profileType { get; set; }
        public virtual int actionId { get; set; }
        public virtual string actionName { get; set; }
        public virtual Guid whoDidObjectId { get; set; }
        public virtual long whoDidAccountId { get; set; }
        public virtual string whoDidDisplayName { get; set; }
        public virtual string whoDidLoginName { get; set; }
        public virtual DateTime whatTime { get; set; }
        public virtual string targetName { get; set; }
        /// <summary>
        /// targetId and targetIdType are ints here, so both the target and its type must be
        /// expressed as numbers.
        /// </summary>
        public virtual int targetId { get; set; }
        public virtual int targetIdType { get; set; }
        public virtual string description { get; set; }
        public virtual string extraInfo_str { get; set; }
        public virtual int extraInfo_int { get; set; }
    }

    public class ConfigurationProfileAuditMap : ClassMapping<ConfigurationProfileAudit>
    {
        public ConfigurationProfileAuditMap()
        {
            // id comes from a database identity column, so its value is assigned when the record
            // is inserted.
            this.Id(x => x.id, map => map.Generator(Generators.Identity));
            this.Property(x => x.moduleId);
            this.Property(x => x.profileType);
            this.Property(x => x.actionId);
            this.Property(x => x.actionName);
            this.Property(x => x.whoDidObjectId);
            this.Property(x => x.whoDidAccountId);
            this.Property(x => x.whoDidDisplayName);
            this.Property(x => x.whoDidLoginName);
            this.Property(x => x.whatTime);
            this.Property(x => x.targetId);
            this.Property(x => x.targetIdType);
            this.Property(x => x.targetName);
            // Only description and extraInfo_str get an explicit length, 4001; the other
            // properties use NHibernate's default column settings.
            this.Property(x => x.description, mapping => mapping.Length(4001));
            this.Property(x => x.extraInfo_str, mapping => mapping.Length(4001));
            this.Property(x => x.extraInfo_int);
        }
    }
}
