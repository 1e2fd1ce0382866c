/*
 * Exception counterpart of the inbox rule condition flags. Each ExceptIf member has the same bit
 * as the condition of the same name, across bits 0 through 23, so a cast between the two enums
 * keeps the meaning of each bit.
 */
using System;

namespace Zalmevan.Office365.Exchange.Data
{
    [Flags]
    public enum InboxRuleExceptionConfigurations : long
    {
        ExceptIfFrom =1,
        ExceptIfSentTo =2,
        ExceptIfMyNameInToBox =4,
        ExceptIfMyNameInCcBox =8,
        ExceptIfMyNameInToOrCcBox =16,
        ExceptIfMyNameNotInToBox =32,
        ExceptIfSentOnlyToMe =64,
        ExceptIfSubjectContainsWords =128,
        ExceptIfSubjectOrBodyContainsWords =256,
        ExceptIfBodyContainsWords =512,
        ExceptIfFromAddressContainsWords =1024,
        ExceptIfRecipientAddressContainsWords =2048,
        ExceptIfHeaderContainsWords =4096,
        ExceptIfWithImportance =8192,
        ExceptIfWithSensitivity =16384,
        ExceptIfHasClassification =32768,
        ExceptIfFlaggedForAction =65536,
        ExceptIfMessageTypeMatches =131072,
        ExceptIfHasAttachment =262144,
        ExceptIfWithinSizeRangeMinimum =524288,
        ExceptIfWithinSizeRangeMaximum =1048576,
        ExceptIfReceivedBeforeDate =2097152,
        ExceptIfReceivedAfterDate =4194304,
        ExceptIfFromSubscription = 8388608,

        /// <summary>
        /// Unknown equals the Unknown of the condition enum, 2^62.
        /// </summary>
        Unknown = 4611686018427387904
    }
}
