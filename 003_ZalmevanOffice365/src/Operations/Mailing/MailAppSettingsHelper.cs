/*
 * Records the current super admin as the product account in the mail settings. Auth info and
 * shared mailbox details stored under MailAppSettings.ProductAccountProfileId can be copied to
 * that admin, and the admin's emails are linked under one cache key. ValidateProductAccount clears
 * that setup once the stored auth info is gone. The other methods use the schedule email type to
 * decide which address a user sends from and whether they may change it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Enums;
using Zalmevan.Office365.Operations.Auth;
using Zalmevan.Office365.Exchange.PersistentObjects;
using Zalmevan.Office365.Operations.Auth.DelegatedServiceApp;
using Zalmevan.Office365.Operations.LocalCache;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.EmailHandler;

namespace Zalmevan.Office365.Operations.Mailing;

public class MailAppSettingsHelper
{
    /// <summary>
    /// Key under which both ProfileTypeAccountManager.Put calls store the linked email list for the
    /// user id.
    /// </summary>
    public static string ProductAndUserAccountLinkerCacheKey = "ProductAndUserAccountLinker";

    /// <summary>
    /// Returns the saved settings only when the caller is a super admin and product account auth
    /// info exists. Otherwise, or if anything throws, it returns null.
    /// </summary>
    public static MailAppSettings UpdateProductAccount(bool shouldUpdateAuthInfoForUserAccount)
    {
        try
        {
            var userInfo = DelegationContext.GetCurrentContext().user;
            if (userInfo.isSuperAdmin)
            {
                var productAccountAuthInfo = Mailer.GetAuthInfoObject(MailAppSettings.ProductAccountProfileId);
                if (productAccountAuthInfo != null)
                {
                    var settings = MailAppSettings.Get();

                    var productAccountSharedMailInfo =
                        SharedMailBoxInfo.Get(MailAppSettings.ProductAccountProfileId);
                    if (shouldUpdateAuthInfoForUserAccount)
                    {
                        // User Account has same authinfo as product account,
                        // but just for referance it will not be used other than getting authinfo
                        var emails = new List<string>();
                        // The deep copy lets authorizerProfileId change to the user id without
                        // altering the product account's auth object, which is still read below.
                        var userAccountAuthInfo = productAccountAuthInfo.DeepCopy();
                        userAccountAuthInfo.authorizerProfileId = userInfo.id;
                        emails.Add(userAccountAuthInfo.userEmail);
                        ServiceAppAuthInfoCache.Put(userAccountAuthInfo);
                        DelegatedServiceAppFunctionalityMapper.UpdateFunctionalityMapper(userAccountAuthInfo,
                            Module.Mail);
                        // The list first holds only the auth email. The background task may add
                        // the shared mailbox and then writes the same list again under the same
                        // key.
                        ProfileTypeAccountManager.Put(emails, ProductAndUserAccountLinkerCacheKey, ModulesEnum.Essentials,
                            userInfo.id);
                        //if there is already authinfo associated with prduct and user account
                        //same shared mail box info with prduct should be populated with user account, 
                        // as product and user are same here, and user must be on the prduct
                        if (productAccountSharedMailInfo != null)
                        {
                            // Not awaited, so settings are returned before the user's shared
                            // mailbox copy exists, and exceptions in the task never reach the
                            // surrounding catch.
                            Task.Run(async () =>
                            {
                                // Rereads the product shared mailbox record every 5 seconds until
                                // its setup is finished, with no limit on how long it waits.
                                while (!productAccountSharedMailInfo.isSetupFinished)
                                {
                                    //wait till product account's shared mail is setup
                                    await Task.Delay(5 * 1000);
                                    productAccountSharedMailInfo =
                                        SharedMailBoxInfo.Get(MailAppSettings.ProductAccountProfileId);
                                }

                                var userSharedMailInfo = productAccountSharedMailInfo.DeepCopy();
                                userSharedMailInfo.profileId = userInfo.id;
                                // A disabled shared mailbox is still copied to the user, but its
                                // address is left out of the linked emails.
                                if (!userSharedMailInfo.isDisabled)
                                    emails.Add(userSharedMailInfo.userSharedMailbox);
                                SharedMailBoxInfo.Put(userSharedMailInfo);
                                ProfileTypeAccountManager.Put(emails, ProductAndUserAccountLinkerCacheKey,
                                    ModulesEnum.Essentials, userInfo.id);
                            });
                        }
                    }

                    settings.productAccountId = userInfo.id;
                    settings.productAccountEmail = productAccountAuthInfo.userEmail;
                    // Empty string, not null, when the product account has no shared mailbox
                    // record.
                    settings.productAccountSharedEmail = productAccountSharedMailInfo?.userSharedMailbox ?? string.Empty;

                    MailAppSettings.Set(settings);
                    Log.Info($"Product Account Updated to {productAccountAuthInfo.userEmail} {userInfo.displayName}");
                    return settings;
                }
            }
        }
        catch (Exception e)
        {
            Log.Exception(e);
        }

        return null;
    }

    /// <summary>
    /// Runs inside the app delegation context. If the settings mark the product account as set up
    /// but its auth info can't be found, the product account is cleared.
    /// </summary>
    public static void ValidateProductAccount()
    {
        Log.Info("Validating Product Acc...");
        using (DelegationContext.App)
        {
            var settings = MailAppSettings.Get();
            if (settings.isProductAccountSetup)
            {
                var authInfo = Mailer.GetAuthInfoObject(MailAppSettings.ProductAccountProfileId);
                if (authInfo == null)
                {
                    MailAppSettings.ClearProductAccount();
                }
            }
        }
    }

    /// <summary>
    /// Under SpecificAccount every user gets the product account email. Otherwise the user gets
    /// their own auth email, or null when they have no auth info.
    /// </summary>
    public static string UserEmailAccount()
    {
        var mailAppSettings = MailAppSettings.Get();
        var userInfo = DelegationContext.GetCurrentContext().user;
        if (mailAppSettings.scheduleEmailType == ScheduleEmailType.SpecificAccount)
            return mailAppSettings.productAccountEmail;
        var authInfo = Mailer.GetAuthInfoObject(userInfo.id);

        if (authInfo != null) return authInfo.userEmail;

        return null;
    }

    /// <summary>
    /// Under SpecificAccount only super admins may change the email. In every other mode anyone
    /// can.
    /// </summary>
    public static bool CanUserUpdateEmail()
    {
        var mailAppSettings = MailAppSettings.Get();
        var userInfo = DelegationContext.GetCurrentContext().user;
        if (mailAppSettings.scheduleEmailType == ScheduleEmailType.SpecificAccount)
            return userInfo.isSuperAdmin;

        return true;
    }

    /// <summary>
    /// True once service-app auth info is mapped to this account for the mail module, as
    /// UpdateProductAccount does through UpdateFunctionalityMapper.
    /// </summary>
    public static bool IsMailAppTransition(long accountId)
    {
        return DelegatedServiceAppFunctionalityMapper.GetServiceAppAuthInfo(accountId,
            Module.Mail) != null;
    }
}
