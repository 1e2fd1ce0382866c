/*
 * Declares a bit-flag set of audit categories and the contract for an audit entity's sync
 * counters, bookmark and event-log state.
 */
using Zalmevan.ActiveDirectory.Operations.Activity.Schema;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Zalmevan.ActiveDirectory.ADEntities
{
    /// <summary>
    /// Each member is its own power of two from 1 to 1024, so categories combine by OR;
    /// AccountLogon | LogonLogoff is 17.
    /// </summary>
    [Flags]
    public enum ADAuditCategorySetting
    {
        AccountLogon = 1,
        AccountManagement = 2,
        DetailedTracking = 4,
        DSAccess = 8,
        LogonLogoff = 16,
        ObjectAccess = 32,
        PolicyChange = 64,
        PrivilegeUse = 128,
        System = 256,
        OtherEvents = 512,
        ServiceControlManager = 1024,
    }

    public interface IADAuditEntity
    {
        long TotalEventsCollected { get; set; }
        int EventsCollectedInPreviousSync { get; set; }
        string StatusMessage { get; set; }
        string FailureReason { get; set; }
        /// <summary>
        /// Maps an outer string key to inner string keys with nullable long values, so a missing
        /// value can be told apart from zero.
        /// </summary>
        Dictionary<string, Dictionary<string, long?>> BookMark { get; set; }
        string BookMarkString { get; set; }
        long TimeTakenForPreviousSync { get; set; }
        int IsPreviousSyncSuccess { get; set; }
        long MaximumLogSize { get; set; }
        /// <summary>
        /// Nullable, so unknown is a third state beside true and false.
        /// </summary>
        bool? IsLogFull { get; set; }
        string LogMode { get; set; }
    }
}
