/*
 * Flag set of inbox rule conditions on a long, written in hex, with the conditions on bits 0
 * through 23 (0x1 to 0x800000).
 */
using System;

namespace Zalmevan.Office365.Exchange.Data;

[Flags]
public enum InboxRuleConditionConfigurations : long {
    From = 0x1, 
    SentTo=0x2,
    MyNameInToBox = 0x4,
    MyNameInCcBox = 0x8,
    MyNameInToOrCcBox = 0x10,
    MyNameNotInToBox = 0x20,
    SentOnlyToMe = 0x40,
    SubjectContainsWords = 0x80,
    SubjectOrBodyContainsWords=0x100,
    BodyContainsWords = 0x200,
    FromAddressContainsWords = 0x400,
    RecipientAddressContainsWords = 0x800,
    HeaderContainsWords = 0x1000,
    WithImportance = 0x2000,
    WithSensitivity = 0x4000,
    HasClassification=0x8000,
    FlaggedForAction = 0x10000,
    MessageTypeMatches = 0x20000,
    HasAttachment = 0x40000,
    /// <summary>
    /// Minimum and maximum size are separate bits, so a range with both bounds sets 0x180000.
    /// </summary>
    WithinSizeRangeMinimum = 0x80000,
    WithinSizeRangeMaximum = 0x100000,
    ReceivedBeforeDate = 0x200000,
    ReceivedAfterDate = 0x400000,
    FromSubscription = 0x800000,

    /// <summary>
    /// Unknown is 2^62, far above every condition bit.
    /// </summary>
    Unknown = 0x4000000000000000
}
