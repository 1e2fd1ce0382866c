/*
 * Represents a user row in the common-settings user table, keyed by DroidId and mapped by
 * ProductUsersMap. Besides the mapped columns, it exposes derived read-only views (Ids, Name,
 * TenantId, TenantName) whose setters discard assigned values. The static helpers open their own
 * sessions and change individual columns with raw SQL. They find rows either by the ObjectId,
 * DataSourceTypeId and DataSourceType triple or by DroidId. TryDroidIdUpdate aligns stored users
 * with accounts so that a user's DroidId equals its account's objectId, which UpdateAccountId and
 * RemoveAccountId rely on when they match by droidid.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Entities;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.AutomatedDataCollection.JsonCustomNhibernateType;
using Zalmevan.ProductCore.Entity;
using Zalmevan.ProductCore.Essentials.CommonSettings.Attributes;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Persistence;
using ZalmeVan.Essentials.Core.TableConfigurations;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Zalmevan.ProductCore.Essentials.CommonSettings.Models
{
    public class ProductUser : EssentialsParams, IEntity, ICommonDestinationTable, ITenant
    {
        public virtual string UserPrincipalName { get; set; }
        public virtual bool AccountEnabled { get; set; }
        public virtual string CompanyName { get; set; }
        public virtual string Country { get; set; }
        public virtual string City { get; set; }
        public virtual string Department { get; set; }
        public virtual string DisplayName { get; set; }
        public virtual string GivenName { get; set; }
        public virtual string JobTitle { get; set; }
        public virtual string Mail { get; set; }
        public virtual string MailNickName { get; set; }
        public virtual string Mobile { get; set; }
        public virtual string State { get; set; }
        public virtual bool HasPhoto { get; set; }
        public virtual string Photo48 { get; set; }
        public virtual string Photo96 { get; set; }
        /// <summary>
        /// Not mapped in ProductUsersMap, so it is never stored or loaded.
        /// </summary>
        public virtual object AdditionalProperties { get; set; }
        public virtual int ScopeType { get; set; }
        public virtual int ScopeId { get; set; }
        /// <summary>
        /// The value is always computed by EntityExtension.Ids, and the empty setter ignores
        /// assignments; the same pattern applies to Name and TenantId below.
        /// </summary>
        public virtual string Ids { get => EntityExtension.Ids(this); set { } }
        public virtual string Name { get => DisplayName; set { } }
        public virtual string ManagerId { get;  set; }
        public virtual string securityIdentifier { get; set; }
        public virtual string SourceObjectId { get; set; }
        public virtual bool IsDeleted { get; set; }
        /// <summary>
        /// Mirrors DataSourceTypeId, so a tenant is identified by the data source type id.
        /// </summary>
        public virtual int TenantId { get => DataSourceTypeId; set { } }
        public virtual string TenantName
        {
            get
            {
                // The cache lookup runs inside the DelegationContext.App scope, which is disposed
                // after each read. A missing cache entry or FriendlyName gives an empty string.
                using (DelegationContext.App)
                {
                    var scopeInfoCache = Caching.ScopeInfoCache.Get(DataSourceType, DataSourceTypeId);
                    return scopeInfoCache?.FriendlyName ?? "";
                }
            }
        }

        /// <summary>
        /// Still mapped as a column in ProductUsersMap. UpdateAccountId and TryDroidIdUpdate set it
        /// from the account id, and RemoveAccountId resets it to 0.
        /// </summary>
        [ExternalProperty]
        public virtual long AccountId { get; set; }

        public ProductUser()
        {
        }

        public virtual string GetMail()
        {
            var regex = @"^[a-zA-Z0-9_.+-]+@[a-zA-Z0-9-]+\.[a-zA-Z0-9-.]+$";
            if (this.Mail.IsNullOrEmpty() || !Regex.IsMatch(this.Mail, regex))
                return this.UserPrincipalName;
            return this.Mail;
        }

        /// <summary>
        /// The dataSource argument binds to the DataSourceTypeId column and dataSourceType binds to
        /// the DataSourceType column, so callers must pass them in that order.
        /// </summary>
        public static void UpdateUserProfilePicture(Guid objectId, int dataSource, int dataSourceType, bool hasPhoto, string photo48, string photo96)
        {
            ExceptionUtil.Try(() =>
            {
                using (var session = DBService.GetSession(false))
                {
                    using (var transaction = session.BeginTransaction())
                    {
                        // Only table and column names are interpolated, and they come from
                        // compile-time property names through the same underscore conversion.
                        // Renaming a property therefore changes the SQL column targeted here,
                        // while all values are bound as parameters.
                        var query = @$"
                        update {EssentialsParams.GetTableName<ProductUser>()}
                        set {StringUtil.CamelCaseToUnderscroreCase(nameof(ProductUser.HasPhoto))} = :hasPhoto,
                        {StringUtil.CamelCaseToUnderscroreCase(nameof(ProductUser.Photo48))} = :photo48,
                        {StringUtil.CamelCaseToUnderscroreCase(nameof(ProductUser.Photo96))} = :photo96
                        where {StringUtil.CamelCaseToUnderscroreCase(nameof(ProductUser.ObjectId))} = :objectId
                        and {StringUtil.CamelCaseToUnderscroreCase(nameof(ProductUser.DataSourceTypeId))} = :dataSourceTypeId
                        and {StringUtil.CamelCaseToUnderscroreCase(nameof(ProductUser.DataSourceType))} = :dataSourceType";
                        session.CreateSQLQuery(query)
                            .SetParameter("hasPhoto", hasPhoto)
                            .SetParameter("photo48", photo48)
                            .SetParameter("photo96", photo96)
                            .SetParameter("objectId", objectId)
                            .SetParameter("dataSourceTypeId", dataSource)
                            .SetParameter("dataSourceType", dataSourceType)
                            .ExecuteUpdate();
                        // The update is committed even if it matched no rows, so an unknown user
                        // changes nothing without signalling it.
                        transaction.Commit();
                    }
                }
            });
        }

        /// <summary>
        /// Stores managerId as text, which GetManager later parses as the manager's ObjectId Guid;
        /// it uses the same row lookup and argument order as UpdateUserProfilePicture.
        /// </summary>
        public static void UpdateManagerId(string managerId, Guid objectId, int dataSource, int dataSourceType)
        {
            ExceptionUtil.Try(() =>
            {
                using (var session = DBService.GetSession(false))
                {
                    using (var transaction = session.BeginTransaction())
                    {
                        var query = @$"
                        update {EssentialsParams.GetTableName<ProductUser>()}
                        set {StringUtil.CamelCaseToUnderscroreCase(nameof(ProductUser.ManagerId))} = :managerId
                        where {StringUtil.CamelCaseToUnderscroreCase(nameof(ProductUser.ObjectId))} = :objectId
                        and {StringUtil.CamelCaseToUnderscroreCase(nameof(ProductUser.DataSourceTypeId))} = :dataSourceTypeId
                        and {StringUtil.CamelCaseToUnderscroreCase(nameof(ProductUser.DataSourceType))} = :dataSourceType";
                        session.CreateSQLQuery(query)
                            .SetParameter("managerId", managerId)
                            .SetParameter("objectId", objectId)
                            .SetParameter("dataSourceTypeId", dataSource)
                            .SetParameter("dataSourceType", dataSourceType)
                            .ExecuteUpdate();
                        transaction.Commit();
                    }
                }
            });
        }
        /// <summary>
        /// Matches the row whose droidid equals account.objectId, so this takes effect only once
        /// TryDroidIdUpdate has aligned DroidId with the account. The method always returns true.
        /// </summary>
        public static bool UpdateAccountId(Authentication.Account account)
        {
            ExceptionUtil.Try(() =>
            {
                using (var session = DBService.GetSession(false))
                {
                    using (var transaction = session.BeginTransaction())
                    {
                        // Table and column names are literal here, unlike the generated names
                        // above, so they must be edited by hand if the naming changes.
                        string query = $@"
            UPDATE common_settings_product_user
            SET account_id = :accountId
            WHERE droidid = :droidId";
                        var rowsAffected = session.CreateSQLQuery(query)
                        .SetParameter("accountId", account.id)
                        .SetParameter("droidId", account.objectId);

                        rowsAffected.ExecuteUpdate();
                        transaction.Commit();
                    }
                }
            });

            return true;
        }

        /// <summary>
        /// For each fetched account, this looks up the first user whose ObjectId equals
        /// account.objectId. If that user exists with a different DroidId, the user row gets the
        /// new droidid and account_id, and then every mapping row for that ObjectId gets the same
        /// DroidId. If no user exists, one is created from the account together with its mapping
        /// row. A user whose DroidId already matches is left alone, so running this again changes
        /// nothing.
        /// </summary>
        public static void TryDroidIdUpdate()
        {
            string productUserTableName = EssentialsParams.GetTableName<ProductUser>();
            string productDataSourceMappingTableName = EssentialsParams.GetTableName<ProductDataSourceMapping>();

            var accounts = DBService.FetchDatabaseItems<Account>(null, null, 1000);

            foreach (var account in accounts)
            {
                var criteria = Restrictions.Eq("ObjectId", account.objectId);
                ExceptionUtil.Try(() =>
                {
                    var productUser = DBService.FetchDatabaseFirstItem<ProductUser>(criteria);

                    if (productUser != null && productUser.DroidId != account.objectId)
                    {
                        // The row is matched by the old DroidId read just above; the user table
                        // column is droidid, while the mapping table uses droid_id.
                        string productUserUpdateQuery = $"UPDATE {productUserTableName} SET droidid = :newDroidId, account_id = :accountId WHERE droidid = :oldDroidId";

                        // Each statement runs in its own session without BeginTransaction, and the
                        // mapping update starts only after the user update returns.
                        using (var session = DBService.GetSession(false))
                        {
                            session.CreateSQLQuery(productUserUpdateQuery)
                                .SetParameter("newDroidId", account.objectId)
                                .SetParameter("accountId", account.id)
                                .SetParameter("oldDroidId", productUser.DroidId)
                                .ExecuteUpdate();
                        }

                        // Matches on object_id alone, so mapping rows for every data source of
                        // that object move to the new DroidId.
                        string productDataSourceMappingUpdateQuery = $"UPDATE {productDataSourceMappingTableName} SET droid_id = :newDroidId WHERE object_id = :objectId";

                        using (var session = DBService.GetSession(false))
                        {
                            session.CreateSQLQuery(productDataSourceMappingUpdateQuery)
                                .SetParameter("newDroidId", account.objectId)
                                .SetParameter("objectId", productUser.ObjectId)
                                .ExecuteUpdate();
                        }

                    }
                    // Evaluated after the update branch as well, but it runs only when no user was
                    // found.
                    if (productUser == null)
                    {
                        var user = account.ConvertToProductUser();

                        DBService.Insert(user, false);

                        // The DroidId, ObjectId and data source fields come from the converted
                        // user, so the mapping points at the row inserted just above.
                        var mapping = new ProductDataSourceMapping(user.DroidId, user.ObjectId, user.DataSourceType, user.DataSourceTypeId);
                        DBService.Insert(mapping, false);

                    }
                });
            }
        }

        /// <summary>
        /// Clears the link by writing account_id 0 to the row whose droidid equals
        /// account.objectId. It uses JustTry rather than Try and always returns true.
        /// </summary>
        public static bool RemoveAccountId(Authentication.Account account)
        {
            ExceptionUtil.JustTry(() =>
            {
                using (var session = DBService.GetSession(false))
                {
                    using (var transaction = session.BeginTransaction())
                    {
                        string query = $@"
            UPDATE common_settings_product_user
            SET account_id = :accountId
            WHERE droidid = :droidId";
                        var rowsAffected = session.CreateSQLQuery(query)
                        .SetParameter("accountId", 0)
                        .SetParameter("droidId", account.objectId);

                        rowsAffected.ExecuteUpdate();
                        transaction.Commit();
                    }
                }
            });
            return true;
        }
        /// <summary>
        /// Changes only the in-memory value; nothing is saved until the entity is persisted
        /// elsewhere.
        /// </summary>
        public virtual void SetUserDataSource(int dataSourceType)
        {
            this.DataSourceType = dataSourceType;
        }
        /// <summary>
        /// Looks up by the primary id, DroidId; GetManager treats a null result as no user.
        /// </summary>
        public static ProductUser Get(Guid droidId)
        {
            return DBService.FetchDatabaseFirstItem<ProductUser>(Restrictions.Eq("DroidId", droidId));
        }

        public static ProductUser GetManager(Guid droidId)
        {
            // Returns null if the user is missing, or if ManagerId is null or not a Guid (for
            // example "abc"). Otherwise the parsed value is matched against the manager's
            // ObjectId, not its DroidId.
            string id = ProductUser.Get(droidId)?.ManagerId;
            if (!Guid.TryParse(id, out var managerObjectId))
                return null;
            return DBService.FetchDatabaseFirstItem<ProductUser>(Restrictions.Eq("ObjectId", managerObjectId));

        }

    }

    /// <summary>
    /// DroidId is the primary id. Ids, Name, TenantId, TenantName and AdditionalProperties are not
    /// mapped, so they never reach the table.
    /// </summary>
    public class ProductUsersMap : ClassMapping<ProductUser>, ITenant
    {
        public ProductUsersMap()
        {
            Table(EssentialsParams.GetTableName<ProductUser>());
            Id(x => x.DroidId);
            Property(x => x.DataSourceTypeId);
            Property(x => x.DataSourceType);
            Property(x => x.ObjectId);
            Property(x => x.UserPrincipalName);
            Property(x => x.AccountEnabled);
            Property(x => x.CompanyName);
            Property(x => x.Country);
            Property(x => x.City);
            Property(x => x.Department);
            Property(x => x.GivenName);
            Property(x => x.DisplayName);
            Property(x => x.JobTitle);
            Property(x => x.Mail);
            Property(x => x.MailNickName);
            Property(x => x.Mobile);
            Property(x => x.State);
            Property(x => x.HasPhoto);
            Property(x => x.Photo48, mapping => { mapping.Length(4001); });
            Property(x => x.Photo96, mapping => { mapping.Length(4001); });
            // Stores the dictionary as JSON in a json-typed column through JsonType, so keys and
            // lists round-trip as a whole document.
            Property(x => x.DataSourceInfo, mapping => { mapping.Type<JsonType<Dictionary<int, List<int>>>>(); mapping.Column(col => col.SqlType("json")); });
            Property(x => x.ManagerId);
            Property(x => x.securityIdentifier);
            Property(x => x.AccountId);
            Property(x => x.IsDeleted);


        }
    }
}
