/*
 * Defines a stored record of branding values (colour, text, image and logo strings, and a CDN
 * list) together with its NHibernate by-code mapping to a table. Callers fill the string
 * properties and cdnList, and Transform flattens cdnList into t_cdnList, which is the only form of
 * the list the mapping stores. The map keys rows by TenantId, partitionId and id, while the
 * entity's Equals and GetHashCode use only TenantId and partitionId.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.MicrosoftTeam.PersistentObjects;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using NHibernate.Cfg.MappingSchema;
using NHibernate.Criterion;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;
using static System.Net.Mime.MediaTypeNames;

namespace Zalmevan.Office365.Operations.Graph.Organization
{
    public class CompanyBranding : ReportsAPI, IPartitionRecord
    {
        public virtual string id { get; set; } //Key
        public virtual string backgroundColor { get; set; }
        public virtual string backgroundImage { get; set; } //Length 4001, doc size limit 25 KB
        public virtual string backgroundImageRelativeUrl { get; set; } //Length 4001, doc size limit 25 KB
        public virtual string bannerLogo { get; set; } //Length 4001, doc size limit 10 KB
        public virtual string bannerLogoRelativeUrl { get; set; } //Length 4001, doc size limit 10 KB
        /// <summary>
        /// Not mapped below; the list reaches the database only as the JSON text held in t_cdnList.
        /// </summary>
        public virtual List<string> cdnList { get; set; }
        public virtual String t_cdnList { get; set; } //Length 4001
        public virtual string signInPageText { get; set; }
        public virtual string squareLogo { get; set; } //Length 4001, doc size limit 10 KB
        public virtual string squareLogoRelativeUrl { get; set; } //Length 4001, doc size limit 10 KB
        public virtual string usernameHintText { get; set; }
        public virtual string headerLogo { get; set; } //Length 4001, doc size limit 25 KB
        public virtual string headerLogoRelativeUrl { get; set; } //Length 4001, doc size limit 25 KB

        /// <summary>
        /// Must run before the entity is saved for t_cdnList to reflect the current cdnList; both
        /// parameters are ignored here.
        /// </summary>
        public override void Transform(object obj1 = null, object obj2 = null)
        {
            t_cdnList = cdnList.ToJsonString(false);
        }
        /// <summary>
        /// Requires the exact runtime type CompanyBranding, so a subclass instance never compares
        /// equal; id takes no part in the comparison.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null || obj.GetType() != typeof(CompanyBranding)) return false;
            CompanyBranding entity = (CompanyBranding)obj;
            if (TenantId == entity.TenantId && partitionId == entity.partitionId) return true;
            else return false;
        }

        /// <summary>
        /// Concatenates the same two fields that Equals compares, so instances that are equal also
        /// hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return (partitionId.ToString() + TenantId.ToString()).GetHashCode();
        }

        /// <summary>
        /// Returns the static name built by the map, so the entity and its mapping always name the
        /// same table.
        /// </summary>
        public virtual string GetTableName()
        {
            return CompanyBrandingMap.tableName;
        }
    }

    public class CompanyBrandingMap : ClassMapping<CompanyBranding>
    {
        /// <summary>
        /// Static so GetTableName can read it without creating a map instance; built from the
        /// shared prefix and this class's name.
        /// </summary>
        public static string tableName = ReportsAPI.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(CompanyBranding).Name);
        public CompanyBrandingMap()
        {

            Table(tableName);
            // Three-part key: rows with the same id under a different tenant or partition are
            // separate records.
            ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.partitionId);
                map.Property(x => x.id);
            });

            Property(x => x.backgroundColor);

           // The same 4001 length is set on every image, logo, relative URL and t_cdnList column
           // below.
           Property(x => x.backgroundImage, mapping => { mapping.Length(4001); });

           Property(x => x.backgroundImageRelativeUrl, mapping => { mapping.Length(4001); });

           Property(x => x.bannerLogo, mapping => { mapping.Length(4001); });

           Property(x => x.bannerLogoRelativeUrl, mapping => { mapping.Length(4001); });

           Property(x => x.t_cdnList, mapping => { mapping.Length(4001); });

            // No length is given, so signInPageText, usernameHintText and backgroundColor use
            // NHibernate's default string length.
            Property(x => x.signInPageText);

           Property(x => x.squareLogo, mapping => { mapping.Length(4001); });
           
            Property(x => x.squareLogoRelativeUrl, mapping => { mapping.Length(4001); });

            Property(x => x.usernameHintText);

           Property(x => x.headerLogo, mapping => { mapping.Length(4001); });

           Property(x => x.headerLogoRelativeUrl, mapping => { mapping.Length(4001); });
        }
    }
}
