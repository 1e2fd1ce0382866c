/*
 * Maps the UserAccountManagement entity with NHibernate as a joined subclass. Its own table, named
 * from the entity name in underscore case with an ad_audit_ prefix, holds the subclass columns and
 * joins to the parent table through a five-column key. Each Property call maps one member with
 * default settings unless a length is given. CreateIndexes adds a database index on the column for
 * T_TargetSid, and runs that work through a batch tracker only while tasks are still pending.
 */
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    public class UserAccountManagementMap : JoinedSubclassMapping<UserAccountManagement>
    {
        /// <summary>
        /// This is static so that CreateIndexes uses the same table name as the mapping.
        /// </summary>
        public static string tableName = "ad_audit_" + Common.Utils.StringUtil.CamelCaseToUnderscroreCase(nameof(UserAccountManagement));
        public UserAccountManagementMap()
        {

            Table(tableName);
            
            // Rows join to the parent on TenantId, MachineId, Computer, EventID and EventRecordID
            // taken together. The key is not nullable and is unique, so each parent row has at
            // most one row here. Deleting the parent row deletes this row through the database
            // cascade.
            Key(k => { k.Columns(c1 => c1.Name(nameof(UserAccountManagement.TenantId)), c2 => c2.Name(nameof(UserAccountManagement.MachineId)), c3 => c3.Name(nameof(UserAccountManagement.Computer)), c4 => c4.Name(nameof(UserAccountManagement.EventID)), c5 => c5.Name(nameof(UserAccountManagement.EventRecordID)));   k.NotNullable(true); k.OnDelete(OnDeleteAction.Cascade); k.Unique(true); k.Update(true); });
           
        
            Property(p => p.TargetSid);
            Property(p => p.T_TargetSid);
            Property(p => p.TargetUserName);
            Property(p => p.TargetDomainName);
            Property(p => p.SubjectUserSid);
            Property(p => p.T_SubjectUserSid);
            Property(p => p.SubjectUserName);
            Property(p => p.SubjectDomainName);

            Property(p => p.T_SubjectLogonId);
            Property(p => p.PrivilegeList);
            Property(p => p.SamAccountName);
            Property(p => p.DisplayName);
            Property(p => p.T_DisplayName);
            Property(p => p.UserPrincipalName);
            Property(p => p.HomeDirectory);
            Property(p => p.T_HomeDirectory);
            Property(p => p.HomePath);
            Property(p => p.T_HomePath);
            Property(p => p.ScriptPath);
            Property(p => p.T_ScriptPath);
            Property(p => p.ProfilePath);
            Property(p => p.T_ProfilePath);
            Property(p => p.UserWorkstations);
            Property(p => p.T_UserWorkstations);
            Property(p => p.PasswordLastSet);
            Property(p => p.T_PasswordLastSet);

            Property(p => p.AccountExpires);
            Property(p => p.T_AccountExpires);
            Property(p => p.PrimaryGroupId);
            Property(p => p.T_PrimaryGroupId);
            Property(p => p.AllowedToDelegateTo); 

            Property(p => p.OldUacValue);
            Property(p => p.NewUacValue);

            // A length of 4001 is past the 4000-character bound of common Unicode string columns,
            // so NHibernate can choose an unbounded text type for these long values. Properties
            // without a length keep the default.
            Property(p => p.T_NewUacValue, mapping => { mapping.Length(4001); });
            Property(p => p.UserAccountControl);
            Property(p => p.T_UserAccountControl);

            Property(p => p.UserParameters);
            Property(p => p.T_UserParameters);
            Property(p => p.SidHistory);
            Property(p => p.T_SidHistory);
            Property(p => p.LogonHours, mapping => { mapping.Length(4001); });
            Property(p => p.T_LogonHours, mapping => {mapping.Length(4001);});

            Property(p => p.OldTargetUserName);
            Property(p => p.NewTargetUserName);
            Property(p => p.Workstation);
            Property(p => p.T_Status);
            Property(p => p.T_CallerProcessId);
            Property(p => p.CallerProcessName);
            Property(p => p.ClientProcessId);
            
            Property(p => p.BackUpFileName);
            Property(p => p.ProcessCreationTime);
            Property(p => p.DnsHostName);
            Property(p => p.ServicePrincipalNames, mapping => { mapping.Length(4001); });
            Property(p => p.ComputerAccountChange);
            Property(p => p.OpCorrelationID);
            Property(p => p.AppCorrelationID);
            
            Property(p => p.DSName);
            Property(p => p.DSType);
            Property(p => p.T_DSType);
            Property(p => p.ObjectDN);
            Property(p => p.OldObjectDN);
            Property(p => p.NewObjectDN);
            Property(p => p.ObjectGUID);
            Property(p => p.ObjectClass);
            Property(p => p.AttributeLDAPDisplayName);
            Property(p => p.AttributeSyntaxOID);
            Property(p => p.T_AttributeSyntaxOID);
            Property(p => p.NewValue,mapping => mapping.Length(4001));
            Property(p => p.T_NewValue,mapping => mapping.Length(4001));
            Property(p => p.OldValue,mapping => mapping.Length(4001));
            Property(p => p.T_OldValue,mapping => mapping.Length(4001));
            Property(p => p.OperationType);
            Property(p => p.T_OperationType);
            Property(p => p.TreeDelete);
            Property(p => p.T_TreeDelete);

            Property(p => p.ObjectPath);
            Property(p => p.T_ObjectDN);
            Property(p => p.OldObjectName);
            Property(p => p.OldObjectPath);
            Property(p => p.T_OldObjectDN);
            Property(p => p.T_ObjectClass);
            Property(p => p.T_AttributeLDAPDisplayName);

            Property(p => p.IsSaclModified);
            Property(p => p.IsDaclModified);
            Property(p => p.AclOperation);
            Property(p => p.OldAcl,mapping => mapping.Length(4001));
            Property(p => p.NewAcl,mapping => mapping.Length(4001));
            Property(p => p.IsSystemGeneratedEvent);
            Property(p => p.ObjectType);

        }
        /// <summary>
        /// Returns true when no indexing task is pending, whether that holds from the start or only
        /// after this run.
        /// </summary>
        public static bool CreateIndexes()
        {
            var dbIndexUtils = new ProductCore.Essentials.Tracking.BatchExecutionTracker("AD_DBIndex_UserAccountManagement");

            // Indexing for 'ad_audit_user_account_management'
			if(!dbIndexUtils.HasAnyPendingTask()) return true;
			


            // The index runs as a named task of the tracker. The ?? fallback passes an empty
            // column name if the conversion returns null.
            dbIndexUtils.Execute(tableName + "_t_target_sid", () => ProductCore.Persistence.DBService.CreateIndex(tableName, new System.Collections.Generic.List<string> { Common.Utils.StringUtil.CamelCaseToUnderscroreCase(nameof(UserAccountManagement.T_TargetSid)) ?? "" }));
            dbIndexUtils.Done();
            // This is checked after Done. A task still pending makes the method return false.
            var IsIndexCreationCompleted = !dbIndexUtils.HasAnyPendingTask();
            Common.Utils.Log.Info($"DBIndex Status: {IsIndexCreationCompleted}");
            return IsIndexCreationCompleted;
        }
    }
}
