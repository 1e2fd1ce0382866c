/*
 * Describes one row of a group reporting view and creates that view in the database.
 * GroupsDetailedView carries the group columns, identifies a row by tenantId and objectId, and
 * reports its view name through the map class. GroupsDetailedViewMap resolves that name once,
 * through DirectoryObject.GetTableName for the row type. CreateView then builds the view as a
 * select of every column from the table that DirectoryObject.GetTableName gives for the Graph
 * Group type. The row type and the map share only the static viewName, so GetTableName and
 * CreateView both use the name fixed when the map type is initialized.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Configurations;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using Zalmevan.ProductCore.Persistence;
using Microsoft.Graph;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Mapping;
using System;
using System.Collections.Generic;
using Table = NHibernate.Mapping.Table;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
    /// <summary>
    /// Every property is virtual, which lets NHibernate subclass the type for lazy proxies, so new
    /// properties should stay virtual too.
    /// </summary>
    public class GroupsDetailedView
    {
        public virtual int tenantId { get; set; }
        public virtual int objectType { get; set; }
        public virtual bool aad_isDeleted { get; set; }
        public virtual bool aad_isSoftDeleted { get; set; }
        public virtual Guid objectId { get; set; }
        public virtual DateTime deletionTimestamp { get; set; }
        public virtual bool dirSyncEnabled { get; set; }
        public virtual DateTime lastDirSyncTime { get; set; }
        public virtual string provisioningErrors { get; set; }
        public virtual int manager { get; set; }
        public virtual int directReports { get; set; }
        public virtual int members { get; set; }
        public virtual int memberOf { get; set; }
        public virtual bool isEmpty { get; set; }
        public virtual int externalUserCount { get; set; }
        public virtual Guid id { get; set; }
        public virtual DateTime? deletedDateTime { get; set; }
        public virtual bool? isAssignableToRole { get; set; }
        public virtual string securityIdentifier { get; set; }
        public virtual string classification { get; set; }
        public virtual DateTime createdDateTime { get; set; }
        /// <summary>
        /// The list-typed members sit beside string or long members with a Flag suffix, and nothing
        /// in this type converts between the two forms.
        /// </summary>
        public virtual List<string> creationOptions { get; set; }
        public virtual string creationOptionsFlag { get; set; }
        public virtual string description { get; set; }
        public virtual string displayName { get; set; }
        public virtual List<string> groupTypes { get; set; }
        public virtual string groupTypesFlag { get; set; }
        public virtual string mail { get; set; }
        public virtual bool mailEnabled { get; set; }
        public virtual string mailNickName { get; set; }
        public virtual DateTime? onPremisesLastSyncDateTime { get; set; }
        public virtual string onPremisesSecurityIdentifier { get; set; }
        public virtual bool? onPremisesSyncEnabled { get; set; }
        public virtual string preferredDataLocation { get; set; }
        public virtual string proxyAddresses { get; set; }
        public virtual string T_proxyAddresses { get; set; }
        public virtual DateTime renewedDateTime { get; set; }
        public virtual List<object> resourceBehaviorOptions { get; set; }
        public virtual long resourceBehaviorOptionsFlag { get; set; }
        public virtual List<string> resourceProvisioningOptions { get; set; }
        public virtual long resourceProvisioningOptionsFlag { get; set; }
        public virtual bool securityEnabled { get; set; }
        public virtual int visibilityCode { get; set; }
        public virtual List<object> onPremisesProvisioningErrors { get; set; }
        public virtual string T_onPremisesProvisioningErrors { get; set; }
        public virtual string onPremisesDomainName { get; set; }
        public virtual string onPremisesNetBiosName { get; set; }
        public virtual string onPremisesSamAccountName { get; set; }
        public virtual DateTime? expirationDateTime { get; set; }
        public virtual string membershipRule { get; set; }
        public virtual string membershipRuleProcessingState { get; set; }
        public virtual string preferredLanguage { get; set; }
        public virtual string theme { get; set; }
        public virtual bool isDeleted { get; set; }
        public virtual int ownersCount { get; set; }
        public virtual string membershipType { get; set; }

        /// <summary>
        /// A row's identity is tenantId plus objectId, and every other column is ignored, so two
        /// snapshots of the same group with different names compare equal. A null argument gives
        /// false because the null-conditional comparisons yield null, which never equals an int. An
        /// object of another type makes the cast throw InvalidCastException.
        /// </summary>
        public override bool Equals(object obj)
        {
            var that = (GroupsDetailedView)obj;
            if (that?.tenantId == tenantId
                && that?.objectId == objectId
                )
                return true;
            else
                return false;
        }

        /// <summary>
        /// Hashes the same two keys as Equals, joined with a bar, so equal rows hash alike. For
        /// tenantId 3 the hashed string is "3|" followed by the objectId in its default hyphenated
        /// form.
        /// </summary>
        public override int GetHashCode() =>
            string.Join("|",
                new List<object> { tenantId, objectId }).GetHashCode();

        /// <summary>
        /// Gives callers holding a row the same static name the map uses.
        /// </summary>
        public virtual string GetTableName()
        {
            return GroupsDetailedViewMap.viewName;
        }
    }

    public class GroupsDetailedViewMap
    {
        /// <summary>
        /// Computed once when the map type is first used, so every later read returns that first
        /// result.
        /// </summary>
        public static string viewName = DirectoryObject.GetTableName(typeof(GroupsDetailedView));

        /// <summary>
        /// Returns true once the view statement has run. Any exception is logged instead of
        /// rethrown and gives false, so callers must check the result.
        /// </summary>
        public static bool CreateView()
        {
            try
            {
                // When DBService.CheckTableExists reports the name, DropTable removes it first, so
                // the create statement does not run against an object of that name as reported by
                // the check.
                if (DBService.CheckTableExists(viewName))
                    DBService.DropTable(viewName);                                

                Log.Info($"Creating View '{viewName}'...");

                using (var session = DBService.GetSession())
                {
                    // The view is select * of the group table, so its columns follow that table as
                    // it stands when the statement runs.
                    string sqlQuery = "CREATE OR REPLACE VIEW {0} as (select * from {1})".FormatWith(viewName, DirectoryObject.GetTableName(typeof(Group)));

                    IQuery sqlQueryObject = session.CreateSQLQuery(sqlQuery);

                    // ExecuteUpdate runs the statement on the session with no transaction opened
                    // here, and the session is disposed when the using block ends.
                    sqlQueryObject.ExecuteUpdate();
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }

            return true;         
        }
    }
}
