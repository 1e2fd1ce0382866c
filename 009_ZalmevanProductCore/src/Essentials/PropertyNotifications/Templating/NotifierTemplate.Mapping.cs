/*
 * NHibernate by-code mapping for NotifierTemplate. Rows are keyed by the composite of profileId,
 * version and draftId. Most members map by convention to columns of the same name. Structured
 * members are serialized through the JsonType custom type into json or jsonb columns. Long text
 * members get an explicit length of 4001. FilterInfo is the element type of the JSON-stored
 * filterTemplates list.
 */
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Essentials.License;
using Zalmevan.ProductCore.Essentials.Notification.Config;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using NHibernate.Mapping.ByCode.Conformist;
using System.Collections.Generic;
using JsonCustomNhibernateType = Zalmevan.ProductCore.AutomatedDataCollection.JsonCustomNhibernateType;

namespace Zalmevan.ProductCore.Essentials.PropertyNotifications.Templating;

public class NotifierTemplateMap : ClassMapping<NotifierTemplate> {
    public NotifierTemplateMap() {
        // The three values together identify a row, so one profileId and version can appear once
        // per draftId.
        ComposedId(map =>
        {
            map.Property(x => x.profileId);
            map.Property(x => x.version);
            map.Property(x => x.draftId);
        });

        Property(x => x.isTemplate);
        Property(x => x.isTemporary);
        Property(x => x.profileType);
        Property(x => x.name);
        // Length 4001 replaces NHibernate's default string length of 255 for this free text; the
        // other 4001-length members follow the same rule.
        Property(x => x.description, mapping => { mapping.Length(4001); });
        Property(x => x.version);
        Property(x => x.isDefault);
        Property(x => x.isInternal);
        Property(x => x.createdBy);
        Property(x => x.creationTime);
        Property(x => x.updateTime);
        Property(x => x.draftId);
        Property(x => x.isDraft);
        Property(x => x.hasDraft);
        Property(x => x.isLatestVersion);
        Property(x => x.isVersionNeeded);
        Property(x => x.accessRule);
        Property(x => x.isPublic);
        Property(x => x.isPrivate);
        Property(x => x.isSelective);
        // Serialized to a jsonb column with the explicit name user_based_intra_role_json, mapping
        // each long key to a list of ints.
        Property(x => x.userBasedIntraRole, map => { map.Type<JsonCustomNhibernateType.JsonType<Dictionary<long, List<int>>>>(); map.Column(col => { col.Name("user_based_intra_role_json"); col.SqlType("jsonb"); }); });
        // Stored in column user_based_intra_role, next to the jsonb column of userBasedIntraRole,
        // so both forms persist per row.
        Property(x => x.userBasedIntraRoleBlob, map => map.Column("user_based_intra_role"));
        Property(x => x.grantAccessToAll);
        Property(x => x.licenseMask);
        Property(x => x.iconClassName);
        Property(x => x.color);
        Property(x => x.LicenseUsageData, map => { map.Type<JsonCustomNhibernateType.JsonType<List<FeatureDetail>>>(); map.Column(col => col.SqlType("json")); });
        // This member and draftMailTemplateId have the same Dictionary<int, int> shape and both go
        // to plain json columns.
        Property(x => x.customMailTemplateId, map => { map.Type<JsonCustomNhibernateType.JsonType<Dictionary<int, int>>>(); map.Column(col => col.SqlType("json")); });
        Property(x => x.draftMailTemplateId, map => { map.Type<JsonCustomNhibernateType.JsonType<Dictionary<int, int>>>(); map.Column(col => col.SqlType("json")); });
        Property(x => x.templateControlType);
        Property(x => x.notificationControlType);
        // The whole list of FilterInfo objects is written as one json value, not as child rows.
        Property(x => x.filterTemplates, map => { map.Type<JsonCustomNhibernateType.JsonType<List<FilterInfo>>>(); map.Column(col => col.SqlType("json")); });
        // A single ReportDetails object is stored as json rather than mapped to its own table.
        Property(x => x.customFilter, map => { map.Type<JsonCustomNhibernateType.JsonType<ReportDetails>>(); map.Column(col => col.SqlType("json")); });
        Property(x => x.easyReportFilterKey, map => { map.Length(4001); });
        Property(x => x.dynamicScope);
        Property(x => x.addedByScopeId);
        Property(x => x.label, mapping => { mapping.Length(4001); });
        Property(x => x.isActive);
        Property(x => x.onHoldReason);
        Property(x => x.parentId);
        Property(x => x.numberOfTimesUsed);
        Property(x => x.templateReportId);
        Property(x => x.policyViewId);
        Property(x => x.notificationRulesString, mapping => { mapping.Length(4001); });
        // Although named id, this is an ordinary 4001-length column; row identity comes from
        // ComposedId.
        Property(x => x.id, mapping => { mapping.Length(4001); });
        // A two-level map from int to int to bool, held in one json column.
        Property(x => x.isNotifyTypeEnabled, mapping => { mapping.Type<JsonCustomNhibernateType.JsonType<Dictionary<int, Dictionary<int, bool>>>>(); mapping.Column(col => col.SqlType("json")); });
        Property(x => x.IsNotifyEnabled);
        Property(x => x.NotifyId);
        Property(x => x.NotifyVersion);
        Property(x => x.RecipientsString);
        // Keyed by NotifyType with List<object> values, so the mapping fixes no element type for
        // the lists.
        Property(x => x.NotifyStatusAndRecipientsInfo, map => { map.Type<JsonCustomNhibernateType.JsonType<Dictionary<NotifyType, List<object>>>>(); map.Column(col => col.SqlType("json")); });
    }
}

/// <summary>
/// Serialized only as part of the filterTemplates JSON; its members are virtual like those of
/// mapped entities.
/// </summary>
public class FilterInfo
{
    public virtual bool isSelected { get; set; }
    public virtual string name { get; set; }
    public virtual QueryBuilder.QueryRule queryRule { get; set; }
}
