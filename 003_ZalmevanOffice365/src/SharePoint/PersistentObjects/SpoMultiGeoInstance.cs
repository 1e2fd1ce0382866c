/*
 * Holds one SharePoint Online geo location of a tenant as a partitioned record saved through
 * NHibernate. The constructor copies an SPOTenantInstance and derives the domain and tenant name
 * from its root site URL. Equality and hashing use tenant id plus geo admin URL, while the mapped
 * composite key also includes the partition id.
 */
using System;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Microsoft.Online.SharePoint.TenantAdministration;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.SharePoint.PersistentObjects;

public class SpoMultiGeoInstance : IPartitionRecord
{
   public virtual long partitionId { get; set; }

   [SubPartitionId]
   public virtual int tenantId { get; set; }

   public virtual string GeoAdminUrl { get; set; }
   public virtual string dataLocation { get; set; }
   public virtual bool IsDefaultDataLocation { get; set; }
   public virtual string onedriveUrlForGeo { get; set; }
   public virtual string rootSiteUrl { get; set; }
   public virtual string domainName { get; set; }
   public virtual string tenantName { get; set; }

   public SpoMultiGeoInstance()
   {
   }

   public SpoMultiGeoInstance(int tenantId, SPOTenantInstance source)
   {
      try
      {
         this.tenantId = tenantId;
         rootSiteUrl = source.RootSiteUrl;
         dataLocation = source.DataLocation;
         IsDefaultDataLocation = source.IsDefaultDataLocation;
         GeoAdminUrl = source.TenantAdminUrl;
         onedriveUrlForGeo = source.MySiteHostUrl;
         var rootSiteUrlParts = source.RootSiteUrl?.Split(new string[] { "/" }, StringSplitOptions.RemoveEmptyEntries);
         this.domainName = rootSiteUrlParts[1];

         // The first dot-separated label of the host becomes the tenant name, "abc" in the example
         // above.
         var domainNameParts = rootSiteUrlParts[1].Split('.');
         this.tenantName = domainNameParts[0];
      }
      catch (Exception exception)
      {
         // Only the message is logged; fields assigned before the failure keep their values and
         // the rest stay at defaults.
         Log.Info(exception.Message);
      }
   }

   public virtual void updateSiteStat(int siteType, int webcount, long size)
   {
   }

   public virtual void updateWebProp(int siteType, bool isPublicWeb, int listCount, int documentLibCount,
      int groupCount, int userCount)
   {
   }

   public virtual string GetTableName()
   {
      return SpoMultiGeoInstancesMapping.tableName;
   }

   public override bool Equals(object obj)
   {
      if (obj == null)
         return false;
      var item = (SpoMultiGeoInstance)obj;
      if (this.tenantId == item.tenantId && this.GeoAdminUrl == item.GeoAdminUrl)
         return true;
      return false;
   }

   public override int GetHashCode()
   {
      // Built from the same two fields as Equals, so equal instances produce equal hashes.
      return $"{tenantId}|{GeoAdminUrl}".GetHashCode();
   }
}

public class SpoMultiGeoInstancesMapping : ClassMapping<SpoMultiGeoInstance>
{
   /// <summary>
   /// Evaluated once when the type initializes and shared with GetTableName.
   /// </summary>
   public static string tableName = "o365_" +
                                    StringUtil.CamelCaseToUnderscroreCase(typeof(SpoMultiGeoInstance).Name);

   public SpoMultiGeoInstancesMapping()
   {
      Table(tableName);
      // Rows are keyed by partition, tenant and geo admin URL together.
      ComposedId(map =>
      {
         map.Property(x => x.partitionId);
         map.Property(x => x.tenantId);
         map.Property(x => x.GeoAdminUrl);
      });

      Property(x => x.IsDefaultDataLocation);
      Property(x => x.dataLocation);
      Property(x => x.onedriveUrlForGeo);
      Property(x => x.rootSiteUrl);
      Property(x => x.domainName);
      Property(x => x.tenantName);
   }
}
