/*
 * Keeps one profile's shared-mailbox setup state: the mailbox name, a progress text and completion
 * and failure flags. Get loads it and Put saves it through ProfileTypeAccountManager, keyed by the
 * class name, the Office365 module and the profile id. Callers load a record with Get, change its
 * fields and save it with Put; the two derived flags are computed on read and not stored
 * separately.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.Caching;

namespace Zalmevan.Office365.Exchange.PersistentObjects
{
    public class SharedMailBoxInfo
    {
        public string userSharedMailbox { set; get; } = string.Empty;
        public string smbxProgessStatus { set; get; } = string.Empty;
        /// <summary>
        /// Derived from the mailbox name through the IsNullOrEmpty extension, so clearing
        /// userSharedMailbox changes this value without any separate flag.
        /// </summary>
        public bool isDisabled => userSharedMailbox.IsNullOrEmpty();
        public long profileId { set; get; }
        public bool smbxCompletionStatus { set; get; }
        public bool isSharedMailboxSetupFailed { set; get; }
        /// <summary>
        /// True if either flag is set, so a failed setup counts as finished just like a completed
        /// one.
        /// </summary>
        public bool isSetupFinished => smbxCompletionStatus || isSharedMailboxSetupFailed;
        public SharedMailBoxInfo() { }
        public SharedMailBoxInfo(long profileId, string userSharedMailbox, string smbxProgessStatus, bool smbxCompletionStatus = false, bool isSetupFailed = false)
        {
            Initialize(profileId, userSharedMailbox, smbxProgessStatus, smbxCompletionStatus, isSetupFailed);
        }
        private void Initialize(long profileId, string userSharedMailbox, string smbxProgessStatus, bool smbxCompletionStatus = false, bool isSetupFailed = false)
        {
            this.profileId = profileId;
            this.userSharedMailbox = userSharedMailbox;
            this.smbxProgessStatus = smbxProgessStatus;
            this.smbxCompletionStatus = smbxCompletionStatus;
            this.isSharedMailboxSetupFailed = isSetupFailed;
        }
        public static SharedMailBoxInfo Get(long profileId)
        {
            return ProfileTypeAccountManager.Get<SharedMailBoxInfo>(nameof(SharedMailBoxInfo), Zalmevan.Configurations.Enums.ModulesEnum.Office365, profileId);
        }
        public static void Put(SharedMailBoxInfo sharedMailBoxInfo)
        {
            // The storage key comes from the object's own profileId, so set it before calling; Get
            // with the same id reads the record back.
            ProfileTypeAccountManager.Put(sharedMailBoxInfo, nameof(SharedMailBoxInfo), Zalmevan.Configurations.Enums.ModulesEnum.Office365, sharedMailBoxInfo.profileId);
        }
    }
}
