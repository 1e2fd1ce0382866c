/*
 * Defines the NHibernate-mapped records for user presence data. These are a per-tenant row holding
 * the latest presence timestamp, raw per-user entries keyed by tenant, user and timestamp,
 * per-period UserPresence rows with one counter per presence state, and a read model that joins
 * entries with user details. Presence JSON is read into UserPresenceEntry, whose nested
 * out-of-office settings can set a bit in ActivityType, and a projection mapping is declared from
 * entries to UserPresence. Table names are a shared prefix plus the underscore form of the class
 * name, and GetTableName reads them from the mapping classes. Equals and GetHashCode on the four
 * entity classes use only identifying fields.
 */
namespace Zalmevan.Office365.MicrosoftTeam.Presence.PersistentObjects;

using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using static Zalmevan.Office365.MicrosoftTeam.PersistentObjects.ReportsAPI;

/// <summary>
/// Mapped with TenantId as its id, so the table holds at most one row per tenant.
/// </summary>
public class LatestPresenceSyncInfo
{
    public virtual int TenantId { get; set; }
    public virtual DateTime presenceDate { get; set; }
    /// <summary>
    /// Always presenceDate truncated to midnight; UpdatePresenceDate sets both together.
    /// </summary>
    public virtual DateTime dateOnly { get; set; }

    public virtual string GetTableName()
    {
        return LatestPresenceSyncInfoMap.tableName;
    }

    /// <summary>
    /// Compares only TenantId, matching the id mapping; two instances with different presenceDate
    /// values still count as equal.
    /// </summary>
    public override bool Equals(object obj)
    {
        if (obj == null)
        {
            return false;
        }
        var other = (LatestPresenceSyncInfo)obj;

        if (TenantId == other.TenantId)
            return true;
        else
            return false;
    }

    public override int GetHashCode()
    {
        var fields = new List<object> { TenantId };
        // Hashes the joined string, so TenantId 7 hashes "7". Equal tenants give equal hashes,
        // which keeps this consistent with Equals.
        return String.Join("|", fields).GetHashCode();
    }

    /// <summary>
    /// Builds a new instance from the arguments alone, without reading the current row, and hands
    /// it to DBService.TryInsertOrUpdate keyed by tenant.
    /// </summary>
    public static void UpdatePresenceDate(int tenantId, DateTime dateTime)
    {
        var info = new LatestPresenceSyncInfo();
        info.TenantId = tenantId;
        info.presenceDate = dateTime;
        // DateTime.Date keeps the day and Kind but zeroes the time, so 14:30 becomes 00:00 of the
        // same day.
        info.dateOnly = dateTime.Date;
        DBService.TryInsertOrUpdate(info);
    }
};

public class LatestPresenceSyncInfoMap : ClassMapping<LatestPresenceSyncInfo>
{
    /// <summary>
    /// tablePrefix comes from the statically imported ReportsAPI. The name is computed once at type
    /// initialization, so later changes to tablePrefix are not picked up.
    /// </summary>
    public static string tableName = tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(LatestPresenceSyncInfo).Name);

    public LatestPresenceSyncInfoMap()
    {
        Table(tableName);
        Id(x => x.TenantId);
        Property(x => x.presenceDate);
        Property(x => x.dateOnly);
    }
};

/// <summary>
/// Each long is* field holds a total for one presence state within a period, for one user on one
/// Date.
/// </summary>
public class UserPresence : IPresenceEssentials
{
    /// <summary>
    /// Part of the composite key, so the same tenant, user and Date in two periods are two separate
    /// rows.
    /// </summary>
    public virtual int period { get; set; }
    public virtual int TenantId { get; set; }
    public virtual Guid UserId { get; set; }
    public virtual DateTime Date { get; set; }
    public virtual int ActivityType { get; set; }
    public virtual long isAvailable { get; set; }
    public virtual long isAway { get; set; }
    public virtual long isBeRightBack { get; set; }
    public virtual long isBusy { get; set; }
    public virtual long isDoNotDisturb { get; set; }
    public virtual long isInACall { get; set; }
    public virtual long isInAConferenceCall { get; set; }
    public virtual long isInActive { get; set; }
    public virtual long isInAMeeting { get; set; }
    public virtual long isOffline { get; set; }
    public virtual long isOffWork { get; set; }
    public virtual long isOutOfOffice { get; set; }
    public virtual long isPerecenceUnknown { get; set; }
    public virtual long isPresenting { get; set; }
    public virtual long isUrgentInterruptionsOnly { get; set; }
    public virtual long isAvailableIdle { get; set; }
    public virtual long isBusyIdle { get; set; }
    /// <summary>
    /// A mapped per-row column, distinct from the static UserPresenceEntry.perUnitTimeAssumption
    /// used in the aggregation SQL.
    /// </summary>
    public virtual int perUnitTimeAssumption { get; set; }
    public virtual DateTime firstAvailableRecordDateTime { get; set; }

    public virtual string GetTableName()
    {
        return UserPresenceMap.tableName;
    }

    public override bool Equals(object obj)
    {
        if (obj == null)
        {
            return false;
        }
        var other = (UserPresence)obj;

        // All four composite-key parts must match; the counters are ignored.
        if (period == other.period && TenantId == other.TenantId && UserId == other.UserId && Date == other.Date)
            return true;
        else
            return false;
    }

    public override int GetHashCode()
    {
        // Joins the same four key parts as Equals, e.g. tenant 7 in period 1 yields a string
        // starting "7|", then the user, date and period.
        var fields = new List<object> { TenantId, UserId, Date, period };
        return String.Join("|", fields).GetHashCode();
    }

    /// <summary>
    /// Multiplied by 60 in OutOfOfficeSettings.Transform: 5 * 60 = 300.
    /// </summary>
    public static int assumedDuration = 5;
}
public class OutOfOfficeSettings
{
    public virtual string message { get; set; }
    public virtual bool isOutOfOffice { get; set; }

    /// <summary>
    /// Overwrites isOutOfOffice with 300 or 0 rather than adding to it, so any value already on the
    /// record is replaced.
    /// </summary>
    public virtual void Transform(UserPresence obj)
    {
        if (obj == null)
            return;
        obj.isOutOfOffice = isOutOfOffice ? UserPresence.assumedDuration * 60 : 0;
    }

    public virtual void Transform(UserPresenceEntry obj)
    {
        if (obj == null || !isOutOfOffice)
            return;
        // Bitwise OR keeps the other bits, e.g. ActivityType 3 becomes 3 | 16384 = 16387, and a
        // second call changes nothing. When isOutOfOffice is false the method returns early, so an
        // existing bit is never cleared.
        obj.ActivityType |= 16384;
    }
}

/// <summary>
/// Nested shape of a status message: publish time, an expiry with its time zone, and a body with
/// its content type.
/// </summary>
public class PresenceStatusMessage
{
    public virtual DateTime? publishedDateTime { get; set; }
    public virtual DateTimeTimeZone expiryDateTime { get; set; }
    public virtual ItemBody message { get; set; }

    public virtual void Transform(UserPresenceEntry obj)
    {
        if (obj == null)
            return;
    }
}

public class DateTimeTimeZone
{
    public virtual DateTime? dateTime { get; set; }
    public virtual string timeZone { get; set; }
}

public class ItemBody
{
    public virtual string content { get; set; }
    public virtual string contentType { get; set; }
}



public class UserPresenceMap : ClassMapping<UserPresence>
{
    public static string tableName = tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(UserPresence).Name);

    public UserPresenceMap()
    {
        Table(tableName);
        // The four properties together identify a row, matching UserPresence.Equals and
        // GetHashCode.
        ComposedId(map =>
        {
            map.Property(x => x.period);
            map.Property(x => x.TenantId);
            map.Property(x => x.UserId);
            map.Property(x => x.Date);
        });

        Property(x => x.isAvailable);
        Property(x => x.isAway);
        Property(x => x.isBeRightBack);
        Property(x => x.isBusy);
        Property(x => x.isDoNotDisturb);
        Property(x => x.isInACall);
        Property(x => x.isInAConferenceCall);
        Property(x => x.isInActive);
        Property(x => x.isInAMeeting);
        Property(x => x.isOffline);
        Property(x => x.isOffWork);
        Property(x => x.isOutOfOffice);
        Property(x => x.isPerecenceUnknown);
        Property(x => x.isPresenting);
        Property(x => x.isUrgentInterruptionsOnly);
        Property(x => x.isAvailableIdle);
        Property(x => x.isBusyIdle);
        Property(x => x.ActivityType);
        Property(x => x.perUnitTimeAssumption);
        Property(x => x.firstAvailableRecordDateTime);
    }

    /// <summary>
    /// Creates a descending index on the Date column through a named BatchExecutionTracker and
    /// returns whether no task remains pending.
    /// </summary>
    public static bool CreateIndexes()
    {
        var executionCnt = 0;
        var batchExecutionTracker = new BatchExecutionTracker("DBIndex_UserPresence");
        // With nothing pending the method returns true at once, so repeated calls skip index
        // creation.
        if (!batchExecutionTracker.HasAnyPendingTask()) return true;

        // The task name is the table name plus "_date". executionCnt++ passes 0 and then
        // increments the counter.
        batchExecutionTracker.Execute(tableName + "_date", () => DBService.CreateIndex(tableName, new List<string> { StringUtil.CamelCaseToUnderscroreCase("Date") + " desc" }), executionCnt++);
        batchExecutionTracker.Done();
        // True only if the tracker reports nothing pending after Done; the result is also logged.
        var indexesCreated = !batchExecutionTracker.HasAnyPendingTask();
        Log.Info($"DBIndex Status: {indexesCreated}");
        return indexesCreated;
    }
}

/// <summary>
/// Declares how UserPresenceEntry rows project onto UserPresence.
/// </summary>
public class UserPresenceAggregationMap : Zalmevan.ProductCore.Essentials.PeriodicAggregator.Mapping.ByCode.ProjectionMapping<UserPresenceEntry, UserPresence>
{
    public UserPresenceAggregationMap()
    {
        Map(() =>
        {
            // Counter shared by every SetToObject call so that each projected SQL column gets its
            // own alias.
            var ind = 0;

            void SetToObject(int subObj, Expression<Func<UserPresence, object>> toObj)
            {
                // Column alias values are used before ++, so they are read left to right: the SQL
                // alias and the column-name array both get r0, then ind becomes 1 for the next
                // call. The case expression counts a row only when every bit of subObj is set in
                // ActivityType. For example, ActivityType 6 and subObj 2 give 6 | 2 = 6, so the
                // row adds perUnitTimeAssumption, while subObj 1 gives 7 and adds 0.
                SQLProjectionP($"sum(case when {StringUtil.CamelCaseToUnderscroreCase("ActivityType")} = ({StringUtil.CamelCaseToUnderscroreCase("ActivityType")} | {subObj}) then {UserPresenceEntry.perUnitTimeAssumption} else 0 end) as r{ind}", new[] { $"r{ind++}" }, new[] { NHibernateUtil.Int64 }, toObj, false, true);
                Sum(toObj);
            }
        });
        BeforeInsertionHook(x =>
        {
        });
    }
}

public class UserPresenceEntry : IPresenceEssentials
{
    /// <summary>
    /// Inserted as a literal into the SQL text when the projection string is built, so its value at
    /// that moment is what gets summed.
    /// </summary>
    public static int perUnitTimeAssumption = 300;

    public virtual int TenantId { get; set; }
    /// <summary>
    /// Newtonsoft reads the JSON "id" into UserId and "activity" into supplimentaryActivityString;
    /// the other properties bind by name.
    /// </summary>
    [JsonProperty("id")]
    public virtual Guid UserId { get; set; }
    public virtual DateTime Date { get; set; }
    public virtual string availability { get; set; }
    [JsonProperty("activity")]
    public virtual string supplimentaryActivityString { get; set; }
    public virtual int ActivityType { get; set; }
    public virtual int presenceActivityDisplayType { get; set; }
    /// <summary>
    /// The UserPresenceEntryMap constructor maps none of availability, supplimentaryActivityString,
    /// outOfOfficeSettings, statusMessage or isStatusMessageAvailable. NHibernate therefore does
    /// not store them; they only carry deserialized or derived values.
    /// </summary>
    public virtual OutOfOfficeSettings outOfOfficeSettings { get; set; }
    public virtual string outOfOfficeMessage { get; set; }
    public virtual PresenceStatusMessage statusMessage { get; set; }
    public virtual string statusMessageContent { get; set; }
    public virtual string statusMessageContentType { get; set; }
    public virtual DateTime? statusPublishedDateTime { get; set; }
    public virtual DateTime? statusExpiryDateTime { get; set; }
    public virtual string statusExpiryDateTimeTimeZone { get; set; }
    public virtual bool isStatusMessageAvailable { get; set; }

    public virtual string GetTableName()
    {
        return UserPresenceMap.tableName;
    }

    public override bool Equals(object obj)
    {
        if (obj == null)
        {
            return false;
        }
        var other = (UserPresenceEntry)obj;

        // Matches the three-part composite key in UserPresenceEntryMap.
        if (TenantId == other.TenantId && UserId == other.UserId && Date == other.Date)
            return true;
        else
            return false;
    }

    public override int GetHashCode()
    {
        var fields = new List<object> { TenantId, UserId, Date };
        return String.Join("|", fields).GetHashCode();
    }
}

public class UserPresenceEntryMap : ClassMapping<UserPresenceEntry>
{
    public static string tableName = tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(UserPresenceEntry).Name);

    /// <summary>
    /// Returns a new array on each call. It lists every column mapped below except
    /// presenceActivityDisplayType, with the key columns first.
    /// </summary>
    public static Expression<Func<UserPresenceEntry, object>>[] GetColumns() => new Expression<Func<UserPresenceEntry, object>>[]
    {
        x => x.TenantId,
        x => x.UserId,
        x => x.Date,
        x => x.ActivityType,
        x => x.outOfOfficeMessage,
        x => x.statusMessageContent,
        x => x.statusMessageContentType,
        x => x.statusPublishedDateTime,
        x => x.statusExpiryDateTime,
        x => x.statusExpiryDateTimeTimeZone
    };

    public UserPresenceEntryMap()
    {
        Table(tableName);
        ComposedId(map =>
        {
            map.Property(x => x.TenantId);
            map.Property(x => x.UserId);
            map.Property(x => x.Date);
        });
        Property(x => x.ActivityType);
        Property(x => x.presenceActivityDisplayType);
        // Both long text columns are given an explicit length of 4001 instead of the default
        // string length.
        Property(x => x.outOfOfficeMessage, (mapping) => mapping.Length(4001));
        Property(x => x.statusMessageContent, (mapping) => mapping.Length(4001));
        Property(x => x.statusMessageContentType);
        Property(x => x.statusPublishedDateTime);
        Property(x => x.statusExpiryDateTime);
        Property(x => x.statusExpiryDateTimeTimeZone);
    }

    /// <summary>
    /// Same steps as UserPresenceMap.CreateIndexes, but with its own tracker name, so each table's
    /// index task is tracked separately.
    /// </summary>
    public static bool CreateIndexes()
    {
        var executionCnt = 0;
        var batchExecutionTracker = new BatchExecutionTracker("DBIndex_UserPresenceEntry");
        if (!batchExecutionTracker.HasAnyPendingTask()) return true;

        batchExecutionTracker.Execute(tableName + "_date", () => DBService.CreateIndex(tableName, new List<string> { StringUtil.CamelCaseToUnderscroreCase("Date") + " desc" }), executionCnt++);
        batchExecutionTracker.Done();
        var indexesCreated = !batchExecutionTracker.HasAnyPendingTask();
        Log.Info($"DBIndex Status: {indexesCreated}");
        return indexesCreated;
    }
}

/// <summary>
/// Read model combining an entry's presence fields with user directory details and per-state
/// counters. Its name comes from UserPresenceEntryUserInfoViewMap rather than from a table.
/// </summary>
public class UserPresenceEntryUserInfoView : IPresenceEssentials
{
    public virtual int TenantId { get; set; }
    public virtual Guid UserId { get; set; }
    public virtual DateTime Date { get; set; }
    public virtual string availability { get; set; }
    public virtual int ActivityType { get; set; }
    public virtual int presenceActivityDisplayType { get; set; }
    public virtual string outOfOfficeMessage { get; set; }
    public virtual string statusMessageContent { get; set; }
    public virtual string statusMessageContentType { get; set; }
    public virtual DateTime? statusPublishedDateTime { get; set; }
    public virtual DateTime? statusExpiryDateTime { get; set; }
    public virtual string statusExpiryDateTimeTimeZone { get; set; }
    public virtual bool isStatusMessageAvailable { get; set; }
    public virtual string userPrincipalName { get; set; }
    public virtual string city { get; set; }
    public virtual string companyName { get; set; }
    public virtual string photo48 { get; set; }
    public virtual string photo96 { get; set; }
    public virtual string department { get; set; }
    public virtual string jobTitle { get; set; }
    public virtual string country { get; set; }
    public virtual string state { get; set; }
    public virtual string managerUpn { get; set; }
    public virtual bool isGuestUser { get; set; }
    public virtual string userDomain { get; set; }
    public virtual bool aad_isDeleted { get; set; }
    public virtual bool aad_isSoftDeleted { get; set; }
    public virtual long isAvailable { get; set; }
    public virtual long isAway { get; set; }
    public virtual long isBeRightBack { get; set; }
    public virtual long isBusy { get; set; }
    public virtual long isDoNotDisturb { get; set; }
    public virtual long isInACall { get; set; }
    public virtual long isInAConferenceCall { get; set; }
    public virtual long isInActive { get; set; }
    public virtual long isInAMeeting { get; set; }
    public virtual long isOffline { get; set; }
    public virtual long isOffWork { get; set; }
    public virtual long isOutOfOffice { get; set; }
    public virtual long isPerecenceUnknown { get; set; }
    public virtual long isPresenting { get; set; }
    public virtual long isUrgentInterruptionsOnly { get; set; }
    public virtual long isAvailableIdle { get; set; }
    public virtual long isBusyIdle { get; set; }
    public virtual long isFirstAvailableRecord { get; set; }
    public virtual long isActiveStatus { get; set; }
    public virtual string displayName { get; set; }

    public virtual string GetTableName()
    {
        return UserPresenceEntryUserInfoViewMap.viewName;
    }

    public override bool Equals(object obj)
    {
        if (obj == null)
        {
            return false;
        }
        var other = (UserPresenceEntryUserInfoView)obj;

        // Identity is tenant, user and Date only; unlike UserPresence there is no period.
        if (TenantId == other.TenantId && UserId == other.UserId && Date == other.Date)
            return true;
        else
            return false;
    }

    public override int GetHashCode()
    {
        var fields = new List<object> { TenantId, UserId, Date };
        return String.Join("|", fields).GetHashCode();
    }
}
