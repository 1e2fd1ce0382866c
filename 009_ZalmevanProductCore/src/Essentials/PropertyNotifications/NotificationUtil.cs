/*
 * Builds readable notification text and mail macro values for one attribute of one report.
 * GetUtilForNotification or GetTempNotificationUtilForTrigger creates an instance and fills its
 * state: the attribute, the report config, the event and rule, the unit suffixes and a TriggerUtil
 * taken from the static triggerUtils table. The instance methods then read that state.
 * GetNotificationMessage picks the single or combined message by count. GetNameForTrigger and
 * GetTriggerMacrosForMail render trigger values through GetTransformedTriggerValue, with operator
 * names from the TriggerUtil and name templates from the OperatorsMapping table. The static lookup
 * tables are keyed first by product type and are read here but not filled.
 */
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Configurations;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Followups;
using Zalmevan.ProductCore.Essentials.MailTemplates.Management;
using Zalmevan.ProductCore.Essentials.Notification.Schema;
using Zalmevan.ProductCore.Essentials.PropertyNotifications.Templating;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.ValueTransformer;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using static Zalmevan.ProductCore.Essentials.Reporting.Configuration.CommonEnums;

namespace Zalmevan.ProductCore.Essentials.PropertyNotifications
{
    // A class that contains Mappings of notification types as TriggerUtils allowed notification condition operators

    public class NotificationUtil
    {
        /// <summary>
        /// Keyed by product type, then notification type, then attribute tag. GetDefaultTriggerUtil
        /// walks all three levels, and GetUtilForNotification always asks for product type 0.
        /// </summary>
        public static Dictionary<int, Dictionary<NotificationType, Dictionary<AttributeTag, TriggerUtil>>> triggerUtils;

        /// <summary>
        /// Keyed by product type, then notification type. GetOperatorsMapping reads it and can fall
        /// back to the product type 0 entries.
        /// </summary>
        public static Dictionary<int, Dictionary<NotificationType, OperatorsMapping>> operatorsMappings;

        /// <summary>
        /// Nested by product type, notification type, attribute tag and mail template type, and
        /// yields an integer template id.
        /// </summary>
        public static Dictionary<int, Dictionary<NotificationType, Dictionary<AttributeTag, Dictionary<MailTemplateType, int>>>> defaultMailTemplateIds;

        /// <summary>
        /// Keyed by product type, then by two string levels, and yields a string.
        /// </summary>
        public static Dictionary<int, Dictionary<string, Dictionary<string, string>>> defaultMailContents;

        /// <summary>
        /// Keyed by product type, then by a string name, and yields a string.
        /// </summary>
        public static Dictionary<int, Dictionary<string, string>> mailStructures;

        /// <summary>
        /// Set only when the util is built for a stored notification, or when a rule is passed in
        /// temp mode.
        /// </summary>
        public virtual NotificationRule notifRule { get; set; }

        /// <summary>
        /// Its eventTriggers table is what GetTriggerFromEventTriggers searches. When it is null,
        /// that method returns null.
        /// </summary>
        public virtual NotificationEvent notifEvent { get; set; }

        /// <summary>
        /// True when the source notification's status is Missedout.
        /// </summary>
        public virtual bool isMissedOut { get; set; }

        /// <summary>
        /// Supplies reportId, which is passed to the value transformer, and the singular and plural
        /// entity names used in combined messages and mail macros.
        /// </summary>
        public virtual ReportConfig reportConfig { get; set; }

        /// <summary>
        /// The attribute being watched. Nearly every message builder reads its display names, tag,
        /// value kind and id.
        /// </summary>
        public virtual Configurations.Attributes.Attributes property { get; set; }

        /// <summary>
        /// Unit words for the attribute. Index 0 is singular, index 1 is plural, and index 3, if
        /// present, is a fixed preferred form.
        /// </summary>
        public virtual List<string> suffixes { get; set; }

        /// <summary>
        /// Chosen once in GetUtilForNotification from suffixes and the trigger value. It is an
        /// empty string when no suffixes exist.
        /// </summary>
        public virtual string preferedSuffix { get; set; }

        /// <summary>
        /// Can be null when the triggerUtils table has no default for the notification type and
        /// attribute tag. The mail macro builders check for null before using it.
        /// </summary>
        public virtual TriggerUtil triggerUtil { get; set; }

        /// <summary>
        /// Return notification message for an individual entity or case
        /// </summary>
        /// <param name="notifType"></param>
        /// <param name="entityName"></param>
        /// <param name="newValue"></param>
        /// <param name="oldValue"></param>
        /// <param name="triggerOperator"></param>
        /// <returns></returns>
        public virtual string SingleEventMessage(NotificationType notifType, string entityName, object newValue, object oldValue, ComparisonOperator triggerOperator)
        {
            // Any exception from the lookups or formatting below is logged, and an empty message
            // is returned instead of being thrown.
            try
            {
                // attributeDisplayName is being overriden with custom notification friendly name
                // while fetching the active property from Notification object

                var notificationEventAttrName = property.notificationFriendlyName.IsNullOrEmpty() ? property.attributeDisplayName : property.notificationFriendlyName;

                // Each notification type has its own sentence shape. Within a type, the attribute
                // tag picks between an item-list, count or plain-value wording.
                switch (notifType)
                {
                    case NotificationType.Onincrement:
                        if (property.attributeTag == AttributeTag.Multiple)
                        {
                            // Set difference of new over old, so only newly present items are
                            // listed. Example: old {A,B} and new {A,B,C} give [C], which renders
                            // as "C <suffix> added to ...".
                            var multiValuesAdded = NotificationService.GetMultivalueItems(property, newValue).Except(NotificationService.GetMultivalueItems(property, oldValue)).ToList();

                            var suffixForAddItems = preferedSuffix;
                            // When a suffix list exists, the plural form (index 1) is used for
                            // more than one item and the singular form (index 0) otherwise.
                            // preferedSuffix is used only when there is no list.
                            if (suffixes != null) suffixForAddItems = multiValuesAdded.Count > 1 ? suffixes[1] : suffixes[0];

                            return $"{string.Join(", ", multiValuesAdded)} {suffixForAddItems} added to {notificationEventAttrName} of {entityName}";
                        }
                        else if (property.attributeTag == AttributeTag.Count)
                        {
                            // Both the old and new values go through the report's value
                            // transformer, so they appear in display format and not as raw stored
                            // values.
                            return $"{notificationEventAttrName} count for {entityName} has increased from {GetTransformedPropertyValue(oldValue, Convert.ToInt32(reportConfig.reportId), Convert.ToInt32(property.attributeId))} {preferedSuffix} to {GetTransformedPropertyValue(newValue, Convert.ToInt32(reportConfig.reportId), Convert.ToInt32(property.attributeId))} {preferedSuffix}";
                        }
                        else
                        {
                            return $"{notificationEventAttrName} of {entityName} has increased from {GetTransformedPropertyValue(oldValue, Convert.ToInt32(reportConfig.reportId), Convert.ToInt32(property.attributeId))} {preferedSuffix} to {GetTransformedPropertyValue(newValue, Convert.ToInt32(reportConfig.reportId), Convert.ToInt32(property.attributeId))} {preferedSuffix}";
                        }
                    case NotificationType.Ondecrement:
                        if (property.attributeTag == AttributeTag.Multiple)
                        {
                            // The mirror of the increment case: items in the old value that are
                            // missing from the new one, so only removed items are listed.
                            var multiValuesRemoved = NotificationService.GetMultivalueItems(property, oldValue).Except(NotificationService.GetMultivalueItems(property, newValue)).ToList();

                            var suffixForRemoveItems = preferedSuffix;
                            // The same singular or plural choice as in the increment case, based
                            // on how many items were removed.
                            if (suffixes != null) suffixForRemoveItems = multiValuesRemoved.Count > 1 ? suffixes[1] : suffixes[0];

                            return $"{string.Join(", ", multiValuesRemoved)} {suffixForRemoveItems} removed from {notificationEventAttrName} of {entityName}";
                        }
                        else if (property.attributeTag == AttributeTag.Count)
                        {
                            return $"{notificationEventAttrName} count for {entityName} has decreased from {GetTransformedPropertyValue(oldValue, Convert.ToInt32(reportConfig.reportId), Convert.ToInt32(property.attributeId))} {preferedSuffix} to {GetTransformedPropertyValue(newValue, Convert.ToInt32(reportConfig.reportId), Convert.ToInt32(property.attributeId))} {preferedSuffix}";
                        }
                        else
                        {
                            return $"{notificationEventAttrName} of {entityName} has decreased from {GetTransformedPropertyValue(oldValue, Convert.ToInt32(reportConfig.reportId), Convert.ToInt32(property.attributeId))} {preferedSuffix} to {GetTransformedPropertyValue(newValue, Convert.ToInt32(reportConfig.reportId), Convert.ToInt32(property.attributeId))} {preferedSuffix}";
                        }
                    // Change messages have no item-list form. Multiple-tag attributes fall through
                    // to the plain wording.
                    case NotificationType.Onchange:
                        if (property.attributeTag == AttributeTag.Count)
                        {
                            return $"{notificationEventAttrName} count for {entityName} has changed from {GetTransformedPropertyValue(oldValue, Convert.ToInt32(reportConfig.reportId), Convert.ToInt32(property.attributeId))} {preferedSuffix} to {GetTransformedPropertyValue(newValue, Convert.ToInt32(reportConfig.reportId), Convert.ToInt32(property.attributeId))} {preferedSuffix}";
                        }
                        else
                        {
                            return $"{notificationEventAttrName} of {entityName} has changed from {GetTransformedPropertyValue(oldValue, Convert.ToInt32(reportConfig.reportId), Convert.ToInt32(property.attributeId))} {preferedSuffix} to {GetTransformedPropertyValue(newValue, Convert.ToInt32(reportConfig.reportId), Convert.ToInt32(property.attributeId))}";
                        }
                    // Due-today messages ignore both values and need only the names.
                    case NotificationType.Ondue:
                        return notificationEventAttrName + " of " + entityName + " is Due today.";
                    case NotificationType.Before:
                        // Before and After show only the new value, in transformed display form.
                        return $"{notificationEventAttrName} of {entityName} will be due on {GetTransformedPropertyValue(newValue, Convert.ToInt32(reportConfig.reportId), Convert.ToInt32(property.attributeId))}";
                    case NotificationType.After:
                        return $"{notificationEventAttrName} of {entityName} was due on {GetTransformedPropertyValue(newValue, Convert.ToInt32(reportConfig.reportId), Convert.ToInt32(property.attributeId))}";
                    case NotificationType.Info:
                        // Boolean attributes read as a state ("X of Y is <value>"). Other types
                        // read as a change.
                        if (property.dataType == "bool")
                            return $"{notificationEventAttrName} of {entityName} is {(GetTransformedPropertyValue(newValue, Convert.ToInt32(reportConfig.reportId), Convert.ToInt32(property.attributeId)))}";
                        else
                            return $"{notificationEventAttrName} of {entityName} has been changed to {GetTransformedPropertyValue(newValue, Convert.ToInt32(reportConfig.reportId), Convert.ToInt32(property.attributeId))}";
                    case NotificationType.Criteria:
                        // Criteria wording uses the raw display name and not the
                        // notification-friendly name, and appends its own connecting words.
                        var attributeDisplayName = property.attributeDisplayName ?? "";

                        // " count" is added for Count-tagged attributes only when the name does
                        // not already contain "count", compared case-insensitively. This avoids
                        // "Tickets count count".
                        if (!(property.attributeDisplayName.Contains("count", StringComparison.OrdinalIgnoreCase)))
                        {
                            attributeDisplayName += property.attributeTag == AttributeTag.Count ? " count" : "";
                        }
                        // Example: display name "Tickets" with the Count tag and entity "Acme"
                        // gives "Tickets count of Acme <operator> 5 <suffix>". A non-Count tag
                        // would read "Tickets by Acme ...".
                        attributeDisplayName += property.attributeTag == AttributeTag.Count ? " of" : " by";

                        // newValue is written raw here, not through the value transformer.
                        return $"{attributeDisplayName} {entityName} {GetOperatorName(triggerOperator)} {newValue} {preferedSuffix}";
                    // Notification types not handled above produce an empty message.
                    default:
                        return "";
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Message Error: Unable to Generate entity message string");
                return "";
            }
        }

        /// <summary>
        ///  Returns event message when count based notification is not enabled.
        ///  When it is enabled, we pass count and frequency and event message is checked accordingly.
        /// </summary>
        /// <param name="trigger"></param>
        /// <param name="includeCount"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        public virtual string CombinedEventMessage(NotificationTrigger trigger, bool includeCount = true, int count = 0)
        {
            try
            {
                // This value can be null, because GetTransformedTriggerValue returns null when the
                // trigger has no value string. The branches below check it before quoting a value.
                var triggerValueStr = GetTransformedTriggerValue(trigger, true);

                // attributeDisplayName is being overriden with custom notification friendly name
                // while fetching the active property from Notification object

                var notificationEventAttrName = property.notificationFriendlyName.IsNullOrEmpty() ? property.attributeDisplayName : property.notificationFriendlyName;

                // The plural entity name is used only when more than one notification is being
                // combined.
                var persistentName = count > 1 ? reportConfig.displayPersistentModelName : reportConfig.displayPersistentModelNameSingular;

                // Forms a possessive prefix. A name ending in "s" gets only an apostrophe and any
                // other name gets "'s". Example: count 3 with "Tickets" gives "3 Tickets' ", and
                // count 1 with "Case" gives "1 Case's ".
                var countStr = persistentName.ToLower().Last() == 's' ? $"{count} {persistentName}' " : $"{count} {persistentName}'s ";

                string msg;
                switch (triggerUtil.notifType)
                {
                    case NotificationType.Onincrement:

                        // Multi-value messages fall back to the word "items" when no unit suffix
                        // is configured.
                        var itemSuffix = preferedSuffix.IsNullOrEmpty() ? "items" : preferedSuffix;

                        // Count attributes always quote the threshold, Multiple attributes never
                        // quote it, and other attributes quote it only when a trigger value
                        // exists.
                        if (property.attributeTag == AttributeTag.Count)
                            msg = notificationEventAttrName + " count has increased to " + triggerValueStr;
                        else if (property.attributeTag == AttributeTag.Multiple)
                            msg = notificationEventAttrName + " got updated with new " + itemSuffix;
                        else if (!triggerValueStr.IsNullOrEmpty())
                            msg = notificationEventAttrName + " has increased to " + triggerValueStr;
                        else
                            msg = notificationEventAttrName + " has increased";
                        break;
                    case NotificationType.Ondecrement:
                        // The same "items" fallback as in the increment branch.
                        var itemSuffix1 = preferedSuffix.IsNullOrEmpty() ? "items" : preferedSuffix;

                        if (property.attributeTag == AttributeTag.Count) msg = notificationEventAttrName + " count has decreased to " + triggerValueStr;
                        else if (property.attributeTag == AttributeTag.Multiple) msg = notificationEventAttrName + " got updated, some " + itemSuffix1 + " removed";
                        else if (!triggerValueStr.IsNullOrEmpty()) msg = notificationEventAttrName + " has decreased to " + triggerValueStr;
                        else msg = notificationEventAttrName + " has decreased";
                        break;
                    case NotificationType.Onchange:
                        // Change messages have no Multiple-specific wording, unlike the increment
                        // and decrement branches.
                        if (property.attributeTag == AttributeTag.Count) msg = notificationEventAttrName + " count has changed to " + triggerValueStr;
                        else if (!triggerValueStr.IsNullOrEmpty()) msg = notificationEventAttrName + " has changed to " + triggerValueStr;
                        else msg = notificationEventAttrName + " has changed";
                        break;
                    // Ondue, Before and After ignore the attribute tag.
                    case NotificationType.Ondue:
                        msg = notificationEventAttrName + " is Due today.";
                        break;
                    case NotificationType.Before:
                        msg = notificationEventAttrName + " will be due on " + triggerValueStr;
                        break;
                    case NotificationType.After:
                        msg = notificationEventAttrName + " was due on " + triggerValueStr;
                        break;
                    case NotificationType.Info:
                        // Info messages quote the trigger value with a capitalized verb, which
                        // differs from the per-entity wording in SingleEventMessage.
                        if (property.attributeTag == AttributeTag.Count)
                            msg = notificationEventAttrName + " Count changed to " + triggerValueStr;
                        else
                            msg = notificationEventAttrName + " Changed to " + triggerValueStr;
                        break;
                    case NotificationType.Criteria:
                        // Criteria messages use the raw trigger.value and not the transformed
                        // string computed above.
                        msg = $"{notificationEventAttrName} {GetOperatorName((ComparisonOperator)trigger.triggerOperator)} {trigger.value} {preferedSuffix}";
                        break;
                    default:
                        // Unhandled types fall back to just the trigger value, or an empty string.
                        msg = triggerValueStr ?? "";
                        break;
                }
                // Example: count 3 with "Tickets", a Count-tagged "Priority" and trigger value "5"
                // gives "3 Tickets' Priority count has increased to 5".
                return includeCount ? countStr + msg : msg;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Message Error: unable to generate combined message.");
                return "";
            }
        }

        /// <summary>
        /// Renders the display name of a trigger by filling a template with placeholder values. The
        /// template is the trigger's own, or the operator mapping's for its notification type.
        /// </summary>
        public virtual string GetNameForTrigger(NotificationTrigger trigger)
        {
            string template = "";

            var fetchedNotificationName = "";

            // With no custom name, the type name comes from the shared enum display-name table.
            // That lookup is indexed by the trigger's notification type value.
            if (String.IsNullOrEmpty(triggerUtil.customNotificationName))
            {
                // Returns null when the enum table has no "NotificationType" entry.
                fetchedNotificationName = CommonEnums.enumsObjectByEnumName.ContainsKey("NotificationType") ? CommonEnums.enumsObjectByEnumName["NotificationType"][(long)trigger.notificationType].displayName : null;
            }
            else
            {
                //In case of criteria notification, notify type as attribute name is normally more suited rather than as custom notification name

                if (trigger.notificationType.EqualsAnyOf((int)NotificationType.Criteria))
                {
                    // "??" falls back only on null, so an empty friendly name is kept as empty
                    // here.
                    fetchedNotificationName = property.notificationFriendlyName ?? property.attributeDisplayName;
                }
                else
                {
                    fetchedNotificationName = triggerUtil.customNotificationName;
                }
            }

            // Placeholder names and their values are handed to DynamicContentChange. The trigger
            // value here uses no value transformer, so date triggers give a day count.
            var notifReplaceStrings = new Dictionary<string, object>()
            {
                { "propertyName", property.notificationFriendlyName ?? property.attributeDisplayName},
                { "operatorName", GetOperatorName(((ComparisonOperator)trigger.triggerOperator)) },
                { "triggerValue", GetTransformedTriggerValue(trigger) },
                { "suffix", preferedSuffix },
                { "notifTypeName", fetchedNotificationName }
            };

            // A per-trigger template takes priority over the default template for its notification
            // type.
            if (!String.IsNullOrEmpty(trigger.customNameTemplate))
            {
                template = trigger.customNameTemplate;
            }
            else
            {
                // Looked up with product type 0. When no mapping exists, the template stays empty
                // and the resulting name is empty.
                var mapping = GetOperatorsMapping((NotificationType)trigger.notificationType);

                if (mapping != null)
                {
                    template = mapping.triggerNameTemplate;
                }
            }

            // Placeholders are substituted first, and the result is then converted from HTML to
            // plain text.
            var notificationName = EmailTemplateHandler.ConvertHTMLToText(EmailTemplateHandler.DynamicContentChange(template, notifReplaceStrings, false, true, false), true);

            // Turns any remaining non-breaking-space entities into ordinary spaces, so the name
            // reads as plain text.
            notificationName = notificationName.Replace("&nbsp;", " ");
            return notificationName;
        }

        public virtual string GetNotificationMessage(NotificationInfo notification, int count = 0)
        {
            // Only a count above 1 switches to the combined wording. Counts of 0 and 1 both give
            // the single-entity message.
            var isCountIncluded = count > 1;
            var trigger = GetTriggerFromEventTriggers(notification);

            // When no stored event trigger matches, a stand-alone trigger is assembled from the
            // notification's own value, value-attribute id and operator. This gives both message
            // builders an operator and a value.
            if (trigger == null)
            {
                trigger = new NotificationTrigger()
                {
                    value = notification.eventTriggerValue,
                    valueAttributeId = notification.eventTriggerByAttrId,
                    triggerOperator = (int)(notification.triggerOperator)
                };
            }

            var notifType = notification.notificationType;

            // The single-entity message needs the entity name and both values. The combined one
            // needs only the trigger and the count.
            return isCountIncluded ? CombinedEventMessage(trigger, count: count) : SingleEventMessage(notifType, notification.GetObjectNameOrTitle(), notification.newValue, notification.oldValue, (ComparisonOperator)trigger.triggerOperator);
        }

        /// <summary>
        /// Looks the operator's integer value up in the TriggerUtil's name table.
        /// </summary>
        public virtual string GetOperatorName(ComparisonOperator tOpr)
        {
            try
            {
                return triggerUtil.operatorNames[(int)tOpr];
            }
            catch
            {
                // A null triggerUtil or a missing key ends here. The whole util is serialized into
                // the log, and an empty name is returned.
                Log.Error("Unable to get operator for trigger " + this.ToJsonString());
            }
            return "";
        }

        /// <summary>
        /// Three-level lookup into triggerUtils. A missing product, type or tag level is logged and
        /// yields null rather than throwing.
        /// </summary>
        private static TriggerUtil GetDefaultTriggerUtil(NotificationType notifType, AttributeTag attributeTag, int productType = 0)
        {
            try
            {
                return triggerUtils[productType][notifType][attributeTag];
            }
            catch (Exception)
            {
                Log.Error($"Default triggerUtil not defined. for notifType - {notifType} && attributeTag - {attributeTag}");
                return null;
            }
        }

        /// <summary>
        /// Builds a NotificationInfo that is never stored, from the given attribute, report, type
        /// and trigger. It is passed with isTemp set, so no stored event or rule is loaded.
        /// </summary>
        public static NotificationUtil GetTempNotificationUtilForTrigger(int attributeId, int reportId, NotificationType notifType, NotificationTrigger trigger)
        {
            var notification = new NotificationInfo()
            {
                reportId = reportId,
                attributeId = attributeId,
                notificationTypeString = notifType.ToString(),
                eventTriggerValue = trigger.value,
                eventTriggerByAttrId = trigger.valueAttributeId
            };

            return GetUtilForNotification(notification, true);
        }

        /// <summary>
        /// Creates and fills the per-notification state that the instance methods depend on. The
        /// attribute and report config are loaded first, because the suffix choice and TriggerUtil
        /// lookup need the attribute.
        /// </summary>
        public static NotificationUtil GetUtilForNotification(NotificationInfo notification, bool isTemp = false, NotificationRule rule = null)
        {
            var notificationUtil = new NotificationUtil();

            notificationUtil.property = AttributesCache.GetAttributeInfo(notification.reportId, notification.attributeId);

            // Stored notifications load their event by id and then the rule named by that event.
            // The event must therefore resolve before its ruleId is read.
            if (!isTemp)
            {
                notificationUtil.notifEvent = NotificationEvent.GetEvent(notification.eventId);
                notificationUtil.notifRule = NotificationRule.GetRule(notificationUtil.notifEvent.ruleId);
            }
            else if (rule != null)
            {
                notificationUtil.notifRule = rule;
                notificationUtil.notifEvent = notificationUtil.notifRule.notificationEvents[notificationUtil.property.attributeId];
            }

            notificationUtil.isMissedOut = (NotificationStatus)notification.status == NotificationStatus.Missedout;
            // The report config is fetched with 0 as its second argument.
            notificationUtil.reportConfig = ReportConfigCache.Get((int)notification.reportId, 0);
            // Date attributes always use "day"/"days". Other attributes take their suffixes from
            // the attribute's client transformer.
            var suffixes = notificationUtil.property.valueInfo == ValueInfo.DateTime ? new List<string> { "day", "days" } : AttributesCache.GetAttributeSuffixes(notificationUtil.property.clientTransformer);
            double triggerCount = 0;

            // Only threshold-style types such as Before, After and Criteria parse the trigger
            // value as a number. Change, due, info, increment and decrement types keep
            // triggerCount at 0.
            if (!notification.notificationType.EqualsAnyOf(NotificationType.Onchange, NotificationType.Ondue, NotificationType.Info, NotificationType.Ondecrement, NotificationType.Onincrement))
            {
                if (notification.eventTriggerValue != null && !notification.eventTriggerValue.ToString().IsNullOrEmpty())
                    triggerCount = Convert.ToDouble(notification.eventTriggerValue);
            }

            notificationUtil.suffixes = suffixes;
            // A non-null fourth suffix always wins. Otherwise the plural is used when triggerCount
            // is above 1. Example: a date Before trigger of "3" gives "days", "1" gives "day", and
            // an Onchange trigger always gets "day".
            notificationUtil.preferedSuffix = suffixes != null ? suffixes.ElementAtOrDefault(3) != null ? suffixes[3] : triggerCount > 1 ? suffixes[1] : suffixes[0] : "";
            // Product type 0 is used. The result is null when no default is configured for this
            // type and tag.
            notificationUtil.triggerUtil = GetDefaultTriggerUtil(notification.notificationType, (AttributeTag)notificationUtil.property.attributeTag);

            return notificationUtil;
        }

        /// <summary>
        /// Finds the stored trigger on the event that produced this notification. It returns null
        /// when no event is loaded or no candidate matches.
        /// </summary>
        public virtual NotificationTrigger GetTriggerFromEventTriggers(NotificationInfo notification)
        {
            if (this.notifEvent != null)
            {
                // The event's triggers are grouped by notification type and then by operator, both
                // as integers.
                var eventTriggers = this.notifEvent.eventTriggers[(int)notification.notificationType][(int)notification.triggerOperator];

                // With one candidate, or for Onchange notifications, the first trigger is taken
                // without comparing values.
                if (eventTriggers.Count == 1 || notification.notificationType == NotificationType.Onchange) return eventTriggers[0];

                // Otherwise candidates are matched by value text when the notification has a
                // value, for example 5 and "5" both giving "5". Failing that, they are matched by
                // value-attribute id when that id is nonzero.
                foreach (var eventTrigger in eventTriggers)
                {
                    if (notification.eventTriggerValue != null)
                    {
                        // match only if triggerValue exists and matches with notification's trigger value

                        if (eventTrigger.value != null && eventTrigger.value.ToString() == notification.eventTriggerValue.ToString())
                        {
                            return eventTrigger;
                        }
                    }
                    else if (notification.eventTriggerByAttrId != 0)
                    {
                        // match only if triggerByValueId matches with notification's valueAttributeId
                        if (eventTrigger.valueAttributeId == notification.eventTriggerByAttrId)
                        {
                            return eventTrigger;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Renders a trigger's threshold for display. It returns null when the trigger has no value
        /// string, when the value is null, or when an unexpected exception is logged.
        /// </summary>
        public virtual string GetTransformedTriggerValue(NotificationTrigger trigger, bool useValueTransformer = false, int followupNo = 0)
        {
            var reportId = reportConfig.reportId;
            var attributeId = property.attributeId;

            if (!trigger.valueStr.IsNullOrEmpty())
            {
                var val = trigger.value;
                var attributeInfo = AttributesCache.GetAttributeInfo(reportId, attributeId);
                // This local reportConfig shadows the instance property for the rest of the
                // method. It is used to reflect on the report's class type.
                var reportConfig = ReportConfigCache.Get(reportId, 0);
                // Reflection finds the report class's CLR property named after the attribute, so
                // each value can be converted to that property's type.
                var propertyType = reportConfig.classType.GetProperty(attributeInfo.attributeName).PropertyType;

                try
                {
                    // Nullable types are unwrapped, because Convert.ChangeType cannot target
                    // Nullable<T>.
                    var underlyingType = Nullable.GetUnderlyingType(propertyType);
                    if (underlyingType != null)
                    {
                        propertyType = underlyingType;
                    }

                    if (val != null)
                    {
                        // List-like values are round-tripped through JSON into a List<object>.
                        // Each element is converted and transformed, then all are joined. Example:
                        // [1,2] gives "(<t1>,<t2>)".
                        if ((val.GetType() == typeof(List<object>)) || (val is Array) || val is JArray)
                        {
                            List<string> list = new List<string>();
                            var objectList = JsonConvert.DeserializeObject<List<object>>(val.ToJsonString());

                            foreach (var item in objectList)
                            {
                                var converted = Convert.ChangeType(item, propertyType);

                                // Dynamic-value attributes call the transformer overload with
                                // extra arguments, all null or 0.
                                if (attributeInfo.valueInfo == ValueInfo.DynamicValue)
                                    list.Add(ValueTransformer.ValueTransformer.Transform(reportId, attributeId, converted, null, 0, null, null).ToString());
                                else
                                    list.Add(ValueTransformer.ValueTransformer.Transform(reportId, attributeId, converted).ToString());
                            }

                            return ("(" + string.Join(",", list) + ")");
                        }

                        // For date attributes, the trigger value is a day offset, and an empty
                        // value means 0 days.
                        if (attributeInfo.valueInfo == ValueInfo.DateTime)
                        {
                            var daysFromToday = trigger.value.ToString().IsNullOrEmpty() ? 0 : Convert.ToInt32(trigger.value);

                            // Follow-ups shift the offset. Example: a Before trigger of 7 with a
                            // follow-up of 2 days gives 5. The same follow-up on an After trigger
                            // of 7 gives 9.
                            if (followupNo > 0)
                            {
                                var followupDaysCount = trigger.GetRelativeFollowupDaysByNo(followupNo);

                                switch (triggerUtil.notifType)
                                {
                                    case NotificationType.Before:
                                        daysFromToday -= followupDaysCount;
                                        break;
                                    case NotificationType.After:
                                        daysFromToday += followupDaysCount;
                                        break;
                                    default:
                                        break;
                                }
                            }

                            // With the transformer, After offsets are negated into past dates.
                            // After 3 gives today minus 3 days and Before 3 gives today plus 3
                            // days. Without it, the bare day count is returned.
                            if (useValueTransformer)
                            {
                                daysFromToday = triggerUtil.notifType == NotificationType.After ? -daysFromToday : daysFromToday;
                                return $"{ValueTransformer.ValueTransformer.Transform(reportId, attributeId, DateTime.Today.AddDays(daysFromToday))}";
                            }
                            else
                            {
                                return $"{daysFromToday}";
                            }
                        }
                        else
                        {
                            // Other types are converted to the property's type before
                            // transforming. If conversion or transform fails, the raw value text
                            // is logged and returned.
                            try
                            {
                                val = Convert.ChangeType(val, propertyType);

                                return $"{ValueTransformer.ValueTransformer.Transform(reportId, attributeId, val)}";
                            }
                            catch
                            {
                                Log.Error($"Failed to change type of triggerValue - {val} to type - {propertyType?.Name}");

                                return $"{val}";
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Failures outside the inner conversion, such as unwrapping the type or JSON
                    // conversion, end here, and the method then returns null.
                    Log.Exception(ex, "Unable to get trigger value");
                }
            }

            return null;
        }

        // The lock object
        private static readonly object utilLock = new object();

        /// <summary>
        /// Every call through this method holds the shared static lock, so transforms made through
        /// it run one at a time across threads.
        /// </summary>
        public static string GetTransformedPropertyValue(object propertyValue, int reportId, int attributeId)
        {
            lock (utilLock)
            {
                return ValueTransformer.ValueTransformer.Transform(reportId, attributeId, propertyValue).ToString();
            }
        }

        /// <summary>
        /// Collects per-recipient mail values: the recipient and entity names and the new value in
        /// display form. For date and multi-value attributes, extra fields are added below.
        /// </summary>
        public virtual ReminderRecipientInfo GetRecipientMacrosForNotify(NotificationInfo notification, RecipientIdentity userIdentity)
        {
            ReminderRecipientInfo recipientMacros = new ReminderRecipientInfo()
            {
                recipientName = userIdentity.DisplayName,
                entityName = notification.GetObjectNameOrTitle(),
                propertyValue = GetTransformedPropertyValue(notification.newValue, Convert.ToInt32(reportConfig.reportId), Convert.ToInt32(property.attributeId)),
            };

            // The date fields are filled only when the new value really is a DateTime. Other value
            // kinds leave them unset.
            if (property.valueInfo == ValueInfo.DateTime && notification.newValue is DateTime)
            {
                DateTime newTime = (DateTime)notification.newValue;
                // Whole days between today's UTC date and the value's date, made positive. A date
                // 3 days ago and one 3 days ahead both give "3".
                double count = (DateTime.UtcNow.Date - newTime.Date).TotalDays;
                count = count < 0 ? -count : count;
                recipientMacros.propValueDate = newTime.ToShortDateString();
                recipientMacros.propValueDateCount = count.ToString();
            }

            // Added and removed counts apply only to increment and decrement types on
            // Multiple-tagged attributes. A missing item list is treated as empty.
            if (triggerUtil != null)
            {
                if (triggerUtil.notifType.EqualsAnyOf(NotificationType.Ondecrement, NotificationType.Onincrement)
                   && property.attributeTag == AttributeTag.Multiple)
                {
                    var oldValueItems = NotificationService.GetMultivalueItems(property, notification.oldValue) ?? new List<string>();
                    var newValueItems = NotificationService.GetMultivalueItems(property, notification.newValue) ?? new List<string>();

                    // Example: old {A,B} and new {B,C} give 1 removed (A) and 1 added (C).
                    recipientMacros.itemsRemovedCount = oldValueItems.Except<string>(newValueItems).ToList().Count.ToString();
                    recipientMacros.itemsAddedCount = newValueItems.Except<string>(oldValueItems).ToList().Count.ToString();
                }
            }

            return recipientMacros;
        }

        /// <summary>
        /// Collects the mail values for a trigger. It resolves the operator name and message text,
        /// builds the macro object, then fills the subject and display name, which depend on that
        /// object.
        /// </summary>
        public virtual ReminderEventInfo GetTriggerMacrosForMail(NotificationTrigger trigger, int count = 0, FollowupInfo followup = null, string policyName = null, bool defaultMsgOnly = false, MailTemplateType templateType = MailTemplateType.recipient)
        {
            // The fallback operator name is the numeric operator value as text, used when no
            // configured name exists.
            string operatorName = trigger.triggerOperator.ToString();
            // Without a follow-up, 0 is passed on, so no follow-up day shift is applied to date
            // values.
            var followupNo = followup != null ? followup.no : 0;

            string customEmailMsgContent = trigger.customNameTemplate;

            // The subject comes from the trigger's mail settings for this template type, or is
            // empty when none exist.
            string emailSubject = trigger.mailSettings.ContainsKey((int)templateType) ? trigger.mailSettings[(int)templateType].mailSubject : "";

            if (triggerUtil != null)
            {
                // A configured operator name replaces the numeric fallback only when the
                // TriggerUtil has an entry for this operator.
                operatorName = triggerUtil.operatorNames != null && triggerUtil.operatorNames.ContainsKey(trigger.triggerOperator) ? triggerUtil.operatorNames[trigger.triggerOperator] : operatorName;
                // The default mail text replaces the trigger's own template when that template is
                // empty or defaultMsgOnly is set.
                customEmailMsgContent = customEmailMsgContent.IsNullOrEmpty() || defaultMsgOnly ? triggerUtil.mailFriendlyText : customEmailMsgContent;
            }

            var emailStrings = new ReminderEventInfo()
            {
                policyName = policyName,
                propertyName = property.attributeDisplayName,
                eventName = property.notificationFriendlyName.IsNullOrEmpty() ? property.attributeDisplayName : property.notificationFriendlyName,
                notificationCount = count,
                triggerValue = GetTransformedTriggerValue(trigger, false, followupNo),
                triggerOperator = operatorName,
                suffix = preferedSuffix,
                persistentName = count > 1 ? reportConfig.displayPersistentModelName : reportConfig.displayPersistentModelNameSingular,
            };

            if (!emailSubject.IsNullOrEmpty())
            {
                // The subject template is filled from the finished macro object, registered under
                // its type's full name. This is why it must run after the object is built.
                emailStrings.eventSubject = EmailTemplateHandler.DynamicContentChange(emailSubject, new Dictionary<string, object>() { { typeof(ReminderEventInfo).FullName, emailStrings } }, true, true);
            }

            // The trigger display name is computed only when message content exists.
            // GetNameForTrigger itself reads the trigger's customNameTemplate, not this content.
            if (!customEmailMsgContent.IsNullOrEmpty())
            {
                emailStrings.triggerDisplayName = GetNameForTrigger(trigger);
            }

            return emailStrings;
        }

        /// <summary>
        /// Falls back to the product type 0 entry only when the requested product type is present
        /// but lacks this notification type. An absent product type yields null.
        /// </summary>
        public static OperatorsMapping GetOperatorsMapping(NotificationType notifType, int productType = 0)
        {
            if (operatorsMappings.ContainsKey(productType))
            {
                if (operatorsMappings[productType].ContainsKey(notifType))
                    return operatorsMappings[productType][notifType];
                else if (operatorsMappings[0].ContainsKey(notifType))
                    return operatorsMappings[0][notifType];
            }
            return null;
        }
    }

    /// <summary>
    /// Default settings for one notification type and attribute tag. These are the custom type
    /// name, the mail text and the display names of allowed operators.
    /// </summary>
    public class TriggerUtil
    {
        public virtual int configType { get; set; }

        public virtual NotificationType notifType { get; set; }

        public virtual AttributeTag attributeTag { get; set; }

        public virtual string customNotificationName { get; set; }

        public virtual string mailFriendlyText { get; set; }

        public virtual string suggestionText { get; set; }

        public virtual string infoText { get; set; }

        /// <summary>
        /// Keyed by the integer value of ComparisonOperator, as read by GetOperatorName and
        /// GetTriggerMacrosForMail.
        /// </summary>
        public virtual Dictionary<int, string> operatorNames { get; set; }
    }

    /// <summary>
    /// Per-notification-type operator settings. triggerNameTemplate is the fallback trigger name
    /// template used by GetNameForTrigger.
    /// </summary>
    public class OperatorsMapping
    {
        public virtual int configType { get; set; }

        public virtual NotificationType notifType { get; set; }

        public virtual List<ComparisonOperator> operators { get; set; }

        public virtual string triggerNameTemplate { get; set; }
    }

    /// <summary>
    /// Mail content settings for a notification type, attribute tag and mail template type, with a
    /// template id and two content strings.
    /// </summary>
    public class DefaultMailContent
    {
        public virtual int configType { get; set; }

        public virtual NotificationType notificationType { get; set; }

        public virtual AttributeTag attributeTag { get; set; }

        public virtual MailTemplateType templateType { get; set; }

        public virtual int templateId { get; set; }

        public virtual string triggerContent { get; set; }

        public virtual string followupContent { get; set; }
    }

    /// <summary>
    /// A named mail structure, with its data held as a string.
    /// </summary>
    public class MailStructure
    {
        public virtual int configType { get; set; }

        public virtual string structureName { get; set; }

        public virtual string structureData { get; set; }
    }
}
