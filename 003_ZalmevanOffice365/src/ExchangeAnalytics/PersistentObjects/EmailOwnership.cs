/*
 * Eight bit flags from Owner = 1 to NotSyncedAndOld = 128, combined with OR; for example Delegated
 * | Others gives 66.
 */
using System;
namespace Zalmevan.Office365.ExchangeAnalytics.PersistentObjects
{
    [Flags]
    public enum EmailOwnership
    {
        Owner = 1,
        Delegated = 2,
        NonOwner = 4,
        InsufficientDetails = 8,
        RecoveredOrDuplicatedOldEmailCopies = 16,
        RecoveredOrDuplicatedOldReplyEmailCopies = 32,
        Others = 64,
        NotSyncedAndOld = 128,
    }
}
