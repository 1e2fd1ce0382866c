/*
 * Maps a resource profile record to its database table with NHibernate and defines the entity that
 * holds its limit and watcher settings. The map builds the table name from the entity type name
 * and keys rows on a six-part composite identifier. Both Insert and Update on the entity go to
 * ResourceManager.AddOrUpdateResource with persistence on. A save through the profile base type
 * therefore also refreshes the in-memory cache and the usage record, not just the database row.
 */
using Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using NHibernate.Mapping.ByCode.Conformist;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.ResourceManagement
{
    public class ResourceInfoMap : ClassMapping<ResourceInfo>
    {
        /// <summary>
        /// Public and static so other code can refer to the same table name; built once from the
        /// type name, so renaming the class changes the table.
        /// </summary>
        public static string tableName = "productcore_resource_" + Common.Utils.StringUtil.CamelCaseToUnderscroreCase(typeof(ResourceInfo).Name);
        public ResourceInfoMap()
        {
            Table(tableName);
            // A row is unique per service, profile, version, draft, class name and resource type,
            // so each version or draft of a profile is its own row.
            ComposedId(map =>
            {
                map.Property(x => x.serviceId);
                map.Property(x => x.profileId);
                map.Property(x => x.version);
                map.Property(x => x.draftId);
                map.Property(x => x.profileClassType);
                map.Property(x => x.resourceType);
            });


            Property(x => x.name);
            Property(x => x.isDraft);
            Property(x => x.profileType);
            Property(x => x.createdBy);
            Property(x => x.limitUsage);
            Property(x => x.isDefault);
            Property(x => x.createdBy);
            Property(x => x.updatedBy);
            Property(x => x.updateTime);
            Property(x => x.creationTime);
            Property(x => x.updateTime);
            Property(x => x.isLatestVersion);


        }
    }


    public class ResourceInfo : ConfigurationProfileInfo
    {
        public virtual int serviceId { get; set; }
        public virtual string profileClassType { get; set; }
        public virtual int resourceType { get; set; }

        public virtual string sourceName{ get; set; }
        public virtual int limitUsage { get; set; }
        public virtual List<string> watcherAttributes { get; set; }
        public virtual string watcherClassType { get; set; }
        public virtual List<ReportRule> filterObj { get; set; }

        /// <summary>
        /// Returns the boxed bool from AddOrUpdateResource, which updates the cache, resets the
        /// profile-level usage record and then inserts or updates this row.
        /// </summary>
        public override object Insert(object obj)
        {
            return ResourceManager.AddOrUpdateResource((ResourceInfo)obj, true);
        }

        /// <summary>
        /// Same path as Insert: AddOrUpdateResource falls back from update to insert, so both entry
        /// points behave alike.
        /// </summary>
        public override object Update(object obj)
        {
            return ResourceManager.AddOrUpdateResource((ResourceInfo)obj, true);
        }

        /// <summary>
        /// Two profiles are equal when profileId, version, draftId, profileClassType and
        /// resourceType match; serviceId is not compared.
        /// </summary>
        public override bool Equals(object obj)
        {
            ResourceInfo other = (ResourceInfo)obj;
            if (profileId == other?.profileId && version == other.version && draftId == other.draftId && profileClassType == other.profileClassType && resourceType == other.resourceType)
                return true;
            return false;
        }

        public override int GetHashCode()
        {
            // Hashes the same fields Equals compares, joined as text, so equal objects always hash
            // alike.
            return (profileId.ToString() + version.ToString() + draftId.ToString() + profileClassType + resourceType.ToString()).GetHashCode();
        }
    }

    

  
}
