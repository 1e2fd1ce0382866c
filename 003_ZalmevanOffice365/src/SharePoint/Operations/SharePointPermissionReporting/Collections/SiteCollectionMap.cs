/*
 * Maps the SiteCollection entity onto a database table through NHibernate's mapping-by-code. The
 * table name is built once from "spod_analytics" plus the entity's type name, passed through
 * CamelCaseToUnderscroreCase. siteId is the primary key. Scalar fields become ordinary columns,
 * and long strings get an explicit length. Each string set is serialized by JsonType into a column
 * whose SQL type is json.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.DataCollectionManager.SpodStatCruncher;
using Zalmevan.ProductCore.AutomatedDataCollection.JsonCustomNhibernateType;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections;

public class SiteCollectionMap : ClassMapping<SiteCollection>
{
	/// <summary>
	/// Static, so it is computed once when the type is first used. Other code can read it to refer
	/// to the same table without repeating the naming rule.
	/// </summary>
	public static string tableName = $"spod_analytics{typeof(SiteCollection).Name}".CamelCaseToUnderscroreCase();

	public SiteCollectionMap()
	{
		Table(tableName);
		// The same 4001 length is repeated on every long string column below. Changing the limit
		// means changing each occurrence.
		Property(x => x.hexPath, mapping => mapping.Length(4001));
		Property(x => x.lastUpdatedTime);
		Property(x => x.tenantId);
		Property(x => x.isOneDrive);
		Property(x => x.siteType);
		Property(x => x.sharepointIdsSiteId, mapping => mapping.Length(4001));
		Property(x => x.sharepointIdsWebId, mapping => mapping.Length(4001));
		// With the Identity generator the database assigns siteId on insert. A new SiteCollection
		// has no usable siteId until it has been saved.
		Id(x => x.siteId, map => map.Generator(NHibernate.Mapping.ByCode.Generators.Identity));
		Property(x => x.displayName, mapping => mapping.Length(4001));
		Property(x => x.name, mapping => mapping.Length(4001));
		Property(x => x.deletedState, mapping => mapping.Length(4001));
		Property(x => x.createdDateTime);

		Property(x => x.description, mapping => mapping.Length(4001));
		Property(x => x.lastModifiedDateTime);
		Property(x => x.id, mapping => mapping.Length(4001));
		Property(x => x.sharepointIdsSiteUrl, mapping => mapping.Length(4001));
		Property(x => x.sharepointIdsTenantId, mapping => mapping.Length(4001));
		Property(x => x.webUrl, mapping => mapping.Length(4001));
		Property(x => x.isDeleted);

		// These counters are plain columns. Nothing in this map derives them from the sets mapped
		// below, so the code that fills them must keep the two consistent.
		Property(x => x.siteUsersCount);
		Property(x => x.siteGroupsCount);
		Property(x => x.externalDomainsCount);
		Property(x => x.externalUsersCount);
		Property(x => x.securityGroupsCount);
		Property(x => x.groupsWithExternalUsersCount);
		Property(x => x.totalLinksWithExternalUsers);
		Property(x => x.externalAdminsCount);
		Property(x => x.externalMembersCount);
		Property(x => x.externalOwnersCount);
		Property(x => x.externalVisitorsCount);
		// This and the six mappings after it store a HashSet<string> as one json column rather
		// than a child table. The set holds no duplicates, so a value appears once in the stored
		// JSON.
		Property(x => x.linksWithExternalUsers, map =>
		{
			map.Type<JsonType<HashSet<string>>>();
			map.Column(col => col.SqlType("json"));
		});
		Property(x => x.externalUsers, map =>
		{
			map.Type<JsonType<HashSet<string>>>();
			map.Column(col => col.SqlType("json"));
		});
		Property(x => x.externalDomains, map =>
		{
			map.Type<JsonType<HashSet<string>>>();
			map.Column(col => col.SqlType("json"));
		});
		Property(x => x.siteGroupsString, map =>
		{
			map.Type<JsonType<HashSet<string>>>();
			map.Column(col => col.SqlType("json"));
		});
		Property(x => x.siteUsersString, map =>
		{
			map.Type<JsonType<HashSet<string>>>();
			map.Column(col => col.SqlType("json"));
		});
		Property(x => x.securityGroups, map =>
		{
			map.Type<JsonType<HashSet<string>>>();
			map.Column(col => col.SqlType("json"));
		});
		Property(x => x.groupsWithExternalUsers, map =>
		{
			map.Type<JsonType<HashSet<string>>>();
			map.Column(col => col.SqlType("json"));
		});
	}
}
