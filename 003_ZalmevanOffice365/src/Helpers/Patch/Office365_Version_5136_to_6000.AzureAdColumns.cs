/*
 * Database upgrade steps for the Office 365 directory data, each a static method that returns true
 * on success and logs and returns false on an exception. They rewrite stored rows, convert string
 * columns to integer codes, drop and re-add columns, and reset primary keys. Many of them wrap a
 * column type change in DBService.RebuildViewsOnTable, running the change as its callback. The
 * varbit steps depend on order: ModifyRoleFlagsColumn creates and defaults the bit-array columns
 * on the User table. SetValuesForRoleFlagColumnsAndLicenseMaskColumns then fills them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Configurations;
using Zalmevan.Office365.Helpers;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.View;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.CustomUserTypes.BitArrayCustomUserType;
using Zalmevan.ProductCore.Essentials.CustomUserTypes.GenericT;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Essentials.PropertyNotifications;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using System.Text;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Dialect;
using NHibernate.Type;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.Office365.Exchange.PersistentObjects;
using Zalmevan.Office365.Exchange.Data;

namespace Zalmevan.Office365.Helpers.Patch
{
    public partial class Office365_Version_5136_to_6000
    {
        public static bool NotificationInfoObjectIdUpdateDevPatch()
        {
            try
            {
                // Every NotificationInfo with infoId above zero is loaded, whatever its content.
                List<NotificationInfo> notificationInfos = DBService.FetchDatabaseItems<NotificationInfo>(Restrictions.Gt("infoId", 0L)).ToList<NotificationInfo>();
                // The loaded objects go back unchanged, so each row is rewritten through the
                // persistence layer and not by a SQL statement.
                DBService.BulkInsertOrUpdate<NotificationInfo>(notificationInfos, true);
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, null, true, Array.Empty<object>());
                return false;
            }
        }

        public static bool DEVPatchCategoryUpdationForDPM()
        {
            try
            {
                // Each metadata row is visited once, and Update runs for every row, even when its
                // category is left as it is.
                foreach (DynamicTableMetaDataInfo dynamicTableMetaDataInfo in DBService.FetchDatabaseItems<DynamicTableMetaDataInfo>(null, null, 1000))
                {
                    // Only REPORT, DATABASE and CHILD_TABLE are remapped; any other category keeps
                    // its value. After one run none of the three source values remain, so a second
                    // run changes nothing.
                    switch (dynamicTableMetaDataInfo.dynamicPersistentModelCategory)
                    {
                        case DynamicPersistentModelCategory.REPORT:
                            dynamicTableMetaDataInfo.dynamicPersistentModelCategory = DynamicPersistentModelCategory.REPORT_INHERIT_DATABASE;
                            break;
                        case DynamicPersistentModelCategory.DATABASE:
                            dynamicTableMetaDataInfo.dynamicPersistentModelCategory = DynamicPersistentModelCategory.DATABASE_INHERIT_DATABASE;
                            break;
                        case DynamicPersistentModelCategory.CHILD_TABLE:
                            // A CHILD_TABLE row becomes CHILD_TABLE_HISTORIC when at least one
                            // PersistentModelRelation points at its persistentModel. Otherwise it
                            // becomes AUDIT_TABLE.
                            if (DBService.FetchDatabaseFirstItem<PersistentModelRelation>(Restrictions.Eq("persistentModel",
                                    dynamicTableMetaDataInfo.persistentModel), null) != null)
                                dynamicTableMetaDataInfo.dynamicPersistentModelCategory =
                                    DynamicPersistentModelCategory.CHILD_TABLE_HISTORIC;
                            else
                                dynamicTableMetaDataInfo.dynamicPersistentModelCategory =
                                    DynamicPersistentModelCategory.AUDIT_TABLE;
                            break;
                    }
                    DBService.Update(dynamicTableMetaDataInfo, true);
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, null, true, Array.Empty<object>());
                return false;
            }
        }

        public static bool TriggeringViewsForGraph()
        {
            try
            {
                // The five views are created in this fixed order; the first one that throws stops
                // the rest, and the method returns false.
                AzureApplicationOwnerViewMap.CreateView();
                AzureApplicationRolesandScopesViewMap.CreateView();
                UserSponsorRelationshipViewMap.CreateView();
                UserMFADetailedViewMap.CreateView(-1L, -1L);
                UserOwnershipViewMap.CreateView();
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, null, true, Array.Empty<object>());
                return false;
            }
        }

        public static bool UpdateAzureADObjectColumns()
        {
            try
            {
                // The sku table is reworked only while the old object_id column still exists, so
                // once the rename has been done this block is skipped on later runs.
                bool columnExists =
                    DbPatchHelper.CheckColumnExists("office365_do_subscribed_sku", "object_id");
                if (columnExists)
                {
                    // The existing sku_object_id must go before the rename, or renaming object_id
                    // to that name would collide with it.
                    DbPatchHelper.DropColumn(typeof(SubscribedSku), "sku_object_id");
                    DbPatchHelper.RenameColumnName(typeof(SubscribedSku), "object_id", "sku_object_id");
                    // The new key is the underscore forms of partitionId, tenantId, skuObjectId
                    // and SkuId, so it now uses the renamed column.
                    DbPatchHelper.UpdatePrimaryKey(DirectoryObject.GetTableName(typeof(SubscribedSku)), new List<string>()
                        {
                            StringUtil.CamelCaseToUnderscroreCase("partitionId"), StringUtil.CamelCaseToUnderscroreCase("tenantId"),
                            StringUtil.CamelCaseToUnderscroreCase("skuObjectId"), StringUtil.CamelCaseToUnderscroreCase("SkuId")
                        }, false);
                }

                if (DbPatchHelper.CheckColumnExists("office365_do_directory_role_member", "is_deleted"))
                {
                    using (var session = DBService.GetSession())
                    {
                        // The statement has no WHERE clause, so every row in the role member table
                        // has isDeleted set to false.
                        string updateQuery = $"update {DirectoryRoleMemberMap.tableName} set {StringUtil.CamelCaseToUnderscroreCase("isDeleted")} = false ";
                        session.CreateSQLQuery(updateQuery).ExecuteUpdate();
                    }
                }

                if (DbPatchHelper.CheckColumnExists(DirectoryLinkMap.tableName,
                        StringUtil.CamelCaseToUnderscroreCase("isDisabledUser")))
                {
                    using (var session = DBService.GetSession())
                    {

                        // All rows of the directory link table get the three flags cleared
                        // together. The check above only tests isDisabledUser, so the other two
                        // columns must also exist for the statement to succeed.
                        string updateQuery =
                            $"update {DirectoryLinkMap.tableName} set {StringUtil.CamelCaseToUnderscroreCase("isDisabledUser")} = false, {StringUtil.CamelCaseToUnderscroreCase("isLinkedPropertyStale")} = false, {StringUtil.CamelCaseToUnderscroreCase("isUserStatusUpdated")} = false";
                        int updatedCount = session.CreateSQLQuery(updateQuery).ExecuteUpdate();
                    }

                    
                }
                // This inner try means a failure while converting user_type is logged but does not
                // change the result: the method still returns true.
                try
                {
                    // The strings are turned into the codes '0', '1' and '2' before the column
                    // type changes, so the later change to int only meets numeric text. Example:
                    // 'Guest' becomes '2'. A CASE without ELSE sets any other existing value to
                    // NULL.
                    using (var session = DBService.GetSession())
                    {
                        // SQL update query
                        string updateQuery = @"UPDATE " + UserMap.tableName + @"
                        SET 
                            user_type = 
                                CASE 
                                    WHEN user_type IS NULL THEN '0'
                                    WHEN user_type = 'Member' THEN '1'
                                    WHEN user_type = 'Guest' THEN '2'
                                END";

                        int updatedCount = session.CreateSQLQuery(updateQuery).ExecuteUpdate();
                    }

                    var types = new List<Type> { typeof(User) };


                    // Keys are property names in camel case, and the values are the target SQL
                    // types handed to UpdateColumnType.
                    var columnNameAndType = new Dictionary<string, string>
                    {
                        { "userType", "int" },
                        { "groupAssignmentDetails", "text" }
                    };

                    // The type change runs as the callback of RebuildViewsOnTable, so the views
                    // built on the User table are handled around the ALTER.
                    DBService.RebuildViewsOnTable(types, () =>
                    {
                        DbPatchHelper.UpdateColumnType(typeof(User), columnNameAndType);
                    });
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, null, true, Array.Empty<object>());
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, null, true, Array.Empty<object>());
                return false;
            }
        }
        
        public static bool ModifyColumnsInAzureApplication()
        {
            try
            {
                // All rows are deleted first. With the table empty, the later change to int does
                // not have to cast any existing credential value, and the data has to be collected
                // again afterwards.
                DBService.DeleteTableData(typeof(AzureApplication));
                var types = new List<Type> { typeof(AzureApplication) };
                DBService.RebuildViewsOnTable(types, () =>
                {
                    // These four columns are dropped inside the same callback as the type change,
                    // so the views are rebuilt only once for both.
                    DbPatchHelper.DropColumn(typeof(AzureApplication), "oauth2allow_url_path_matching");
                    DbPatchHelper.DropColumn(typeof(AzureApplication), "public_client");
                    DbPatchHelper.DropColumn(typeof(AzureApplication), "oauth2permissions");
                    DbPatchHelper.DropColumn(typeof(AzureApplication), "record_consent_conditions");
                    var columnNameAndType = new Dictionary<string, string>
                    {
                        { "keyCredentials", "int" },
                        { "passwordCredentials", "int" }
                    };
                    DbPatchHelper.UpdateColumnType(typeof(AzureApplication), columnNameAndType);
                });
            }
            catch (Exception ex)
            {
                Log.Exception(ex, null, true, Array.Empty<object>());
                return false;
            }
            return true;
        }

        public static bool ModifyColumnsInServicePrincipal()
        {
            try
            {
                // Same pattern as the AzureApplication step: empty the table, then drop error_url
                // and retype three columns inside one view rebuild.
                DBService.DeleteTableData(typeof(ServicePrincipal));
                var types = new List<Type> { typeof(ServicePrincipal) };
                DBService.RebuildViewsOnTable(types, () =>
                {
                    DbPatchHelper.DropColumn(typeof(ServicePrincipal), "error_url");
                    var columnNameAndType = new Dictionary<string, string>
                    {
                        { "keyCredentials", "int" },
                        { "passwordCredentials", "int" },
                        { "appRoleAssignedTo", "int" }
                    };
                    DbPatchHelper.UpdateColumnType(typeof(ServicePrincipal), columnNameAndType);
                });
            }
            catch (Exception ex)
            {
                Log.Exception(ex, null, true, Array.Empty<object>());
                return false;
            }
            return true;
        }

        public static bool UpdateMailboxAutoReplyExternalAudienceEnum()
        {
            // Both auto-reply steps use the same generic conversion on one table, each for its own
            // column and enum.
            return UpdateStringToEnumValue<ExternalAudienceEnum>(MailboxMessageConfigurationMap.tableName, typeof(MailboxMessageConfiguration), "external_audience");
        }

        public static bool UpdateMailboxAutoReplyAutoReplyStateEnum()
        {
            return UpdateStringToEnumValue<AutoReplyStateEnum>(MailboxMessageConfigurationMap.tableName, typeof(MailboxMessageConfiguration), "auto_reply_state");
        }

        /// <summary>
        /// Converts a text column that holds enum member names into integer codes, then changes the
        /// column type to int. classMapName is used as the SQL table name and className as the
        /// mapped type for the rebuild.
        /// </summary>
        public static bool UpdateStringToEnumValue<TEnum>(string classMapName, Type className, string columnName) where TEnum : Enum
        {
            try
            {
                using (var session = DBService.GetSession())
                {
                    // One WHEN line is built for each member of TEnum. For a member named X with
                    // value 2, the builder adds WHEN col = 'X' THEN '2'.
                    IEnumerable<TEnum> enumValues = Enum.GetValues(typeof(TEnum)).Cast<TEnum>();
                    StringBuilder builder = new StringBuilder();

                    foreach (TEnum enumValue in enumValues)
                    {
                        builder.AppendLine($"WHEN {columnName} = '{enumValue}' THEN '{Convert.ToInt32(enumValue)}'");
                    }

                    // Branch order matters. NULL becomes '0'. Values that already match the
                    // PostgreSQL regex for digits only are kept, so a rerun leaves converted rows
                    // alone. Known names map to their code, and anything else falls to '0'.
                    string updateQuery = $@"UPDATE {classMapName}
                    SET {columnName} = 
                    CASE 
                        WHEN {columnName} IS NULL THEN '0'
                        WHEN CAST({columnName} AS TEXT) ~ '^[0-9]+$' THEN {columnName}
                        {builder}
                        ELSE '0'
                    END";

                    int updatedCount = session.CreateSQLQuery(updateQuery).ExecuteUpdate();
                }

                // The type change happens only after the session used for the UPDATE is disposed.
                // If the UPDATE throws, the type is never changed.
                var types = new List<Type> { className };
                var columnNameAndType = new Dictionary<string, string>
                {
                    { columnName, "int" }
                };

                DBService.RebuildViewsOnTable(types, () =>
                {
                    DbPatchHelper.UpdateColumnType(className, columnNameAndType);
                });


            }
            catch (Exception ex)
            {
                Log.Exception(ex, null, true, Array.Empty<object>());
                return false;
            }
            // This returns true only when both the update and the type change completed.
            return true;
        }

        public static bool UpdatePrimaryKeys()
        {
            // A failed key update clears this flag but does not stop the loop, so every table is
            // still attempted.
            bool isSuccess = true;
            try
            {
                // All four tables lose partition_id. Only the first three get tenant_id and
                // object_id as their key.
                List<Type> classNamesWithComplexKey = new List<Type>() { typeof(ServicePrincipal), typeof(AzureApplication), typeof(DirectoryRole), typeof(DirectoryRoleMember) };
                List<string> newkeys = new List<string>() { "tenant_id", "object_id" };

                foreach (Type className in classNamesWithComplexKey)
                {
                    // The existence check lets a rerun skip tables whose partition_id is already
                    // gone.
                    if (DbPatchHelper.CheckColumnExists(DirectoryObject.GetTableName(className), "partition_id"))
                        DbPatchHelper.DropColumn(className, "partition_id");

                    if (className != typeof(DirectoryRoleMember))
                    {
                        if (!TryUpdatePrimaryKeyWithRetry(DirectoryObject.GetTableName(className), newkeys))
                        {
                            isSuccess = false;
                        }
                    }
                }

                // DirectoryRoleMember gets a three-column key made from the underscore forms of
                // tenantId, roleId and memberId.
                List<string> keysWithThreeColumns = new List<string>() { StringUtil.CamelCaseToUnderscroreCase("tenantId"), StringUtil.CamelCaseToUnderscroreCase("roleId"), StringUtil.CamelCaseToUnderscroreCase("memberId") };
                if (!TryUpdatePrimaryKeyWithRetry(DirectoryObject.GetTableName(typeof(DirectoryRoleMember)), keysWithThreeColumns))
                {
                    isSuccess = false;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, null, true, Array.Empty<object>());
                return false;
            }
            return isSuccess;
        }

        /// <summary>
        /// Tries the key change once. If it fails, duplicate rows over the key columns are removed
        /// and the change is tried one more time. If the removal reports failure, no retry happens
        /// and false is returned.
        /// </summary>
        private static bool TryUpdatePrimaryKeyWithRetry(string tableName, List<string> columnNames)
        {
            if (DbPatchHelper.UpdatePrimaryKey(tableName, columnNames))
                return true;
            else if (DBService.RemoveDuplicates(tableName, columnNames))
                return DbPatchHelper.UpdatePrimaryKey(tableName, columnNames);
            else
                return false;
        }


        private static bool UpdateReportColumnsForGraph()
        {
            try
            {
               
                Log.Info("Cleaning up updated reports...");
                // These report ids have their cached profiled attributes cleared with the third
                // argument true. The two lists after them are cleared with it false.
                List<int> reportIdsToClear =
                    new List<int>() { 161, 162, 166, 1021, 1022, 60058, 60110, 1001, 1002, 1003, 1004, 1005, 1006, 1007, 1008, 1009, 1010, 1013, 1015, 1016, 1019, 1020, 1021, 201 };
                ProfiledReportAttributesCache.Clear(reportIdsToClear, ProfiledAttributesConfigTypes.REPORT, true);
                ProfiledReportAttributesCache.Clear(new List<int> { 10, 11 }, ProfiledAttributesConfigTypes.REPORT, false);
                ProfiledReportAttributesCache.Clear(new List<int> { 1, 24, 24104, 60103 }, ProfiledAttributesConfigTypes.REPORT, false);
            }
            catch (Exception ex)
            {
                // Besides the log entry, the error message is recorded as an app event whose name
                // is the patchId followed by a fixed suffix.
                Tracker.UpdateAppEvent(patchId + "-UpdateReportColumns-Err", ex.Message);
                Log.Exception(ex, null, true, Array.Empty<object>());
                return false;
            }
            return true;
        }

        public static bool ModifyRoleFlagsColumn()
        {
            try
            {
                bool isRoleFlagDropped = false;
                bool isManagementRoleFlagDropped = false;
                bool isNonManagementRoleFlagDropped = false;
                bool isLicenseMaskDropped = false;
                bool isSuspendedLicenseMaskDropped = false;
                bool isDisabledLicenseMaskDropped = false;


                // Views that depend on the User table are dropped first, since the column drops
                // below would otherwise be blocked by them.
                DBService.DropDependentViewsOnTable(UserMap.tableName);

                // Each drop result is kept so the logs can say which columns went away. The result
                // returned at the end checks only roleFlags and licenseMask.
                isRoleFlagDropped = DbPatchHelper.DropColumn(typeof(User), StringUtil.CamelCaseToUnderscroreCase("roleFlags"));
                isManagementRoleFlagDropped = DbPatchHelper.DropColumn(typeof(User), StringUtil.CamelCaseToUnderscroreCase("managementRoleFlags"));
                isNonManagementRoleFlagDropped = DbPatchHelper.DropColumn(typeof(User), StringUtil.CamelCaseToUnderscroreCase("nonManagementRoleFlags"));

                isLicenseMaskDropped = DbPatchHelper.DropColumn(typeof(User), StringUtil.CamelCaseToUnderscroreCase("licenseMask"));
                isSuspendedLicenseMaskDropped = DbPatchHelper.DropColumn(typeof(User), StringUtil.CamelCaseToUnderscroreCase("suspendedLicenseMask"));
                isDisabledLicenseMaskDropped = DbPatchHelper.DropColumn(typeof(User), StringUtil.CamelCaseToUnderscroreCase("disabledLicenseMask"));

                if (isRoleFlagDropped && isManagementRoleFlagDropped && isNonManagementRoleFlagDropped)
                {
                    Log.Info("Dropped roleflags, mgmtRoleFlags and nonMgmtRoleFlags");
                }
                else
                {
                    Log.Info($"roleFlags dropped = {isRoleFlagDropped}, mgmtRoleFlags={isManagementRoleFlagDropped}, nonMgmtRoleFlags={isNonManagementRoleFlagDropped}");
                }

                if(isLicenseMaskDropped)
                {
                    Log.Info("Dropped licenseMask");
                } else
                {
                    Log.Info("Drop failed - did not drop licenseMask");
                }

                string userTableName = (DirectoryObject.GetTableName(typeof(User)));

                // The six columns are re-added as PostgreSQL varbit. If a drop above did not take
                // effect, adding the same name raises an error, and the catch returns false.
                string query1 = $"ALTER TABLE {userTableName} ADD COLUMN {StringUtil.CamelCaseToUnderscroreCase("roleFlags")} varbit";
                DBService.GetSession().CreateSQLQuery(query1).ExecuteUpdate();
                string query2 = $"ALTER TABLE {userTableName} ADD COLUMN {StringUtil.CamelCaseToUnderscroreCase("managementRoleFlags")} varbit";
                DBService.GetSession().CreateSQLQuery(query2).ExecuteUpdate();
                string query3 = $"ALTER TABLE {userTableName} ADD COLUMN {StringUtil.CamelCaseToUnderscroreCase("nonManagementRoleFlags")} varbit";
                DBService.GetSession().CreateSQLQuery(query3).ExecuteUpdate();

                string query4 = $"ALTER TABLE {userTableName} ADD COLUMN {StringUtil.CamelCaseToUnderscroreCase("licenseMask")} varbit";
                DBService.GetSession().CreateSQLQuery(query4).ExecuteUpdate();

                string query5 = $"ALTER TABLE {userTableName} ADD COLUMN {StringUtil.CamelCaseToUnderscroreCase("suspendedLicenseMask")} varbit";
                DBService.GetSession().CreateSQLQuery(query5).ExecuteUpdate();

                string query6 = $"ALTER TABLE {userTableName} ADD COLUMN {StringUtil.CamelCaseToUnderscroreCase("disabledLicenseMask")} varbit";
                DBService.GetSession().CreateSQLQuery(query6).ExecuteUpdate();

                // The number of directory role templates read from the config file sets the bit
                // length for the role flag arrays.
                List<DirectoryRoleTemplatesInfo> directoryTemplateList = Plugin.Office365.ReadConfigFile<List<DirectoryRoleTemplatesInfo>>("DirectoryRoleTemplates.config", assemblyPackagingMode: false);

                // The length is registered first and Initialize is called next, so the read on the
                // next line returns the updated value. The license length is only read, never set
                // here.
                BitArrayLength.SetBitArrayLengthsByColumnName(typeof(BitArrayDynamic<DirectoryRoleTemplatesInfo>).AssemblyQualifiedName, directoryTemplateList.Count());
                BitArrayLength.Initialize();
                int totalDirectoryRole = BitArrayLength.GetBitArrayLength(typeof(BitArrayDynamic<DirectoryRoleTemplatesInfo>).AssemblyQualifiedName);
                int totalLicense = BitArrayLength.GetBitArrayLength(typeof(BitArrayDynamic<LicenseHoldingType>).AssemblyQualifiedName);

                // The three role columns get a default bit array of the role length. The three
                // license columns get one of the license length.
                SetDefaultBitArray(StringUtil.CamelCaseToUnderscroreCase("roleFlags"), typeof(User), totalDirectoryRole, DirectoryObject.GetTableName(typeof(User)));
                SetDefaultBitArray(StringUtil.CamelCaseToUnderscroreCase("managementRoleFlags"), typeof(User), totalDirectoryRole, DirectoryObject.GetTableName(typeof(User)));
                SetDefaultBitArray(StringUtil.CamelCaseToUnderscroreCase("nonManagementRoleFlags"), typeof(User), totalDirectoryRole, DirectoryObject.GetTableName(typeof(User)));

                SetDefaultBitArray(StringUtil.CamelCaseToUnderscroreCase("licenseMask"), typeof(User), totalLicense, DirectoryObject.GetTableName(typeof(User)));
                SetDefaultBitArray(StringUtil.CamelCaseToUnderscroreCase("disabledLicenseMask"), typeof(User), totalLicense, DirectoryObject.GetTableName(typeof(User)));
                SetDefaultBitArray(StringUtil.CamelCaseToUnderscroreCase("suspendedLicenseMask"), typeof(User), totalLicense, DirectoryObject.GetTableName(typeof(User)));

                // Columns are added and defaulted before this check, so a false result can still
                // leave them in place.
                if (!isRoleFlagDropped || !isLicenseMaskDropped)
                {
                    Log.Info("Did not drop roleflags, mgmtRoleFlags and nonMgmtRoleFlags");
                    Log.Info("Varbit Patch failed");
                    return false;
                } else
                {
                    Log.Info("Varbit Patch success");
                    return true;
                }
                    
                
            }
            catch(Exception e)
            {
                Log.Exception(e, null, true, Array.Empty<object>());
                Log.Info("Varbit Patch failed");
                return false;
            }


        }

        public static bool SetValuesForRoleFlagColumnsAndLicenseMaskColumns()
        {
            // Both setters always run, because each result is stored before they are combined. So
            // the license masks are set even when the role flags fail.
            bool isRoleFlagSuccess = SetValuesForRoleFlagColumns();
            bool isLicenseMaskSuccess = SetValuesForLicenseMaskColumns();

            return isRoleFlagSuccess && isLicenseMaskSuccess;
        }
    }
}
