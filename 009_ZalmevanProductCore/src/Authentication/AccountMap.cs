/*
 * Maps the Account entity to the productcore_account table through EntityTrackingMapping, passing
 * it the flags false and true. Most properties map straight to columns. Three long text fields get
 * length 4001. Three collection fields are serialized to JSON through a custom JsonType and stored
 * in json-typed columns.
 */
using Zalmevan.ProductCore.AutomatedDataCollection.JsonCustomNhibernateType;
using Zalmevan.ProductCore.Entity.Tracking;
using NHibernate.Type;
using System;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Authentication
{
    public class AccountMap : EntityTrackingMapping<Account>
    {
        public AccountMap():base(false, true)
        {
            Table("productcore_account");
            // No generator is set, so objectId must be assigned before the account is saved. The
            // numeric id on the next line is only an ordinary column, not the key.
            Id(x => x.objectId);
            Property(x => x.id);
            Property(x => x.dataSourceTypeId);
            Property(x => x.dataSourceType);
            Property(x => x.displayName);
            Property(x => x.loginName);
            Property(x => x.isSuperAdmin);
            Property(x => x.accountStatus);            
            Property(x => x.lastLoginTime);
            Property(x => x.addedOn);
            Property(x => x.isInvited);
            Property(x => x.disabledByAccountId);
            Property(x => x.addedByAccountId);
            Property(x => x.addedByObjectId);
            Property(x => x.addedByDisplayName);
            Property(x => x.noOfLogin);
            Property(x => x.mail);
            Property(x => x.onHoldTime);
            Property(x => x.ProductId);
            Property(x => x.thumbnail, mapping => mapping.Length(4001));
            Property(x => x.sourceObjectId);
            Property(x => x.ManagerId);

            Property(x => x.DataSourceInfo, mapping => { 
                
                // JsonType serializes the dictionary from int keys to int lists as JSON. The
                // column below is declared with SQL type json to hold it.
                mapping.Type<JsonType<Dictionary<int, List<int>>>>(); ;

                mapping.Column(col => col.SqlType("json"));
            });

            Property(x => x.DelegationInfo, mapping =>
            {
                mapping.Length(4001);
            });

            Property(x => x.DelegationInfo_Old, mapping =>
            {
                mapping.Length(4001);
            });

            Property(x => x.allowedProducts, mapping =>
            {
                // allowedProducts and ProductsWithManagementAccess both store a whole int list as
                // JSON in a single column, not in a separate table.
                mapping.Type<JsonType<List<int>>>();

                mapping.Column(col => col.SqlType("json"));
            });

            Property(x => x.ProductsWithManagementAccess, mapping =>
            {
                mapping.Type<JsonType<List<int>>>();

                mapping.Column(col => col.SqlType("json"));
            });
            Property(x => x.hasGranularRole);
            Property(x => x.AdminType);
            Property(x => x.UserRoleType);



        }
    }
}
