/*
 * Maps a read-only entity onto a database view that merges tenant records with partner customer
 * records, and builds that view. The map tells NHibernate to leave the view's schema alone, so
 * CreateView has to create the view before AllTenantsView rows can be queried. CreateView first
 * drops any table DBService finds under the view's name. It then fills the SQL with the real table
 * names of TenantInfo and PartnerCenterCustomer, and it reports failure as false instead of
 * throwing.
 */
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Entities;
using Zalmevan.Office365.PartnerCenter.PersistentObjects;
using Zalmevan.ProductCore.Entity;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence.Extensions.Paging;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Util;
using System;

namespace Zalmevan.Office365.Operations.Setup.Tenant
{
    public class AllTenantsView : IEntity
    {
        public virtual Guid Guid { get; set; }

        public virtual int Id { get; set; }

        public virtual string FriendlyName { get; set; }

        public virtual string Name { get; set; }

        public virtual int ScopeType { get; set; }

        public virtual int ScopeId { get; set; }

        /// <summary>
        /// Computed on each read by EntityExtension.Ids; the empty setter lets assignments pass
        /// with no effect.
        /// </summary>
        public virtual string Ids
        {
            get => EntityExtension.Ids(this);
            set { }
        }
    }

    public class AllTenantsViewMap : ClassMapping<AllTenantsView>
    {
        public static string viewName = $"o365_{StringUtil.CamelCaseToUnderscroreCase(nameof(AllTenantsView))}";

        public AllTenantsViewMap()
        {
            Table(viewName);
            SchemaAction(NHibernate.Mapping.ByCode.SchemaAction.None);
            // Guid is the key because the view's id column is 0 for every customer with no tenant
            // row, so id repeats while guid always comes from whichever side exists.
            Id(x => x.Guid);
            Property(x => x.Id);
            Property(x => x.FriendlyName);
            Property(x => x.Name);
        }

        public static bool CreateView()
        {
            try
            {
                if (DBService.CheckTableExists(viewName))
                    DBService.DropTable(viewName);

                Log.Info($"Creating View '{viewName}'...");
                // Only the first segment is interpolated, so {{0}} becomes a literal {0}, which
                // FormatWith fills with viewName along with {1} and {2}. The full join keeps rows
                // from either side: a customer with no matching tenant yields its customer_guid,
                // id 0, company_name and domain.
                string createViewQuery = ($"CREATE OR REPLACE VIEW {{0}} AS SELECT \r\n"
+"                        COALESCE({1}.tenantguid, {2}.customer_guid) AS guid,\r\n"
+"                        COALESCE({1}.tenant_id, 0) AS id,\r\n"
+"                        COALESCE({1}.tenant_friendly_name, {2}.company_name) AS friendly_name,\r\n"
+"                        COALESCE({1}.tenant_name, {2}.domain) AS name\r\n"
+"                        FROM {1} FULL JOIN {2} ON {1}.tenantguid = {2}.customer_guid").FormatWith(viewName, PersistentManager.NHibernatePersistentManager.GetTableName(typeof(TenantInfo)), PersistentManager.NHibernatePersistentManager.GetTableName(typeof(PartnerCenterCustomer)));
                DBService.CreateView(typeof(AllTenantsView), createViewQuery);
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return false;
        }
    }
}
