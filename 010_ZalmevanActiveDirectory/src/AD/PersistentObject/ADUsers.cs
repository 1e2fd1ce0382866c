/*
 * Maps Active Directory user search results onto persisted ADUsers rows for one domain.
 * UpdateADUser looks up each result by tenant and object GUID, inserting a bare row first when
 * none exists. It then overlays the directory values and, in the cookies flow only, derives logon,
 * password, parent and profile fields, partly through FetchUniCodePwd. Change tracking then
 * compares a copy taken before the update with the stored row. Rows gathered in the pass are
 * written together at the end, and a failure on one user is logged and leaves that user out of the
 * write.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using Zalmevan.ActiveDirectory.Operations.Setup.Tenant;
using Zalmevan.ActiveDirectory.Constants;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.History;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.CommonSettings;
using Zalmevan.ProductCore.Essentials.CommonSettings.Attributes;
using Zalmevan.ProductCore.Essentials.CommonSettings.Models;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Persistence;
using System.Linq;

namespace Zalmevan.ActiveDirectory.AD.PersistentObject
{
    /// <summary>
    /// Rows are matched on TenantId plus ObjectGuid, both set on insert in UpdateADUser, so those
    /// two values identify a stored user.
    /// </summary>
    [DataSourceIdentifier(50)]
    [CommonDataSourceType(typeof(ProductUser))]
    public class ADUsers : ADDirectoryObject, ICommonTable
    {
        /// <summary>
        /// Day limit for trust account password rotation. UpdateADUser sets TrustPwdRotationStatus
        /// to 2 when PwdLastsetInDaysCount is above this and to 1 otherwise: 46 days gives 2, 45
        /// gives 1.
        /// </summary>
        public const int TrustPwdRotationGraceDays = 45;

        /// <summary>
        /// Each property mirrors a stored column, filled by
        /// ADCommonFunctions.updateObjectClassValueDB from the search result's attributes.
        /// </summary>
        public virtual string AdsPath { get; set; }

        /// <summary>
        /// OU and OUParent come from items 0 and 1 of the array that PrepereOUwithADSPathHelp
        /// builds from the result path and the domain's distinguished name. They are set before the
        /// attribute overlay in UpdateADUser.
        /// </summary>
        public virtual string OU { get; set; }

        public virtual string OUParent { get; set; }

        /// <summary>
        /// The DisplayName alias sits on SamAccountName, not on the DisplayName property below, so
        /// a common "DisplayName" resolves to the account name.
        /// </summary>
        [CommonAlias("DisplayName")]
        public virtual string SamAccountName { get; set; }
        public virtual string ObjectClass { get; set; }
        public virtual string TelephoneNumber { get; set; }
        public virtual string Cn { get; set; }
        public virtual string Url { get; set; }
        public virtual string WwwHomepage { get; set; }
        public virtual string OtherTelephone { get; set; }
        public virtual string PhysicalDeliveryOfficeName { get; set; }
        public virtual string Description { get; set; }
        public virtual string DisplayName { get; set; }
        public virtual string Sn { get; set; }
        public virtual string Initials { get; set; }
        [CommonAlias("GivenName")]
        public virtual string GivenName { get; set; }
        public virtual string StreetAddress { get; set; }
        public virtual string PostOfficeBox { get; set; }
        public virtual string l { get; set; }//-- City
        public virtual string St { get; set; }
        public virtual string PostalCode { get; set; }
        public virtual string C { get; set; }//-- Country
        [CommonAlias("UserPrincipalName")]
        public virtual string UserPrincipalName { get; set; }
        public virtual string UserWorkstations { get; set; }
        public virtual string ScriptPath { get; set; }
        public virtual string DirectReports { get; set; }
        public virtual int DirectReportsCount { get; set; }
        [CommonAlias("ManagerId")]
        public virtual string Manager { get; set; }
        [CommonAlias("CompanyName")]
        public virtual string Company { get; set; }
        [CommonAlias("Department")]
        public virtual string Department { get; set; }
        [CommonAlias("JobTitle")]
        public virtual string Title { get; set; }
        public virtual string HomeDirectory { get; set; }
        public virtual string ProfilePath { get; set; }
        public virtual string Info { get; set; }
        public virtual string IpPhone { get; set; }
        public virtual string FacsimileTelephoneNumber { get; set; }
        public virtual string OtherMobile { get; set; }
        public virtual string Pager { get; set; }
        public virtual string HomePhone { get; set; }
        public virtual string OtherHomePhone { get; set; }
        public virtual string OtherPager { get; set; }
        [CommonAlias("Mobile")]
        public virtual string Mobile { get; set; }
        public virtual string OtherFacsimileTelephoneNumber { get; set; }
        public virtual string OtherIpPhone { get; set; }
        public virtual string MiddleName { get; set; }
        public virtual int HomeDrive { get; set; }
        [CommonAlias("Mail")]
        public virtual string Mail { get; set; }
        public virtual string DistinguishedName { get; set; }
        public virtual string UserParameters { get; set; }
        public virtual int msNpAllowDialin { get; set; }
        /// <summary>
        /// When this is null, empty or a single space after the overlay, the cookies flow stores
        /// the literal text "Logon Any Time".
        /// </summary>
        public virtual string decodeStrLogonHours { get; set; }
        public virtual string name { get; set; }
        public virtual string primaryGroupName { get; set; }
        [CommonAlias("securityIdentifier")]
        [BaseProperty]
        public virtual string ObjectSid { get; set; }
        public virtual string employeeID { get; set; }
        public virtual string employeeType { get; set; }
        public virtual string proxyAddresses { get; set; }
        public virtual string msDS_cloudExtensionAttribute1 { get; set; }
        public virtual string msDS_cloudExtensionAttribute2 { get; set; }
        public virtual string msDS_cloudExtensionAttribute3 { get; set; }
        public virtual string msDS_cloudExtensionAttribute4 { get; set; }
        public virtual string msDS_cloudExtensionAttribute5 { get; set; }
        public virtual string msDS_cloudExtensionAttribute6 { get; set; }
        public virtual string msDS_cloudExtensionAttribute7 { get; set; }
        public virtual string msDS_cloudExtensionAttribute8 { get; set; }
        public virtual string msDS_cloudExtensionAttribute9 { get; set; }
        public virtual string msDS_cloudExtensionAttribute10 { get; set; }
        public virtual string msDS_cloudExtensionAttribute11 { get; set; }
        public virtual string msDS_cloudExtensionAttribute12 { get; set; }
        public virtual string msDS_cloudExtensionAttribute13 { get; set; }
        public virtual string msDS_cloudExtensionAttribute14 { get; set; }
        public virtual string msDS_cloudExtensionAttribute15 { get; set; }
        public virtual string msDS_cloudExtensionAttribute16 { get; set; }
        public virtual string msDS_cloudExtensionAttribute17 { get; set; }
        public virtual string msDS_cloudExtensionAttribute18 { get; set; }
        public virtual string msDS_cloudExtensionAttribute19 { get; set; }
        public virtual string msDS_cloudExtensionAttribute20 { get; set; }
        public virtual int AdminCount { get; set; }
        public virtual int PrimaryGroupid { get; set; }
        public virtual int UserAccountControl { get; set; }
        public virtual int msDS_SupportedEncryptionTypes { get; set; }
        public virtual byte[] LogonHours { get; set; }
        public virtual byte[] ThumbnailPhoto { get; set; }
        /// <summary>
        /// True only for a non-null photo with at least one byte. A null or empty array both count
        /// as no photo.
        /// </summary>
        [CommonAlias("HasPhoto")]
        public virtual bool HasPhoto { get { if (ThumbnailPhoto != null && ThumbnailPhoto.Length != 0) return true; else return false; } }
        /// <summary>
        /// Both photo properties return the Base64 text of the whole ThumbnailPhoto array, or an
        /// empty string when there is no photo. Neither one resizes the image.
        /// </summary>
        [CommonAlias("Photo48")]
        public virtual string ThumbnailPhoto48 { get { if (ThumbnailPhoto != null && ThumbnailPhoto.Length != 0) return Convert.ToBase64String(ThumbnailPhoto); else return string.Empty; } }
        [CommonAlias("Photo96")]
        public virtual string ThumbnailPhoto96 { get { if (ThumbnailPhoto != null && ThumbnailPhoto.Length != 0) return Convert.ToBase64String(ThumbnailPhoto); else return string.Empty; } }
        public virtual byte[] rawSecuritydescriptor { get; set; }
        public virtual int BadPwdCount { get; set; }
        public virtual int LogonCount { get; set; }
        public virtual int ntSecurityDescriptor { get; set; }
        public virtual int memberOf { get; set; }
        public virtual string memberOfNames { get; set; }
        public virtual DateTime? LastlogonTimestamp { get; set; }
        public virtual DateTime? LockoutTime { get; set; }
        public virtual DateTime? PwdLastset { get; set; }
        public virtual DateTime? WhenCreated { get; set; }
        public virtual DateTime? AccountExpires { get; set; }
        public virtual DateTime? lastLogon { get; set; }
        public virtual DateTime? badPasswordTime { get; set; }
        public virtual DateTime? whenChanged { get; set; }
        public virtual DateTime? msDS_UserPasswordExpiryTimeComputed { get; set; }
        public virtual DateTime? msDS_LastSuccessfulInteractiveLogonTime { get; set; }
        /// <summary>
        /// These day counts are read as given. The cookies flow compares PwdLastsetInDaysCount with
        /// TrustPwdRotationGraceDays.
        /// </summary>
        public virtual int LastlogonTimestampInDaysCount { get; set; }
        public virtual int LockoutTimeInDaysCount { get; set; }
        public virtual int PwdLastsetInDaysCount { get; set; }
        public virtual int WhenCreatedInDaysCount { get; set; }
        public virtual int AccountExpiresInDaysCount { get; set; }
        public virtual int lastLogonInDaysCount { get; set; }
        public virtual int badPasswordTimeInDaysCount { get; set; }
        public virtual int whenChangedInDaysCount { get; set; }
        public virtual int msDS_UserPasswordExpiryTimeComputedInDaysCount { get; set; }
        public virtual bool AccountDisabled { get; set; }
        public virtual bool AccountLockedOut { get; set; }
        /// <summary>
        /// Computed from AccountDisabled and never stored on its own. The logon denied rule in
        /// UpdateADUser reads this value.
        /// </summary>
        [CommonAlias("AccountEnabled")]
        public virtual bool AccountEnabled { get { return !AccountDisabled; } }
        public virtual bool PasswordExpired { get; set; }
        public virtual bool UseAesKeys { get; set; }
        public virtual bool TrustedToAuthForDelegation { get; set; }
        public virtual bool DontReqPreAuth { get; set; }
        public virtual bool UseDesKeyOnly { get; set; }
        public virtual bool NotDelegated { get; set; }
        public virtual bool TrustedForDelegation { get; set; }
        public virtual bool SmartCardRequired { get; set; }
        public virtual bool mnsLogonAccount { get; set; }
        public virtual bool DontExpirePassword { get; set; }
        public virtual bool ServerTrustAccount { get; set; }
        public virtual bool WorkstationTrustAccount { get; set; }
        public virtual bool InterDomainTrustAccount { get; set; }
        public virtual bool NormalAccount { get; set; }
        public virtual bool TempDuplicateAccount { get; set; }
        public virtual bool EncryptedTextPasswordAllowed { get; set; }
        public virtual bool PasswdCantChange { get; set; }
        public virtual bool PasswDnotReqd { get; set; }
        public virtual bool HomeDirRequired { get; set; }
        public virtual bool Script { get; set; }
        public virtual bool PartialSecretsAccount { get; set; }
        public virtual string msradius_framedinterfaceid { get; set; }
        public virtual string msradius_framedipv6prefix { get; set; }
        public virtual string msRadiusFramedIpAddress { get; set; }
        public virtual string msRadiusCallBackNumber { get; set; }
        public virtual string msRassavedCallBackNumber { get; set; }
        public virtual string CtxWfHomeDir { get; set; }
        public virtual string CtxWfHomeDirDrive { get; set; }
        public virtual string CtxInitialProgram { get; set; }
        public virtual string CtxWfProfilePath { get; set; }
        public virtual int CtxShadow { get; set; }
        public virtual string CtxWorkDirectory { get; set; }
        public virtual string CtxCallbackNumber { get; set; }
        public virtual string CtxCfgPresent { get; set; }
        public virtual string CtxCfgFlags1 { get; set; }
        public virtual string CtxCallBack { get; set; }
        public virtual string CtxKeyboardLayout { get; set; }
        public virtual string CtxMinEncryptionLevel { get; set; }
        public virtual string CtxNwLogonServer { get; set; }
        public virtual string CtxMaxConnectionTime { get; set; }
        public virtual string CtxMaxDisconnectionTime { get; set; }
        public virtual string CtxMaxIdleTime { get; set; }
        public virtual string msNPCallingStationID { get; set; }
        public virtual string msNPSavedCallingStationID { get; set; }
        public virtual string msRADIUSFramedRoute { get; set; }
        public virtual string msRADIUS_FramedIpv6Route { get; set; }
        public virtual bool? F1mskInheritcallback { get; set; }
        public virtual bool? F1mskInheritcallbacknumber { get; set; }
        public virtual bool? F1mskInheritshadow { get; set; }
        public virtual bool? F1mskInheritmaxsessiontime { get; set; }
        public virtual bool? F1mskInheritmaxdisconnectiontime { get; set; }
        public virtual bool? F1mskInheritmaxidletime { get; set; }
        public virtual bool? F1mskInheritautoclient { get; set; }
        public virtual bool? F1mskInheritsecurity { get; set; }
        public virtual bool? F1mskPromptforpassword { get; set; }
        public virtual bool? F1mskResetbroken { get; set; }
        public virtual bool? F1mskReconnectsame { get; set; }
        public virtual bool? F1mskLogondisabled { get; set; }
        public virtual bool? F1mskAutoclientdrives { get; set; }
        public virtual bool? F1mskAutoclientlpts { get; set; }
        public virtual bool? F1mskForceclientlptdef { get; set; }
        public virtual bool? F1mskDisableencryption { get; set; }
        public virtual bool? F1mskHomeDirectorymaproot { get; set; }
        public virtual bool? F1mskUsedefaultgina { get; set; }
        public virtual bool? F1mskDisablecpm { get; set; }
        public virtual bool? F1mskDisablecdm { get; set; }
        public virtual bool? F1mskDisableccm { get; set; }
        public virtual bool? F1mskDisablelpt { get; set; }
        public virtual bool? F1mskDisableclip { get; set; }
        public virtual bool? F1mskDisableexe { get; set; }
        public virtual bool? F1mskWallpaperdisabled { get; set; }
        public virtual bool? F1mskDisablecam { get; set; }
        [CommonAlias("IsDeleted")]
        public virtual bool isDeleted { get; set; }
        public virtual bool isProtectAccidentalDeletion { get; set; }
        public virtual bool DES_CBC_CRC { get; set; }
        public virtual bool DES_CBC_MD5 { get; set; }
        public virtual bool RC4 { get; set; }
        public virtual bool AES_128 { get; set; }
        public virtual bool AES_256 { get; set; }
        public virtual bool isManager { get; set; }
        public virtual bool isManaged { get; set; }
        public virtual string siDHistory { get; set; }
        public virtual string lastKnownParent { get; set; }
        /// <summary>
        /// UpdateADUser treats a value of 2 in either of these two status fields as a reason to
        /// deny logon.
        /// </summary>
        public virtual int msDS_UserPasswordExpiryTimeComputedStatus { get; set; }
        public virtual int AccountExpiresStatus { get; set; }
        /// <summary>
        /// Holds 3 when the account is not an inter-domain trust or has no PwdLastset. Otherwise it
        /// holds 2 or 1, depending on the grace day limit.
        /// </summary>
        public virtual int TrustPwdRotationStatus { get; set; }
        public virtual string Password { get; set; }

        public virtual int msDS_User_Account_Control_Computed { get; set; }
        public virtual int msDS_LastSuccessfulInteractiveLogonTimeInDaysCount { get; set; }
        public virtual int callBackOption { get; set; }
        public virtual int msRADIUSServiceType { get; set; }

        /// <summary>
        /// Set only in the cookies flow. In the other flow it keeps whatever value the overlay or
        /// the stored row left.
        /// </summary>
        public virtual bool logonDenied { get; set; }

        public virtual bool isAdminUser { get; set; }

        public virtual bool isServiceAccount { get; set; }

        /// <summary>
        /// Only recomputed when the search result contains pwdLastSet. Otherwise the earlier value
        /// stays.
        /// </summary>
        public virtual bool UserChangePwdAtNxtLogon { get; set; }

        public virtual bool isLockedOut { get; set; }

        /// <summary>
        /// The cookies flow only ever sets this to true. An empty consistency GUID leaves the prior
        /// value unchanged.
        /// </summary>
        public virtual bool isSyncedUser { get; set; }

        public virtual string userAdminRole { get; set; }

        public virtual long adminRole { get; set; }

        /// <summary>
        /// Null for a blank path, 1 for an absolute UNC path, and 0 for any other absolute path or
        /// for a path that cannot be parsed as an absolute URI.
        /// </summary>
        public virtual int? ProfilePathType { get; set; }

        public virtual bool userWithDisabledManager { get; set; }

        /// <summary>
        /// The UTC time of the last originating change to the unicodePwd attribute, as read by
        /// FetchUniCodePwd. It is null when that metadata is unavailable.
        /// </summary>
        public virtual DateTime? UniCodePwd { get; set; }

        /// <summary>
        /// The absolute gap in whole seconds between PwdLastset and UniCodePwd. It is null when
        /// either value is missing.
        /// </summary>
        public virtual long? PwdChangeTimeDiff { get; set; }
        public virtual string msDS_PrincipalName { get; set; }

        static IFormatProvider formatProvider;

        public ADUsers() { }

        /// <summary>
        /// Update AD Users in the database.
        /// </summary>
        /// <param name="results">Search results from AD</param>
        /// <param name="domainid">Active Directory Domain id</param>
        /// <param name="attributeDetails">Attributes in Meta Attributes which are enabled for the selected domain id</param>
        /// <param name="isCookiesFlow">Details fetched from cookies login or from API services</param>
        public static void UpdateADUser(List<SearchResult> results, int domainid, Dictionary<string, Zalmevan.ProductCore.Essentials.Configurations.Attributes.Attributes> attributeDetails, bool isCookiesFlow)
        {
            // The domain row comes from the table cache keyed by the id as a string. Its id and
            // DistinguishedName are used for every lookup and path split below.
            ADDomains objAddomains = TableCache.Get<ADDomains>(domainid.ToString());
            AdTenantInfo objAdTenantInfo = ScopeInfoCache<AdTenantInfo>.Get(domainid);

            // A domain controller is resolved only for the cookies flow. Outside it dc stays null,
            // so FetchUniCodePwd would return null.
            Guid guid; var dc = isCookiesFlow ? ADCommonFunctions.GetDomainController(domainid, objAddomains) : null;

            try
            {
                // Collects every user that finished without an exception, for the single bulk
                // write after the loop.
                List<ADUsers> siObj = new List<ADUsers>();
                foreach (SearchResult adObject in results)
                {
                    // The GUID is built from the first value of the GUID attribute, cast to a byte
                    // array. This runs outside the per-user try, so an exception here ends the
                    // whole pass before the bulk write.
                    guid = new Guid((byte[])adObject.Properties[ADCommonFunctions.oguidAttri][0]);
                    bool isNew = false;
                    try
                    {
                        // Fetches stored rows for this tenant and GUID. At most the first match is
                        // used further down.
                        var objADUsers = DBService.GetSession().CreateCriteria(typeof(ADUsers)).Add(NHibernate.Criterion.Restrictions.And(NHibernate.Criterion.Restrictions.Eq(ADCommonFunctions.TenantID, objAddomains.id), NHibernate.Criterion.Restrictions.Eq(ADCommonFunctions.oguidAttri, guid))).List<ADUsers>();
                        bool isFirstTime = false;

                        // A user not seen before gets a row with only TenantId and ObjectGuid. The
                        // query is then run again so the rest of the method always works on a
                        // persisted instance. isFirstTime is passed on to change tracking.
                        if (objADUsers.Count == 0)
                        {
                            isFirstTime = true;
                            ADUsers objADUser = new ADUsers();
                            objADUser.TenantId = objAddomains.id;
                            objADUser.ObjectGuid = guid;
                            bool isSuccess = DBService.Insert(objADUser);
                            isNew = true;
                            objADUsers = DBService.GetSession().CreateCriteria(typeof(ADUsers)).Add(NHibernate.Criterion.Restrictions.And(NHibernate.Criterion.Restrictions.Eq(ADCommonFunctions.TenantID, objAddomains.id), NHibernate.Criterion.Restrictions.Eq(ADCommonFunctions.oguidAttri, guid))).List<ADUsers>();
                        }

                        ADUsers siDetails = objADUsers.FirstOrDefault();
                        ADUsers storedUser = siDetails;
                        // The deep copy captures the stored values before anything below changes
                        // them. Change tracking compares this copy with storedUser, so it must be
                        // taken first.
                        ADUsers previousUserSnapshot = siDetails.DeepCopy<ADUsers>();

                        var OUWithADSPath = (string[])ADCommonFunctions.PrepereOUwithADSPathHelp(adObject.Path.ToString(), objAddomains.DistinguishedName);
                        siDetails.OU = OUWithADSPath[0];
                        siDetails.OUParent = OUWithADSPath[1];

                        // The attribute overlay returns an object that is cast back. Every step
                        // after this works on the returned instance, and the same instance is
                        // added to the write list.
                        siDetails = (ADUsers)ADCommonFunctions.updateObjectClassValueDB(adObject, attributeDetails, siDetails, domainid, "User", isCookiesFlow);
                        if (isCookiesFlow)
                        {
                            // Logon denied
                            if (!(siDetails.msDS_UserPasswordExpiryTimeComputedStatus != 2 && siDetails.AccountExpiresStatus != 2 && siDetails.AccountEnabled) || siDetails.AccountLockedOut)
                            {
                                siDetails.logonDenied = true;
                            }
                            else
                            {
                                siDetails.logonDenied = false;
                            }
                            // Trust password rotation status
                            siDetails.TrustPwdRotationStatus = (siDetails.InterDomainTrustAccount && siDetails.PwdLastset.HasValue) ?
                                ((siDetails.PwdLastsetInDaysCount > TrustPwdRotationGraceDays) ? 2 : 1) : 3;
                            // The cookies flow asks ADObjectTransformer for the deletion
                            // protection flag and the password cannot change flag of this object.
                            siDetails.isProtectAccidentalDeletion = ADObjectTransformer.updateAccidentalDeletion(adObject, domainid, guid, "user");
                            //Password cannot change
                            siDetails.PasswdCantChange = ADObjectTransformer.PwdCannotChange(adObject, domainid, guid);
                            //user MUST change password at next logon
                            if (adObject.Properties.Contains("pwdLastSet")) 
                            siDetails.UserChangePwdAtNxtLogon = ADObjectTransformer.ChangePwdNextLogon(adObject, domainid, guid);
                            // A non-empty consistency GUID marks the user as synced.
                            if (siDetails.ms_DS_ConsistencyGUID != Guid.Empty)
                            {
                                siDetails.isSyncedUser = true;
                            }
                            try
                            {
                                // The parent GUID is read through the entry's Parent. Both
                                // directory entries are disposed when the block ends. Any failure
                                // while binding stores Guid.Empty instead of aborting the user.
                                using (var entry = adObject.GetDirectoryEntry())
                                {
                                    using (var parent = entry.Parent)
                                    {
                                        siDetails.ParentId = parent.Guid;
                                    }
                                }
                            }
                            catch
                            {
                                siDetails.ParentId = Guid.Empty;
                            }
                            if (siDetails.decodeStrLogonHours == null || siDetails.decodeStrLogonHours == "" || siDetails.decodeStrLogonHours == " ")
                            {
                                siDetails.decodeStrLogonHours = "Logon Any Time";
                            }

                            // Needs DistinguishedName, which the overlay sets above. The returned
                            // time feeds the difference computed next.
                            siDetails.UniCodePwd = FetchUniCodePwd(dc, siDetails.DistinguishedName);

                            // Duration makes the gap positive whichever time is later, and the
                            // cast drops the fraction. For example, 10:00:00 against 10:00:05.7
                            // gives 5.
                            siDetails.PwdChangeTimeDiff = (siDetails.PwdLastset.HasValue && siDetails.UniCodePwd.HasValue) ? (long?)(siDetails.PwdLastset.Value - siDetails.UniCodePwd.Value).Duration().TotalSeconds : null;

                            try
                            {
                                siDetails.ProfilePathType = !string.IsNullOrWhiteSpace(siDetails.ProfilePath) ? (int?)(new Uri(siDetails.ProfilePath, UriKind.Absolute).IsUnc ? 1 : 0) : null;
                            }
                            catch
                            {
                                siDetails.ProfilePathType = 0;
                            }
                        }
                        else
                        {
                           // Outside the cookies flow, only the lockout state is derived. Logon
                           // denied, trust rotation, parent and password timing fields are not
                           // touched here.
                           siDetails.isLockedOut = ADObjectTransformer.IsLockedOut(objAddomains, guid, "user", objAdTenantInfo, adObject);
                        }

                        // Both manager flags are cleared on every pass. Nothing in this method
                        // sets them back to true.
                        siDetails.isManager = false;
                        siDetails.isManaged = false;
                        siObj.Add(siDetails);

                        ////tracking history - start
                        ChangeTrackPuRule.TriggerChangeTrackForDeltaPersistent(new Dictionary<string, object>(), previousUserSnapshot, storedUser, typeof(ADUsers), Zalmevan.ProductCore.Essentials.PropertyUpdateRules.AuditDataModule.AD, isFirstTime);
                        ////tracking history - end
                    }
                    catch (Exception ex)
                    {
                        // Logs the failure and moves on to the next result. The user is not added
                        // to the write list, so its overlay changes are not written in this pass.
                        Log.Exception(ex);
                    }
                }
                // Every user gathered in this pass is written in one call after the loop, as an
                // update of its stored row (an unseen user's row was inserted above).
                DBService.BulkInsertOrUpdate(siObj, true, true);
            }
            catch (Exception ex)
            {
                // Catches failures outside the per-user handling, such as the GUID read. When this
                // runs, the bulk write is skipped for the whole batch.
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Returns the UTC last originating change time of unicodePwd from the controller's
        /// replication metadata for the given DN. It returns null when no controller is given, when
        /// the metadata has no unicodePwd entry, or when the metadata read throws, which is logged.
        /// </summary>
        public static DateTime? FetchUniCodePwd(DomainController dc, string userDn)
        {
            if (dc == null)
                return null;

            try
            {
                var objMetadata = dc.GetReplicationMetadata(userDn);
                if (objMetadata.Contains("unicodePwd"))
                {
                    var unicodePwd = objMetadata["unicodePwd"];
                    return unicodePwd.LastOriginatingChangeTime.ToUniversalTime();
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return null;
        }
    }
}
