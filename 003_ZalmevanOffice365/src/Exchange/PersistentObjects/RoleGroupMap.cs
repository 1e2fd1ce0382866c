/*
 * Maps the RoleGroup entity onto a relational table using NHibernate's mapping by code. The
 * constructor sets the table, declares a three-part composite key, then lists each persisted
 * property and any column length override. The static table name is public so other code can use
 * the same table.
 */
using System;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Exchange.Operations;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.Exchange.PersistentObjects
{
    public class RoleGroupMap : ClassMapping<RoleGroup>
    {
        /// <summary>
        /// Built from DevHelper.TablePrefix plus the RoleGroup type name passed through
        /// StringUtil.CamelCaseToUnderscroreCase, so renaming the entity class changes the table.
        /// </summary>
        public static string tableName = $"{DevHelper.TablePrefix}{StringUtil.CamelCaseToUnderscroreCase(typeof(RoleGroup).Name)}";

        public RoleGroupMap()
        {
            Table(tableName);

            // A row is identified only by partitionId, TenantId and Guid together, so one Guid may
            // repeat across tenants or partitions; NHibernate composite keys require the entity to
            // override Equals and GetHashCode.
            ComposedId(map =>
            {
                map.Property<long>(x => x.partitionId);
                map.Property<int>(x => x.TenantId);
                map.Property<Guid>(x => x.Guid);
            });

            
            // A length of 4001 is one past the 4000-character limit of a sized Unicode column on
            // SQL Server, where NHibernate generates an unbounded column instead; the other long
            // text fields below use the same setting.
            Property<String>(x=>x.ManagedBy, mapping =>
            {
                mapping.Length(4001);
            });
            Property<String>(x=>x.RoleAssignments, mapping =>
            {
                mapping.Length(4001);
            });
            Property<String>(x=>x.Roles, mapping =>
            {
                mapping.Length(4001);
            });
            // An empty customizer keeps NHibernate's default string length of 255.
            Property<String>(x=>x.DisplayName, mapping =>
            {
            });
            Property<String>(x=>x.ExternalDirectoryObjectId, mapping =>
            {
            });
            Property<String>(x=>x.Members, mapping =>
            {
                mapping.Length(4001);
            });
            Property<String>(x=>x.SamAccountName, mapping =>
            {
            });
            Property<String>(x=>x.Description, mapping =>
            {
                mapping.Length(4001);
            });
            Property<int>(x=>x.RoleGroupType, mapping =>
            {
            });
            Property<String>(x=>x.LinkedGroup, mapping =>
            {
            });
            Property<String>(x=>x.Capabilities, mapping =>
            {
                mapping.Length(4001);
            });
            Property<String>(x=>x.LinkedPartnerGroupId, mapping =>
            {
            });
            Property<String>(x=>x.LinkedPartnerOrganizationId, mapping =>
            {
            });
            Property<String>(x=>x.Identity, mapping =>
            {
            });
            // With no customizer, the column type follows the Boolean property.
            Property<Boolean>(x=>x.IsValid);
            Property<String>(x=>x.Item, mapping =>
            {
                mapping.Length(4001);
            });
            Property<String>(x=>x.ExchangeVersion, mapping =>
            {
                mapping.Length(4001);
            });
            Property<String>(x=>x.Name, mapping =>
            {
            });
            Property<String>(x=>x.DistinguishedName, mapping =>
            {
                mapping.Length(4001);
            });
            Property<String>(x=>x.ObjectCategory, mapping =>
            {
            });
            Property<String>(x=>x.ObjectClass, mapping =>
            {
                mapping.Length(4001);
            });
            // Local and UTC times are separate columns with no conversion between them.
            Property<DateTime>(x=>x.WhenChanged, mapping =>
            {
            });
            Property<DateTime>(x=>x.WhenCreated, mapping =>
            {
            });
            Property<DateTime>(x=>x.WhenChangedUTC, mapping =>
            {
            });
            Property<DateTime>(x=>x.WhenCreatedUTC, mapping =>
            {
            });
            Property<String>(x=>x.OrganizationId, mapping =>
            {
                mapping.Length(4001);
            });
            Property<String>(x=>x.Id, mapping =>
            {
            });
            Property<String>(x=>x.OriginatingServer, mapping =>
            {
            });
            // New RoleGroup columns must be mapped inside this constructor to be persisted.
            Property<String>(x=>x.ObjectState, mapping =>
            {
            });

        }
    }
}
