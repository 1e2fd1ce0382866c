/*
 * Stores one row per Teams app found in a team, for reporting through NHibernate. Transform must
 * run before saving: it copies the owning team's id and name onto the record, keeps the raw app
 * definition as JSON text and lifts four of its fields into their own columns. TeamsAppMap builds
 * the table name from a shared prefix plus the type name, and keys rows on partition, tenant, team
 * id and id, the same fields that Equals and GetHashCode compare.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;

namespace Zalmevan.Office365.MicrosoftTeam.PersistentObjects
{
    public class TeamsApp : ReportsAPI, IPartitionRecord
    {
        virtual public string groupName { get; set; }
        virtual public string version { get; set; }
        virtual public string displayName { get; set; }
        virtual public string consentedPermissionSet { get; set; }
        virtual public Dictionary<string, object> teamsAppdefinition { get; set; }
        virtual public string T_teamsAppDefinition { get; set; }
        virtual public string teamsAppId { get; set; }
        virtual public string teamsAppDefinitionId { get; set; }
        virtual public Guid GroupId { get; set; }
        virtual public string id { get; set; }
        virtual public int count { get; set; }

        /// <summary>
        /// Returns the static name computed in TeamsAppMap, so the record and its mapping name the
        /// same table.
        /// </summary>
        public virtual string GetTableName()
        {
            return TeamsAppMap.tableName;
        }

        public override void Transform(object Team, object channel)
        {
            // The first argument is cast to Teams, so any other type throws InvalidCastException;
            // its id becomes GroupId, one of the key columns.
            GroupId = ((Teams)Team).id;
            groupName = ((Teams)Team).displayName;
            consentedPermissionSet = consentedPermissionSet?.ToJsonString();
            T_teamsAppDefinition = teamsAppdefinition?.ToJsonString();
            // Round-tripping through JSON yields a plain string-keyed dictionary; the indexer
            // reads below throw KeyNotFoundException if teamsAppId, id, version or displayName is
            // absent from the definition.
            var appdef = teamsAppdefinition?.ToJsonString().DeserializeFromJson<Dictionary<string, object>>();
            teamsAppId = appdef["teamsAppId"].ToString();
            teamsAppDefinitionId = appdef["id"].ToString();
            version = appdef["version"].ToString();
            displayName = appdef["displayName"].ToString();
        }
        /// <summary>
        /// Equality uses tenant, partition, GroupId and id, matching the table key. Casting a
        /// non-TeamsApp argument throws instead of returning false.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            var tobj = (TeamsApp)obj;
            if (TenantId == tobj.TenantId && partitionId == tobj.partitionId && GroupId == tobj.GroupId && id == tobj.id)
                return true;

            return false;
        }

        public override int GetHashCode()
        {
            // The hash concatenates the same four fields used by Equals, keeping equal objects on
            // equal hashes.
            return (partitionId.ToString() + TenantId.ToString() + GroupId.ToString() + id).GetHashCode();
        }
    }

    public class TeamsAppMap : ClassMapping<TeamsApp>
    {
        /// <summary>
        /// Static, so it is computed once when the class is first used; GetTableName reads it too.
        /// </summary>
        public static string tableName = ReportsAPI.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(TeamsApp).Name);

        public TeamsAppMap()
        {
            Table(tableName);
            // Because GroupId is part of the key, the same app installed in two teams gives two
            // rows rather than one.
            ComposedId(map =>
            {
                map.Property(x => x.partitionId);
                map.Property(x => x.TenantId);
                map.Property(x => x.GroupId);
                map.Property(x => x.id);
            });
            Property(x => x.groupName);
            Property(x => x.version);
            Property(x => x.displayName);
            Property(x => x.T_teamsAppDefinition, mapping => { mapping.Length(4001); });
            Property(x => x.teamsAppId);
            Property(x => x.teamsAppDefinitionId);
            Property(x => x.consentedPermissionSet, mapping => { mapping.Length(4001); });
            Property(x => x.count);
        }
    }
}
