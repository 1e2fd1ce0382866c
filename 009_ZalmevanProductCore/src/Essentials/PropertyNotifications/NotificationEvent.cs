/*
 * Manages one notification event, which watches one report attribute within a rule and holds that
 * attribute's triggers grouped by notification type and then by trigger operator. Triggers are
 * loaded lazily from the database the first time eventTriggers is read. Every per-trigger step
 * (saving, updating, unscheduling, diagnostics) goes through ForEachTriggers. SaveEvent checks the
 * attribute and its change tracking, drops unsupported notification types, assigns an id and
 * inserts the event only if at least one trigger saved. A static cache is preloaded with up to
 * 1000 events, filled on demand by GetEvent and cleared per event by UnscheduleEvents, which both
 * update and delete call first.
 */
using System.Collections.Generic;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.PropertyNotifications.Templating;
using NHibernate;
using System;
using System.Linq;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.DataBase;
using Zalmevan.ProductCore.Essentials.DynamicTable;
using Zalmevan.ProductCore.Essentials.Followups;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.ValueTransformer;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using NHibernate.Mapping.ByCode.Conformist;
using System.Reflection;
using Zalmevan.ProductCore.AutomatedDataCollection.JsonCustomNhibernateType;
using Zalmevan.ProductCore.Essentials.Configurations;
using Newtonsoft.Json;

namespace Zalmevan.ProductCore.Essentials.PropertyNotifications
{
    public class NotificationEvent
    {
        /// <summary>
        /// Shared by every instance. It is filled by the static constructor, added to by GetEvent
        /// and trimmed by UnscheduleEvents. SaveEvent does not add newly saved events to it.
        /// </summary>
        public static Dictionary<long, NotificationEvent> eventCache;

        public virtual long eventId { get; set; }
        public virtual long ruleId { get; set; }
        public virtual int attributeId { get; set; }
        public virtual string attributeName { get; set; }
        public virtual int propertyOrder { get; set; }
        /// <summary>
        /// Persisted as a JSON array column by NotificationEventMap.
        /// </summary>
        public virtual List<int> notifyTime { get; set; }
        public virtual bool disableFollowups { get; set; }

        /// <summary>
        /// When true, the eventTriggers getter never reads the database, so an object built from
        /// client input keeps only the triggers it was given, or null.
        /// </summary>
        public virtual bool isFromClient { get; set; } = false;

        /// <summary>
        /// Backing store for eventTriggers. The outer key is the notification type as an int and
        /// the inner key is the trigger operator.
        /// </summary>
        public virtual Dictionary<int, Dictionary<int, List<NotificationTrigger>>> _eventTriggers { get; set; }

        public virtual Dictionary<int, Dictionary<int, List<NotificationTrigger>>> eventTriggers
        {
            get
            {
                // Loads once from the database. For example, triggers A(type 1, operator 2),
                // B(type 1, operator 3) and C(type 2, operator 2) become {1: {2: [A], 3: [B]}, 2:
                // {2: [C]}}.
                if (_eventTriggers == null && eventId != 0 && !isFromClient)
                {
                    List<NotificationTrigger> dbTriggers =
                        DBService.FetchDatabaseItems<NotificationTrigger>(Restrictions.Eq("eventId", eventId)).ToList();
                    _eventTriggers = dbTriggers.GroupBy(x => x.notificationType, (x) => x).ToDictionary(
                        x => x.Key,
                        y => y.ToList().GroupBy(a => a.triggerOperator, (a) => a).ToDictionary(a => a.Key, (b) => b.ToList()));
                }
                // An event with no stored triggers gets an empty dictionary, not null, so the
                // query does not repeat. For eventId 0 or client-built events, null is returned
                // unless triggers were assigned.
                return _eventTriggers;
            }
            set => _eventTriggers = value;
        }

        /// <summary>
        /// Runs once before the type is first used. Events beyond the first 1000 fetched are loaded
        /// later by GetEvent.
        /// </summary>
        static NotificationEvent()
        {
            eventCache = DBService.FetchDatabaseItems<NotificationEvent>(top: 1000).ToList().ToDictionary(key => key.eventId);
        }

        /// <summary>
        /// Returns true only when the event row is inserted. Each failure reason is appended to
        /// errorMsg, and passing null drops the reasons. With isDefault the caller's eventId is
        /// kept, trigger ids are negated and the attribute is not registered for tracking.
        /// </summary>
        public virtual bool SaveEvent(NotificationRule rule, bool isDefault = false, List<string> errorMsg = null)
        {
            var attributeInfo = AttributesCache.GetAttributeInfo(rule.reportId, attributeId);
            // A null attributeInfo makes this comparison false, so an unknown attribute falls
            // through to the "not found" message.
            if (attributeInfo?.showOrder > 0)
            {
                var persistentConfiguration = ReportConfigCache.Get(rule.reportId).persistentModel;
                // The event is saved only if the tracking persistent mapped for this attribute's
                // persistent model is tracked.
                if (ChangeTrackPersistent.CheckPersistentIsTracked(NotificationService.GetTrackingPersistentForNotifPersistent(persistentConfiguration, attributeInfo.attributeName)))
                {
                    // Runs before the count check, so an event whose notification types are all
                    // unsupported fails with the notification-type message.
                    RemoveInValidNotificationType(attributeInfo, errorMsg);
                    if (eventTriggers.Keys.Count > 0)
                    {
                        // The id is the start index plus the next sequence value. It and ruleId
                        // are set before the trigger loop, so each SaveTrigger call receives this
                        // event already carrying them.
                        if (!isDefault)
                            eventId = NotificationService.NOTIFICATION_EVENT_START_INDEX + SequenceIdGenerator.GetNext<NotificationEvent>();
                        if (isDefault)
                            PrepareDefaultTriggerValue(attributeInfo);
                        ruleId = rule.ruleId;
                        int addedTriggersCount = 0;

                        ForEachTriggers((trigger, notifType) =>
                        {
                            var notificationUtil = NotificationUtil.GetTempNotificationUtilForTrigger(attributeId, rule.reportId, notifType,
                                trigger);
                            // Negation happens before SaveTrigger and whether or not the save
                            // succeeds; for example, triggerId 3 becomes -3.
                            if (isDefault) trigger.triggerId = -1 * trigger.triggerId;
                            // If any callback throws, ForEachTriggers logs the exception and skips
                            // the remaining triggers, so the count covers only those reached.
                            if (trigger.SaveTrigger(rule.reportId, this, notificationUtil, isDefault, errorMsg))
                            {
                                addedTriggersCount++;
                            }
                        });

                        if (addedTriggersCount > 0)
                        {
                            // The event row is written only after at least one trigger saved.
                            // Attribute tracking is registered only for non-default events.
                            DBService.Insert(this, false);
                            if (!isDefault) NotificationService.TrackAttribute(rule.reportId, attributeName);

                            return true;
                        }
                        else
                        {
                            errorMsg?.Add($"Event not added due to no valid triggers present or defined incorrectly.");
                            // Sets the sequence back to its previous value so the unused id is
                            // handed out again.
                            if (!isDefault)
                                SequenceIdGenerator.SetPrevious<NotificationEvent>();
                        }
                    }
                    else
                    {
                        errorMsg?.Add(
                            $"Notification event not added due to no valid notification type present or defined incorrectly.");
                    }
                }
                else
                {
                    errorMsg?.Add($"Persistent not tracked for the attribute - {attributeInfo.attributeName}, reportId - {rule.reportId}");
                }
            }
            else
            {
                errorMsg?.Add($"Attribute {attributeId}:{attributeName} not found for report {rule.reportId}");
            }

            return false;
        }

        /// <summary>
        /// A new event (eventId 0) goes through SaveEvent; its result and error messages are
        /// discarded here.
        /// </summary>
        public virtual void UpdateEvent(NotificationRule rule)
        {
            if (eventId == 0)
            {
                SaveEvent(rule);
            }
            else
            {
                // The stored copy reads its triggers from the database, so unscheduling targets
                // jobs and followups of the triggers as stored, not as edited. It also evicts this
                // eventId from the cache, so the next GetEvent reloads the event.
                var previousEvent = DBService.FetchDatabaseFirstItem<NotificationEvent>(Restrictions.Eq("eventId", eventId));
                previousEvent.UnscheduleEvents();

                ForEachTriggers((trigger, notifType) =>
                {
                    var notificationUtil = NotificationUtil.GetTempNotificationUtilForTrigger(attributeId, rule.reportId, notifType,
                        trigger);
                    // Each trigger is updated against this event, and the event row is updated
                    // afterwards.
                    trigger.UpdateTrigger(rule.reportId, this, notificationUtil);
                });
                DBService.Update(this);
            }
        }

        public virtual void DeleteEvent()
        {
            // Unscheduling comes first and also deletes this event's NotificationInfo rows.
            // Triggers are then fetched from the database rather than from eventTriggers, so
            // stored triggers are removed even if the in-memory dictionary differs.
            UnscheduleEvents(true);
            var triggers = DBService.FetchDatabaseItems<NotificationTrigger>(Restrictions.Eq("eventId", eventId)).ToList();
            foreach (var trigger in triggers)
            {
                trigger.DeleteFollowupRule();
            }
            
            // Triggers are deleted before the event row that they reference by eventId.
            DBService.BulkDelete(triggers, false);
            DBService.Delete(this);
        }

        /// <summary>
        /// Visits triggers by notification type, then operator, then list order, casting the outer
        /// int key back to NotificationType. A null trigger dictionary visits nothing. The try
        /// covers the whole loop: an exception from any callback is logged, the remaining triggers
        /// are skipped and the caller is not told.
        /// </summary>
        public virtual void ForEachTriggers(Action<NotificationTrigger, NotificationType> triggerOperation)
        {
            try
            {
                if (eventTriggers != null)
                    foreach (var dictionary in eventTriggers)
                        foreach (var dictionary1 in dictionary.Value)
                            foreach (var tempTrigger in dictionary1.Value)
                            {
                                triggerOperation.Invoke(tempTrigger, (NotificationType)dictionary.Key);
                            }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Unschedules the event's notification jobs and the followups of every trigger that has
        /// followup settings, then evicts the event from the cache. With deleteRecords, its
        /// NotificationInfo rows are deleted too.
        /// </summary>
        public virtual void UnscheduleEvents(bool deleteRecords = false)
        {
            ScheduledNotificationJob.UnScheduleNotifications(eventId);
            ForEachTriggers((trigger, notifType) =>
            {
                if (trigger.followupSettings != null)
                {
                    trigger.UnscheduleFollowups();
                }
            });
            if (eventCache.ContainsKey(eventId))
                eventCache.Remove(eventId);
            if (deleteRecords) DBService.DeleteDatabaseItems<NotificationInfo>(Restrictions.Eq("eventId", eventId));
        }

        public virtual void RemoveInValidNotificationType(Attributes attributeInfo, List<string> errorMsg = null)
        {
            // The keys are copied first because removing entries while enumerating Keys would
            // throw.
            var tempKeyList = eventTriggers.Keys.ToList();
            foreach (var i in tempKeyList)
            {
                // For example, if the attribute supports types {1, 2} and the event has {1, 3},
                // type 3 is removed along with all its triggers, and a message is added.
                if (!attributeInfo.notificationTypes.Contains((NotificationType)i))
                {
                    eventTriggers.Remove(i);
                    if (errorMsg != null) errorMsg.Add($"NotificationType {(NotificationType)i} not supported for notifEvent {eventId}");
                }
            }
        }

        public virtual void PrepareDefaultTriggerValue(Attributes attributeInfo)
        {
            ForEachTriggers((trigger, notifType) =>
            {
            });
        }

        /// <summary>
        /// Builds a diagnostic map with one entry per trigger, keyed by the trigger's display name.
        /// Triggers sharing a name overwrite each other, and the last one wins.
        /// </summary>
        public virtual object GetTriggersDevInfo(int reportId)
        {
            Dictionary<string, object> devInfo = new Dictionary<string, object>();
            ForEachTriggers((trigger, notifType) =>
            {
                var notificationUtil = NotificationUtil.GetTempNotificationUtilForTrigger(attributeId, reportId, notifType,
                    trigger);
                var persistentType =
                    ReportConfigCache.GetPersistentModelType(notificationUtil.reportConfig.persistentModel);
                PropertyInfo attributeProperty = persistentType.GetProperty(notificationUtil.property.attributeName);
                // string has no parameterless constructor, so it gets ""; value types get their
                // default, for example 0 for int and false for bool.
                object attributeDefaultValue = attributeProperty.PropertyType == typeof(string)
                    ? ""
                    : Activator.CreateInstance(attributeProperty.PropertyType);
                // The default template ids are looked up per mail template type and reused below
                // to fetch the matching default content.
                int defaultRecipientMailTemplateId = NTemplateHandler.GetDefaultMailTemplateId(
                    MailTemplateType.recipient, notifType,
                    notificationUtil.property.attributeTag);
                int defaultUserMailTemplateId =
                    NTemplateHandler.GetDefaultMailTemplateId(MailTemplateType.user, notifType,
                        notificationUtil.property.attributeTag);
                // mailSettings[1] is reported under Admin beside the recipient defaults, and
                // mailSettings[0] under User beside the user defaults.
                Dictionary<string, object> mailConfigs = new Dictionary<string, object>()
                {
                    ["utilMailFriendlyTextSkeleton"] = notificationUtil.triggerUtil?.mailFriendlyText,
                    ["utilMailFriendlyText"] = notificationUtil
                        .GetTriggerMacrosForMail(trigger, 0, null, "", true, MailTemplateType.recipient)
                        .triggerDisplayName,
                    ["customMailFriendlyText"] = trigger.customNameTemplate,
                    ["Admin"] = new Dictionary<string, object>()
                    {
                        ["default"] = new Dictionary<string, object>()
                        {
                            ["defaultTemplateId"] = defaultRecipientMailTemplateId,
                            ["defaultSubject"] = "",
                            ["defaultContent"] = NTemplateHandler.GetDefaultMailContent(notifType,
                                notificationUtil.property.attributeTag,
                                MailTemplateType.recipient,
                                defaultRecipientMailTemplateId)
                        },
                        ["custom"] = trigger.mailSettings[1]
                    },
                    ["User"] = new Dictionary<string, object>()
                    {
                        ["default"] = new Dictionary<string, object>()
                        {
                            ["defaultTemplateId"] = defaultUserMailTemplateId,
                            ["defaultSubject"] = "",
                            ["defaultContent"] = NTemplateHandler.GetDefaultMailContent(notifType,
                                notificationUtil.property.attributeTag,
                                MailTemplateType.user,
                                defaultUserMailTemplateId)
                        },
                        ["custom"] = trigger.mailSettings[0]
                    },
                };
                var dictObj = new Dictionary<string, Object>();
                // Each followup frequency is keyed as "no: days". For example, no 2 with
                // GetNoOfDaysToAdd returning 3 gives "2: 3".
                if (trigger.followupSettings != null)
                {
                    foreach (var followupInfo in trigger.followupSettings.frequencies)
                    {
                        dictObj[$"{followupInfo.no}: {followupInfo.GetNoOfDaysToAdd()}"] =
                            notificationUtil.GetTransformedTriggerValue(trigger, false, followupInfo.no);
                    }
                }

                // Enum values are shown as "number: name" so both forms can be read at once.
                // CombinedEventMessage is called with 1 and with 5 for the single and
                // greater-than-one keys.
                var wOb = new Dictionary<string, Object>()
                {
                    ["attributeTag"] = $"{(int)notificationUtil.property.attributeTag}: {notificationUtil.property.attributeTag}",
                    ["notificationType"] = $"{(int)notifType}: {notifType}",
                    ["triggerUtilIsDefined"] = notificationUtil.triggerUtil != null,
                    ["triggerValue"] = trigger.value,
                    ["transformedTriggerValue"] = notificationUtil.GetTransformedTriggerValue(trigger),
                    ["valueTransformedTriggerValue"] = notificationUtil.GetTransformedTriggerValue(trigger, true),
                    ["transformedFollowupTriggerValue"] = dictObj,
                    ["attributeDefaultValue"] = attributeDefaultValue,
                    ["attributeTransformedDefaultValue"] =
                        $"{ValueTransformer.ValueTransformer.Transform(reportId, attributeId, attributeDefaultValue)}",
                    ["SingleEventMessage"] =
                        notificationUtil.SingleEventMessage(notifType, "[Dev]", attributeDefaultValue,
                            attributeDefaultValue, (ComparisonOperator)trigger.triggerOperator),
                    ["CombinedEventMessage1"] = notificationUtil.CombinedEventMessage(trigger, true, 1),
                    ["CombinedEventMessageGT1"] = notificationUtil.CombinedEventMessage(trigger, true, 5),
                    ["mailConfigs"] = mailConfigs
                };
                // Falls back to a fixed key when no display name is produced, so several such
                // triggers collapse into one entry.
                var id = notificationUtil.GetTriggerMacrosForMail(trigger, 0, null, null, false, MailTemplateType.recipient)
                    .triggerDisplayName ?? "Trigger Util not defined";
                devInfo[id] = wOb;
            });
            return devInfo;
        }

        /// <summary>
        /// Returns null for id 0 without querying. Otherwise it serves from the cache, loading and
        /// caching the event on a miss.
        /// </summary>
        public static NotificationEvent GetEvent(long id)
        {
            if (id == 0) return null;
            if (!eventCache.ContainsKey(id))
            {
                var eventFromDb = DBService.FetchDatabaseFirstItem<NotificationEvent>(Restrictions.Eq("eventId", id));
                if (eventFromDb == null)
                {
                    // A missing event is not cached, so every later call for this id queries the
                    // database again.
                    Log.Error($"Notification event with id - {id} not found.");
                    return null;
                }

                eventCache.Add(id, eventFromDb);
            }

            // Callers share the cached instance, so changes one caller makes are seen by all later
            // GetEvent callers.
            return eventCache[id];
        }

        /// <summary>
        /// Equality depends only on eventId. For example, two unsaved events both with eventId 0
        /// compare equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is NotificationEvent)
            {
                NotificationEvent notificationEventObj = (NotificationEvent)obj;
                return notificationEventObj?.eventId == eventId;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Hashes the decimal string of eventId, so events that are equal by Equals always hash
            // alike.
            return eventId.ToString().GetHashCode();
        }
    }

    /// <summary>
    /// Maps only the scalar members. The trigger dictionaries and isFromClient are not mapped,
    /// because triggers live in their own rows keyed by eventId.
    /// </summary>
    public class NotificationEventMap : ClassMapping<NotificationEvent>
    {
        public NotificationEventMap()
        {
            Id<long>(x => x.eventId);
            Property<long>(x => x.ruleId);
            Property<int>(x => x.attributeId);
            Property<string>(x => x.attributeName);
            Property<int>(x => x.propertyOrder);
            Property<bool>(x => x.disableFollowups);
            // The List<int> is serialized to JSON by JsonType and stored in a column of SQL type
            // json.
            Property(x => x.notifyTime, (map) =>
            {
                map.Type<JsonType<List<int>>>();
                map.Column(col => col.SqlType("json"));
            });
        }
    }
}
