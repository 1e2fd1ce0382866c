/*
 * Keeps one mail-settings object in the cache under a single key and changes it through
 * permission-checked static helpers. Every helper reads it with Get, which falls back to a fresh
 * default object, changes fields, and writes it back with Set. The caller's rights come from the
 * current DelegationContext. Super admins may change the schedule email type. System scope or a
 * super admin may clear the product account. The schedule email type decides whether ordinary
 * users may update email settings.
 */
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Delegation;
using System;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Office365Handler;
using Zalmevan.Common.Utils;

namespace Zalmevan.ProductCore.Essentials.EmailHandler
{
    public class MailAppSettings
    {
        /// <summary>
        /// Static profile id passed to Office365Connector.RemoveMailAccount when the product
        /// account is cleared; nothing in this class assigns it.
        /// </summary>
        public static long ProductAccountProfileId = 0;
        public long productAccountId;
        public string productAccountEmail;
        public string productAccountSharedEmail;
        /// <summary>
        /// Zero means no product account, which is the state of a fresh default object and the
        /// state ClearProductAccount leaves behind.
        /// </summary>
        public bool isProductAccountSetup { get { return productAccountId != 0; } }

        public bool isError = false;
        public string errorMsg;
        public ScheduleEmailType scheduleEmailType = ScheduleEmailType.ProductAccount;

        public static MailAppSettings Get()
        {
            // When nothing is cached, a new default object is returned but not stored, so the
            // change only reaches the cache once Set is called.
            return CacheManager.Get<MailAppSettings>("MailAppSettings") ?? new MailAppSettings();
        }
        public static void Set(MailAppSettings mailAppSettings)
        {
            // Must use the same key as Get, otherwise writes would never be read back.
            CacheManager.Put("MailAppSettings", mailAppSettings, isPersistent:true);
        }
        public static MailAppSettings UpdateScheduleEmailType(ScheduleEmailType type)
        {
            try
            {
                Account currentUser = DelegationContext.GetCurrentContext().user;
                // Returns null when the user is not a super admin or when an exception is caught,
                // so callers must check for null.
                if (currentUser.isSuperAdmin)
                {
                    MailAppSettings mailAppSettings = Get();
                    mailAppSettings.scheduleEmailType = type;
                    // Written back explicitly so the change reaches the cache whether Get returned
                    // a cached object or a new default.
                    Set(mailAppSettings);
                    Log.Info("ScheduleEmailType Updated: " + type.ToString());
                    return mailAppSettings;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, type.ToString());
            }
            return null;
        }
        public static bool UserHasProductAccount(long userId)
        {
            // With no product account set the stored id is 0, so a userId of 0 would also return
            // true.
            return (Get().productAccountId == userId);
        }
        /// <summary>
        /// Clears product account from Mail-Settings
        /// </summary>
        public static bool ClearProductAccount()
        {
            try
            {
                DelegationContext delegationContext = DelegationContext.GetCurrentContext();
                Account currentUser = delegationContext.user;
                // System scope is checked first, so a system-scope call is allowed even when the
                // user is not a super admin.
                if (delegationContext.isSystemScope || currentUser.isSuperAdmin)
                {
                    MailAppSettings mailAppSettings = Get();
                    // The old mapping is logged before the fields are wiped, because afterwards it
                    // cannot be recovered from the settings.
                    Log.Info($"Product Account Old Mapping, productAccountEmail:{mailAppSettings.productAccountEmail}, productAccountSharedEmail:{mailAppSettings.productAccountSharedEmail}, productAccountId:{mailAppSettings.productAccountId}");
                    mailAppSettings.productAccountId = 0;
                    mailAppSettings.productAccountEmail = null;
                    mailAppSettings.productAccountSharedEmail = null;
                    Set(mailAppSettings);
                    // The settings are saved before the Office 365 account is removed, so if the
                    // removal throws, the cleared settings are already stored.
                    Office365Connector.RemoveMailAccount(ProductAccountProfileId);
                    Log.Info("Product Account Cleared");
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                // Returns true on every path, including when the caller lacks rights and when an
                // exception is caught.
                return true;
            }
        }
        public static bool CanUserUpdateEmail()
        {
            MailAppSettings mailAppSettings = Get();
            Account currentUser = DelegationContext.GetCurrentContext().user;
            // Only the ProductAccount type limits updates; any other schedule email type lets
            // every user update.
            if(mailAppSettings.scheduleEmailType == ScheduleEmailType.ProductAccount)
            {
                return currentUser.isSuperAdmin; // returns true if currentUser is Super Admin, else returns false
            }
            return true;
        }
    }
}
