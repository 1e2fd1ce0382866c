/*
 * Stores a dashboard as a configuration profile and maps it by code to one NHibernate table.
 * DashboardModel adds board layout fields to ConfigurationProfileInfo. Insert and Update both go
 * through InsertOrUpdate, which looks the profile up by profileId and tells DBService whether to
 * update or insert. Equality and hashing depend on profileId alone. The mapping stores long text
 * fields as StringClob and stores the widget list in a json column through JsonType.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AutomatedDataCollection.JsonCustomNhibernateType;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
using Zalmevan.ProductCore.Persistence;
using Microsoft.AspNetCore.Mvc;
using NHibernate;
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Type;
using static Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile.ConfigurationProfileInfo;

namespace Zalmevan.ProductCore.Essentials.Dashboard.Database;

public class DashboardModel : ConfigurationProfileInfo
{
    public virtual bool isReadOnly { get; set; }
    public virtual string parentBoardId { get; set; }
    public virtual int schemaVersion { get; set; }
    public virtual string clientMappingId { get; set; }
    public virtual bool acceptWidgets { get; set; }
    public virtual bool allowFloat { get; set; }
    public virtual string filters { get; set; }
    public virtual string easyFilterConfigIds { get; set; }
    public virtual string addedDataSources { get; set; }
    public virtual List<WidgetModel> children { get; set; }
    public virtual string settings { get; set; }
    public virtual string dataSources { get; set; } // to serialize or deserialize

    /// <summary>
    /// Dependency deletion, initial setup, source dependencies and access checks do no
    /// dashboard-specific work here. They report success or hand the object back.
    /// </summary>
    public override bool DeleteDependencies(object deletedObject)
    {
        return true;
    }

    public override bool InitialSetup(object obj, bool isClone = false)
    {
        return true;
    }

    public static int GetProfileType()
    {
        return  (int) ConfigurationProfileType.DashboardModel;
    }

    /// <summary>
    /// A null or non-dashboard object returns false without any database call. If Get finds no
    /// stored profile, the call inserts; otherwise it updates. For example, profileId 7 with
    /// nothing stored gives isUpdate false.
    /// </summary>
    private static bool InsertOrUpdate(object obj)
    {
        if (obj is not null && obj is DashboardModel newProfile)
        {
            var oldProfile = Get<DashboardModel>(newProfile.profileId);
            bool isUpdate = oldProfile != null;
            return DBService.InsertOrUpdate(newProfile, isUpdate);
        }
        return false;
    }

    public override bool Equals(object obj)
    {
        if (!(obj is DashboardModel))
        {
            return false;
        }

        var another = (DashboardModel) obj;
        // Two dashboards with the same profileId are equal, whatever their other fields hold.
        return another.profileId == this.profileId ? true : false;
    }

    public override int GetHashCode()
    {
        // The hash is that of the profileId as a string, so profileId 7 hashes like "7". This
        // stays consistent with Equals, since both depend only on profileId.
        return string.Join("|", new List<object> {this.profileId}).GetHashCode();
    }

    /// <summary>
    /// Because Insert shares the update path, inserting a profileId that already exists updates
    /// that row, and the result is the boxed bool.
    /// </summary>
    public override object Insert(object obj)
    {
        return InsertOrUpdate(obj);
    }

    public override object Update(object obj)
    {
        return InsertOrUpdate(obj);
    }

    public override object UpdateSourceDependency(object obj)
    {
        return obj;
    }

    /// <summary>
    /// Property updates by name are not supported for dashboards and always report false.
    /// </summary>
    public override bool UpdatePropertyValue(object obj, string propertyName, object propertyValue)
    {
        return false;
    }

    public override bool VerifyLowLevelAccess(object sourceObject, long userId)
    {
        return true;
    }


}

public class DashboardModelTableMap : ClassMapping<DashboardModel> {
    /// <summary>
    /// The table name is "productcore_" followed by the class name converted by
    /// CamelCaseToUnderscroreCase. It is computed once when the type initializes.
    /// </summary>
    public static string tableName = "productcore_"+StringUtil.CamelCaseToUnderscroreCase(nameof(DashboardModel));
    
    public DashboardModelTableMap() {
        Table(tableName);
        // Only the id gets an explicit column name, profile_id. The other properties use the
        // mapper's default column naming.
        Id(x => x.profileId, mapping => mapping.Column(y => y.Name("profile_id")));
        Property(x => x.profileType);
        Property(x => x.name);
        Property(x => x.description, mapping => mapping.Length(4001));
        Property(x => x.isDefault);
        Property(x => x.isInternal);
        Property(x => x.createdBy);
        Property(x => x.creationTime);
        Property(x => x.updateTime);
        Property(x => x.lastUsedTime);
        Property(x => x.numberOfTimesUsed);
        Property(x => x.isDraft);
        Property(x => x.hasDraft);
        Property(x => x.isVersionNeeded);
        Property(x => x.draftId);
        Property(x => x.version);
        Property(x => x.isLatestVersion);
        Property(x => x.clientMappingId);
        Property(x => x.schemaVersion);
        Property(x => x.isReadOnly);
        Property(x => x.parentBoardId);
        Property(x => x.acceptWidgets);
        Property(x => x.allowFloat);
        // These text fields use StringClob, a large-text type, rather than the default string
        // type.
        Property(x => x.filters, x => {
            x.Type(NHibernateUtil.StringClob);
        });
        Property(x => x.easyFilterConfigIds, x=>{
            x.Type(NHibernateUtil.StringClob);
        });
        Property(x => x.addedDataSources, x=>{
            x.Type(NHibernateUtil.StringClob);
        });
        Property(x => x.settings, x=>{
            x.Type(NHibernateUtil.StringClob);
        });
        // serialize deserialize using nhjsontype
        Property(
            x => x.children,
            map => {
                // JsonType converts the widget list to and from JSON, and the column's SQL type is
                // set to json.
                map.Type<JsonType<List<WidgetModel>>>();
                map.Column(col => col.SqlType("json"));
            }
        );
        Property(
            x => x.dataSources,
            x => {
                x.Type(NHibernateUtil.StringClob);
            }
        );
    }

}
