/*
 * Maps the ADUsers entity to a database table through NHibernate's by-code ClassMapping, and
 * creates a lowercase index on that table's name column. The constructor keys rows by tenant plus
 * object GUID and maps each persisted property. Most properties take NHibernate's conventions.
 * Long text properties get an explicit length of 4001, and several multi-valued or free-form
 * properties are stored as character large objects. CreateIndexes is a separate static step that
 * runs its index task through a BatchExecutionTracker and returns true when the tracker reports
 * nothing pending.
 */
using System;
using System.Collections.Generic;
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Mapping;
using NHibernate.Cfg;

using NHibernate.Mapping.ByCode.Impl;
using NHibernate.Mapping.ByCode;
using NHibernate.Cfg.MappingSchema;
using NHibernate;
using NHibernate.Hql.Ast;

using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Tracking;
namespace Zalmevan.ActiveDirectory.AD.PersistentObject
{
    public class ActiveDirectoryUserMap : ClassMapping<ADUsers>
    {
        /// <summary>
        /// Computed once, when the type is initialised, from the entity type. The constructor's
        /// Table call and every index statement in CreateIndexes read this same field, so the
        /// mapping and the index point at the same table.
        /// </summary>
        public static String tableName = ADDirectoryObject.GetTableName(typeof(ADUsers));
        /// <summary>
        /// NHibernate builds an instance of this class while it compiles the mapping. Each call
        /// below only records how a member maps; no database work happens here.
        /// </summary>
        public ActiveDirectoryUserMap()
        { //Combination Key of TenantId and GUID
            Table(tableName);
            // Neither part is unique on its own: the same ObjectGuid may exist under different
            // TenantId values, and lookups by id need both values.
            ComposedId(map =>
            {
                map.Property(p => p.TenantId);
                map.Property(p => p.ObjectGuid);
            });

            // Properties with no customiser take their column name and type from NHibernate's
            // defaults for the property's CLR type. For strings, that means the default length
            // unless one is given.
            Property(p => p.ParentId);
            // Distinguished-name style values such as OU paths can exceed the default string
            // length, so an explicit length of 4001 is passed to schema generation for this and
            // the other long text columns.
            Property(p => p.OU, m => m.Length(4001));
            Property(p => p.OUParent, m => m.Length(4001));
            Property(p => p.ObjectClass);
            Property(x => x.Description, mapping => mapping.Length(4001));
            Property(p => p.AdsPath, mapping => mapping.Length(4001));
            Property(p => p.SamAccountName, mapping => mapping.Length(4001));
            Property(p => p.PrimaryGroupid);
            Property(p => p.AdminCount);
            Property(p => p.Mail);
            // Mapped with no type override, so the stored column type follows whatever CLR type
            // LogonHours has on the entity.
            Property(p => p.LogonHours);
            Property(p => p.LastlogonTimestamp);
            Property(p => p.TelephoneNumber);
            Property(p => p.AccountLockedOut);
            Property(p => p.AccountDisabled);
            Property(p => p.PasswordExpired);
            Property(p => p.Cn, mapping => mapping.Length(4001));
            Property(p => p.Url, mapping => mapping.Length(4001));
            Property(p => p.WwwHomepage);
            Property(p => p.PhysicalDeliveryOfficeName);
            Property(p => p.DisplayName, mapping => mapping.Length(4001));
            Property(p => p.Sn);
            Property(p => p.GivenName);
            Property(p => p.Initials);
            Property(p => p.StreetAddress);
            Property(p => p.PostOfficeBox);
            Property(p => p.l);
            Property(p => p.PostalCode);
            Property(p => p.C);
            Property(p => p.St);
            Property(p => p.TrustedToAuthForDelegation);
            Property(p => p.DontReqPreAuth);
            Property(p => p.UseDesKeyOnly);
            Property(p => p.NotDelegated);
            Property(p => p.TrustedForDelegation);
            Property(p => p.SmartCardRequired);
            Property(p => p.mnsLogonAccount);
            Property(p => p.DontExpirePassword);
            Property(p => p.ServerTrustAccount);
            Property(p => p.WorkstationTrustAccount);
            Property(p => p.InterDomainTrustAccount);
            Property(p => p.NormalAccount);
            Property(p => p.TempDuplicateAccount);
            Property(p => p.EncryptedTextPasswordAllowed);
            Property(p => p.PasswdCantChange);
            Property(p => p.PasswDnotReqd);
            Property(p => p.HomeDirRequired);
            Property(p => p.Script);
            Property(p => p.UserPrincipalName);
            Property(p => p.PartialSecretsAccount);
            Property(p => p.LockoutTime);
            Property(p => p.AccountExpires);
            // StringClob stores the value as a character large object instead of a sized string
            // column. Any length limit then comes from the database's large-object type, not from
            // this mapping.
            Property(p => p.UserWorkstations, map => map.Type(NHibernateUtil.StringClob));
            Property(p => p.PwdLastset);
            Property(p => p.ScriptPath);
            Property(p => p.ProfilePath, mapping => mapping.Length(4001));
            Property(p => p.HomeDirectory);
            Property(p => p.DirectReports, mapping => mapping.Length(4001));
            Property(p => p.DirectReportsCount);
            Property(p => p.Manager);
            Property(p => p.Company);
            Property(p => p.Department);
            Property(p => p.Title);
            Property(p => p.Info);
            Property(p => p.IpPhone);
            Property(p => p.FacsimileTelephoneNumber);
            // The Other* phone, pager and fax properties below also use StringClob, as
            // multi-valued text columns. Mobile, Pager and HomePhone keep the default string
            // mapping.
            Property(p => p.OtherMobile, map => map.Type(NHibernateUtil.StringClob));
            Property(p => p.Pager);
            Property(p => p.HomePhone);
            Property(p => p.WhenCreated);
            Property(p => p.OtherTelephone, map => map.Type(NHibernateUtil.StringClob));
            Property(p => p.OtherHomePhone, map => map.Type(NHibernateUtil.StringClob));
            Property(p => p.OtherPager, map => map.Type(NHibernateUtil.StringClob));
            // The decoded logon-hours text is persisted as a large object next to the raw
            // LogonHours value mapped above, so both forms are stored.
            Property(p => p.decodeStrLogonHours, map => map.Type(NHibernateUtil.StringClob));
            Property(p => p.Mobile);
            Property(p => p.OtherFacsimileTelephoneNumber, map => map.Type(NHibernateUtil.StringClob));
            Property(p => p.OtherIpPhone, map => map.Type(NHibernateUtil.StringClob));
            Property(p => p.ThumbnailPhoto);
            Property(p => p.MiddleName);
            Property(p => p.HomeDrive);
            Property(p => p.UserAccountControl);
            Property(p => p.ObjectSid);
            Property(p => p.UserParameters, map => map.Type(NHibernateUtil.StringClob));
            Property(p => p.CtxWfHomeDir);
            Property(p => p.CtxWfHomeDirDrive);
            Property(p => p.CtxInitialProgram);
            Property(p => p.CtxWfProfilePath);
            Property(p => p.CtxShadow);
            Property(p => p.CtxWorkDirectory);
            Property(p => p.CtxCallbackNumber);
            Property(p => p.CtxCfgPresent);
            // Each F1msk property is mapped as its own column. Any derivation of them from
            // CtxCfgFlags1 must happen before the entity is saved, because this mapping only
            // persists the stored values.
            Property(p => p.CtxCfgFlags1);
            Property(p => p.CtxCallBack);
            Property(p => p.CtxKeyboardLayout);
            Property(p => p.CtxMinEncryptionLevel);
            Property(p => p.CtxNwLogonServer);
            Property(p => p.CtxMaxDisconnectionTime);
            Property(p => p.CtxMaxIdleTime);
            Property(p => p.CtxMaxConnectionTime);
            Property(p => p.F1mskInheritcallback);
            Property(p => p.F1mskInheritcallbacknumber);
            Property(p => p.F1mskInheritshadow);
            Property(p => p.F1mskInheritmaxsessiontime);
            Property(p => p.F1mskInheritmaxdisconnectiontime);
            Property(p => p.F1mskInheritmaxidletime);
            Property(p => p.F1mskInheritautoclient);
            Property(p => p.F1mskInheritsecurity);
            Property(p => p.F1mskPromptforpassword);
            Property(p => p.F1mskResetbroken);
            Property(p => p.F1mskReconnectsame);
            Property(p => p.F1mskLogondisabled);
            Property(p => p.F1mskAutoclientdrives);
            Property(p => p.F1mskAutoclientlpts);
            Property(p => p.F1mskForceclientlptdef);
            Property(p => p.F1mskDisableencryption);
            Property(p => p.F1mskHomeDirectorymaproot);
            Property(p => p.F1mskUsedefaultgina);
            Property(p => p.F1mskDisablecpm);
            Property(p => p.F1mskDisablecdm);
            Property(p => p.F1mskDisableccm);
            Property(p => p.F1mskDisablelpt);
            Property(p => p.F1mskDisableclip);
            Property(p => p.F1mskDisableexe);
            Property(p => p.F1mskWallpaperdisabled);
            Property(p => p.F1mskDisablecam);
            // RADIUS and dial-in attributes are mapped as plain columns; none of them has a length
            // or type override.
            Property(p => p.msRadiusCallBackNumber);
            Property(p => p.msRassavedCallBackNumber);
            Property(p => p.msRadiusFramedIpAddress);
            Property(p => p.msradius_framedipv6prefix);
            Property(p => p.msradius_framedinterfaceid);
            Property(p => p.msNpAllowDialin);
            Property(p => p.ntSecurityDescriptor);
            Property(p => p.rawSecuritydescriptor);
            Property(p => p.lastLogon);
            Property(p => p.badPasswordTime);
            Property(p => p.whenChanged);
            Property(p => p.BadPwdCount);
            Property(p => p.LogonCount);
            Property(p => p.DistinguishedName);
            Property(p => p.msNPSavedCallingStationID);
            Property(p => p.msRADIUSFramedRoute);
            Property(p => p.msRADIUS_FramedIpv6Route);
            Property(p => p.isDeleted);    
            Property(p => p.msDS_SupportedEncryptionTypes);
            // These encryption-type properties are separate columns alongside
            // msDS_SupportedEncryptionTypes. The mapping does not tie their values to each other.
            Property(p => p.DES_CBC_CRC);
            Property(p => p.DES_CBC_MD5);
            Property(p => p.RC4);
            Property(p => p.AES_128);
            Property(p => p.AES_256);
            Property(p => p.msDS_UserPasswordExpiryTimeComputed);
            Property(p => p.name);
            Property(p => p.isInAnyGroup);
            // The InDaysCount columns are stored values, not formulas. They hold whatever the
            // entity carried when it was last saved and do not change as time passes in the
            // database.
            Property(p => p.LastlogonTimestampInDaysCount);
            Property(p => p.LockoutTimeInDaysCount);
            Property(p => p.PwdLastsetInDaysCount);
            Property(p => p.WhenCreatedInDaysCount);
            Property(p => p.AccountExpiresInDaysCount);
            Property(p => p.lastLogonInDaysCount);
            Property(p => p.badPasswordTimeInDaysCount);
            Property(p => p.whenChangedInDaysCount);
            Property(p => p.msDS_UserPasswordExpiryTimeComputedInDaysCount);
            Property(p => p.primaryGroupName);
            Property(p => p.isProtectAccidentalDeletion);
            // siDHistory and memberOfNames get the 4001 length, but memberOf just below keeps the
            // default string length. Long membership values must fit whichever limit applies to
            // their column.
            Property(p => p.siDHistory, mapping => mapping.Length(4001));
            Property(p => p.memberOf);
            Property(p => p.memberOfNames, mapping => mapping.Length(4001));
            Property(p => p.isManager);
            Property(p => p.isManaged);
            Property(p => p.lastKnownParent);
            Property(p => p.msDS_UserPasswordExpiryTimeComputedStatus);
            Property(p => p.AccountExpiresStatus);
            Property(p => p.TrustPwdRotationStatus);
            Property(p => p.msDS_LastSuccessfulInteractiveLogonTime);
            Property(p => p.employeeID);
            Property(p => p.employeeType);
            Property(p => p.proxyAddresses, mapping => mapping.Length(4001));
            // The twenty cloud extension attributes share the same 4001 length. Adding another one
            // needs its own Property call here to be persisted.
            Property(p => p.msDS_cloudExtensionAttribute1, mapping => mapping.Length(4001));
            Property(p => p.msDS_cloudExtensionAttribute2, mapping => mapping.Length(4001));
            Property(p => p.msDS_cloudExtensionAttribute3, mapping => mapping.Length(4001));
            Property(p => p.msDS_cloudExtensionAttribute4, mapping => mapping.Length(4001));
            Property(p => p.msDS_cloudExtensionAttribute5, mapping => mapping.Length(4001));
            Property(p => p.msDS_cloudExtensionAttribute6, mapping => mapping.Length(4001));
            Property(p => p.msDS_cloudExtensionAttribute7, mapping => mapping.Length(4001));
            Property(p => p.msDS_cloudExtensionAttribute8, mapping => mapping.Length(4001));
            Property(p => p.msDS_cloudExtensionAttribute9, mapping => mapping.Length(4001));
            Property(p => p.msDS_cloudExtensionAttribute10, mapping => mapping.Length(4001));
            Property(p => p.msDS_cloudExtensionAttribute11, mapping => mapping.Length(4001));
            Property(p => p.msDS_cloudExtensionAttribute12, mapping => mapping.Length(4001));
            Property(p => p.msDS_cloudExtensionAttribute13, mapping => mapping.Length(4001));
            Property(p => p.msDS_cloudExtensionAttribute14, mapping => mapping.Length(4001));
            Property(p => p.msDS_cloudExtensionAttribute15, mapping => mapping.Length(4001));
            Property(p => p.msDS_cloudExtensionAttribute16, mapping => mapping.Length(4001));
            Property(p => p.msDS_cloudExtensionAttribute17, mapping => mapping.Length(4001));
            Property(p => p.msDS_cloudExtensionAttribute18, mapping => mapping.Length(4001));
            Property(p => p.msDS_cloudExtensionAttribute19, mapping => mapping.Length(4001));
            Property(p => p.msDS_cloudExtensionAttribute20, mapping => mapping.Length(4001));
            Property(p => p.UseAesKeys);
            Property(p => p.msDS_LastSuccessfulInteractiveLogonTimeInDaysCount);
            Property(p => p.msNPCallingStationID);
            Property(p => p.callBackOption);
            Property(p => p.msRADIUSServiceType);
            Property(p => p.msDS_User_Account_Control_Computed);
            Property(p => p.logonDenied);
            Property(p => p.isAdminUser);
            Property(p => p.isServiceAccount);
            Property(p => p.ms_DS_ConsistencyGUID);
            Property(p => p.isSyncedUser);
            Property(p => p.UserChangePwdAtNxtLogon);
            Property(p => p.userAdminRole);
            Property(p => p.adminRole);
            Property(p => p.isLockedOut);
            Property(p => p.ProfilePathType);
            Property(p => p.userWithDisabledManager);      
            Property(p => p.UniCodePwd);      
            Property(p => p.PwdChangeTimeDiff);      
            // A property that the entity declares but that is not listed in this constructor is
            // not persisted by this mapping.
            Property(p => p.msDS_PrincipalName);

        }

        /// <summary>
        /// Static, so it can run without building the mapping. It returns true either when the
        /// tracker had no pending task to begin with, or when none remains after this run.
        /// </summary>
        public static bool CreateIndexes()
        {
            // The tracker is identified by this key. Its pending-task state decides whether the
            // index step runs at all on this call.
            BatchExecutionTracker batchExecutionTracker = new BatchExecutionTracker("AD_DBIndex_ADUsers", false);
            bool isAllIndexCreated = false;
            // When nothing is pending, no database statement is issued and the method reports
            // success directly.
            if (batchExecutionTracker.HasAnyPendingTask())
            {
                // The task key is the table name plus "_name". The index is built on the
                // lowercased name column under the index name indx_1_name_lower. The column name
                // passes through StringUtil.CamelCaseToUnderscroreCase, so it follows the same
                // naming the mapping produces.
                bool nameColumnIndexStatus = batchExecutionTracker.Execute(tableName + "_name", () => DBService.CreateIndex(tableName, new List<string> { "lower(" + StringUtil.CamelCaseToUnderscroreCase("name") + ")" }, "indx_1_name_lower"), 0);
                // Done is called before the pending check below, so the final status reflects the
                // tracker's state after this run has been recorded.
                batchExecutionTracker.Done(false);
                // The result depends on the tracker's pending state, not on the value Execute
                // returned. If the task is still pending after Done, the method returns false.
                isAllIndexCreated = !batchExecutionTracker.HasAnyPendingTask();
                // Logs only on the path that actually attempted the index, not when the step was
                // skipped.
                Log.Info($"DBIndex Status: {isAllIndexCreated}");
            }
            else
            {
                // Nothing was pending, so no index statement was issued and the method reports
                // success.
                isAllIndexCreated = true;
            }
            // A false result means the tracker still holds a pending task.
            return isAllIndexCreated;
        }
    }
}
