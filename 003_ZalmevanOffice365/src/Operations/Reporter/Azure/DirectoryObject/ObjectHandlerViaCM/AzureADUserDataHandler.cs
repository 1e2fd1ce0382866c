/*
 * Writes changed Azure AD attribute values back to stored user and directory-object data. The MFA
 * handler rewrites one column with a raw SQL update keyed by tenant and object id. The deletion
 * handler stamps a deleted time on the stored object. The password-policy handler recomputes
 * expiry fields for every user of one tenant, saves selected columns and raises change tracking
 * from a before/after copy. The handlers share no state, and only the last two catch and log their
 * own failures.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.History;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.ValueTransformer;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Office365.Constants;
using Zalmevan.Office365.Util;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Extensions;
using NHibernate.Criterion;
using NHibernate.Stat;
using NHibernate.Type;
using System;
using System.Collections.Generic;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.ObjectHandlerViaCM
{
    public class AzureADUserDataHandler
    {
        /// <summary>
        /// The MFA value goes into the SQL text as an int, while tenant and object id are bound
        /// parameters. A non-numeric attributeValue makes int.Parse throw, and nothing here catches
        /// it.
        /// </summary>
        public static void PerUserMFAStatusChanges(dynamic snapshotRow, string attributeName, dynamic sourcePersistentRow)
        {
            dynamic row = snapshotRow;
            using (var session = DBService.GetSession())
            {

                string queryString = "update {0} set {1} = {2} where {3} = :tenantId and {4} = :objectId";
                object[] args = new object[5];
                args[0] = UserMap.tableName;
                args[1] = StringUtil.CamelCaseToUnderscroreCase("MFAStatus");
                args[2] = int.Parse(row.attributeValue);
                args[3] = StringUtil.CamelCaseToUnderscroreCase("tenantId");
                args[4] = StringUtil.CamelCaseToUnderscroreCase("objectId");
                queryString = string.Format(queryString, args);

                var query = session.CreateSQLQuery(queryString);
                query.SetParameter("tenantId", (object)row.tenantId);
                // The object id is converted to a string so it binds as text whatever runtime type
                // the dynamic row holds.
                query.SetParameter("objectId", (object)Convert.ToString((object)row.objectId));

                // If no row matches tenant and object id, ExecuteUpdate returns zero and no error
                // is raised.
                int rowsAffected = query.ExecuteUpdate();

            }
        }

        public static void DeletedObjectChanges(dynamic snapshotRow, string attributeName, dynamic sourcePersistentRow)

        {
         
            try
            {
                dynamic row = snapshotRow;
                // The full type name in SourcePersistent resolves the persistent model class. Its
                // short class name then selects the DirectoryObjectType used for lookup and
                // property access.
                Type sourcePersistentModelClass = ReportConfigCache.GetPersistentModelTypeForFullName(row.SourcePersistent);

                DirectoryObjectType doType = DirectoryObjectType.Parse(sourcePersistentModelClass.Name);

            var objectDetails = O365ObjectsUtil.GetObject(row.tenantId, row.objectId, doType);

            DateTime dt;
            // Nothing is written when the value is not a parsable date or the object is not
            // stored.
            if (DateTime.TryParse(row.attributeValue, out dt) && objectDetails != null)
            {
                doType.properties["deletedDateTime"].SetValue(objectDetails, dt);
                DBService.Update(objectDetails);
            }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
    }

        public static void PasswordPolicyChanges(Dictionary<String, List<dynamic>> snapshotRowToSend, Dictionary<string, dynamic> persistentRowToSend, string attributeName, string PersistentModel)
        {
            try
            {
                Log.Info("password policy update");
                int tenantId = 0;
                foreach (var persistentKey in persistentRowToSend.Keys)
                {
                    dynamic Srow = persistentRowToSend[persistentKey];
                    Type persistentType = Srow.GetType();
                    var SpropertyDescriptors = PropertyDescriptorCollectionCache.Get(persistentType);

                    // A missing tenantId descriptor falls back to "0". If no row yields a nonzero
                    // id, tenantId stays 0 and the user query below runs for tenant 0.
                    tenantId = int.Parse(SpropertyDescriptors.Find("tenantId", false)?.GetValue(Srow).ToString() ?? "0");
                    if (tenantId != 0)
                        break;
                }
                var domain = Domain.GetDefaultDomain(tenantId);

                foreach (User user in DBService.FetchDatabaseItems<User>(NHibernate.Criterion.Restrictions.Eq("tenantId", tenantId)))
                {
                    // The copy keeps the pre-change state for the change-tracking call after the
                    // save.
                    User oldUser = user.DeepCopy();
                    string domainName = user.userPrincipalName?.Substring(user.userPrincipalName.IndexOf('@') + 1);

                    user.PasswordNeverExpiresSource = (int)Data.PasswordNeverExpiresSource.No; // From Domain/Tenant

                    Domain userDomain = (domainName != null) ? Domain.GetDomain(tenantId, domainName?.ToLower()) : null;
                    // Users with no principal name, or whose domain is not found, use the tenant's
                    // default domain.
                    userDomain = userDomain ?? Domain.GetDefaultDomain(tenantId);

                    var passwordDays = userDomain.ValidityPeriod ?? 90;
                    // -1 means not computed. It stays -1 when the user's policy disables expiry or
                    // the validity period counts as unlimited.
                    user.PasswordExpired = -1;                  
                        user.noPasswordExpiry = false;
                    if (user.passwordPolicies != null && user.passwordPolicies != "None")
                    {
                        // Policies are split on ", ". Lists longer than two are logged but still
                        // scanned for DisablePasswordExpiration.
                        var p = user.passwordPolicies.Split(new string[] { ", " }, StringSplitOptions.None);
                        if (p.Length > 2)
                            Log.Error("Unhandled PasswordPolicy : " + user.passwordPolicies);

                        foreach (string policy in p)
                        {
                            if (policy == "DisablePasswordExpiration")
                                user.noPasswordExpiry = true;
                        }

                    }
                    //Calculate PasswordExpiryDate and DaysToPasswordExpiry 
                    if (!user.noPasswordExpiry)
                    {
                        // 2147483647 is int.MaxValue, which is treated as never expiring further
                        // down.
                        if (passwordDays < 2147483647)
                        {
                            user.PasswordExpiryDate = user.lastPasswordChangeDateTime.AddDays(passwordDays);
                            var passwordExpiry = Convert.ToDateTime(user.PasswordExpiryDate.Value.Date);
                            var todaysDate = Convert.ToDateTime(DateTime.UtcNow.Date);
                            // Only dates are compared, so time of day is dropped. With a 90-day
                            // period and a last change 100 days ago, DaysToPasswordExpiry is -10
                            // and PasswordExpired is 1. Expiry today gives 0 and PasswordExpired
                            // 0.
                            user.DaysToPasswordExpiry = passwordExpiry.Subtract(todaysDate).Days;
                            user.PasswordExpired = user.DaysToPasswordExpiry >= 0 ? 0 : 1;
                        }
                    }
                    else
                    {
                        user.PasswordExpiryDate = ValueTransformer.DefaultDate;
                        user.PasswordNeverExpiresSource |= (int)Data.PasswordNeverExpiresSource.UserProfile;
                    }

                    // This is reached only when the user's own policy left expiry enabled, so the
                    // source flags do not mix UserProfile and PasswordPolicy.
                    if (passwordDays >= 2147483647 && !user.noPasswordExpiry)  // Never expires
                    {
                        user.noPasswordExpiry = true;
                        user.PasswordNeverExpiresSource |= (int)Data.PasswordNeverExpiresSource.PasswordPolicy;
                        user.PasswordExpiryDate = ValueTransformer.DefaultDate;
                    }
                    user.RealPasswordNeverExpires = user.noPasswordExpiry;

                    using (var session = DBService.GetSession())
                    {
                        using (var tran = session.BeginTransaction())
                        {
                            var updateCriteria = session.CreateCriteria<User>();
                            updateCriteria.Add(NHibernate.Criterion.Restrictions.Eq("tenantId", tenantId));
                            updateCriteria.Add(NHibernate.Criterion.Restrictions.Eq("objectId", user.objectId));
                            var columnsToUpdate = "PasswordNeverExpiresSource, PasswordExpired, noPasswordExpiry, PasswordExpiryDate, DaysToPasswordExpiry, RealPasswordNeverExpires";
                            // Only the listed columns are written, for the row matching tenant and
                            // object id, in a transaction committed per user.
                            MyDBService.UpdateData(user, updateCriteria, columnsToUpdate, null);
                            tran.Commit();
                        }
                    }
                    AuditDataModule auditDataModule = AuditDataModule.office365;
                    // Tracking compares the deep copy with the recomputed user. The full entity is
                    // then updated as well.
                    ChangeTrackPuRule.TriggerChangeTrackForDeltaPersistent(new Dictionary<String, dynamic>(), oldUser, user, typeof(User), auditDataModule);

                    DBService.Update(user);
                }
            }
            catch (Exception ex)
            {
                // The try surrounds the whole user loop, so one failure skips every remaining user
                // of the tenant.
                Log.Error("Error occured in Password Policy Changes");
                Log.Exception(ex);
            }
        }
    }
}
