/*
 * Represents a stored notification trigger tied to a notification event. It holds a type, an
 * operator, and either a literal value or another attribute to compare against, along with mail
 * templates and an optional follow-up rule. The literal value lives in dynamicValues under "value"
 * and is mirrored into valueStr. SaveTrigger validates, names, numbers and inserts a new trigger,
 * creating its follow-up rule first. UpdateTrigger re-creates that rule and updates the existing
 * row.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using NHibernate;
using NHibernate.Criterion;

using Npgsql;
using System.Linq.Expressions;

using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;

using Zalmevan.Common.Extensions;

using Quartz;


using Zalmevan.ProductCore.Essentials.QueryBuilder;
using System.Security.Cryptography;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Essentials.Followups;
using Zalmevan.ProductCore.AutomatedDataCollection.JsonCustomNhibernateType;
using Zalmevan.ProductCore.Essentials.License;
using Newtonsoft.Json;
using Zalmevan.ProductCore.DataBase;

namespace Zalmevan.ProductCore.Essentials.PropertyNotifications
{
    public class NotificationTrigger
    {
        private string notificationTypeStr { get; set; }
        private string userContent { get; set; }
        private string adminContent { get; set; }
        private string userMailSubject { get; set; }
        private string adminMailSubject { get; set; }

        public virtual long triggerId { get; set; }
        public virtual string triggerName { get; set; }
        public virtual long eventId { get; set; }
        public virtual int notificationType { get; set; }
        public virtual int triggerOperator { get; set; }
        /// <summary>
        /// Text form of value for the database column. The setter discards what it is given, so
        /// after loading, value comes from dynamicValues and not from this column.
        /// </summary>
        public virtual string valueStr
        {
            get
            {
                if (value == null) return null;
                // A list is written as its JSON items, the same text a stored JArray gives.
                return value is System.Collections.IList ? value.ToJsonString() : value.ToString();
            }
            set { }
        }

        /// <summary>
        /// Backed by dynamicValues["value"], so it is stored inside that JSON column. Assigning
        /// null is ignored and leaves any earlier value in place.
        /// </summary>
        public virtual object value
        {
            get
            {
                return GetFromObjectValue("value");
            }
            set
            {
                SetToObjectValue("value", value);
            }
        }

        public virtual int valueAttributeId { get; set; }
        public virtual string message { get; set; }
        public virtual QueryRule restriction { get; set; }
        public virtual string restrictionName { get; set; }
        public virtual string customInfoText { get; set; }
        public virtual string customNameTemplate { get; set; }
        public virtual bool allowInitialEvents { get; set; }
        public virtual bool operatorChangeAllowed { get; set; }
        public virtual int parentTriggerId { get; set; }
        public virtual bool monitorActions { get; set; }
        public virtual bool isEnabled { get; set; }
        public virtual bool isSelected { get; set; }
        public virtual Dictionary<int, MailTemplateSettings> mailSettings { get; set; }
        public virtual int followupId { get; set; }
        public virtual Dictionary<string, object> dynamicValues { get; set; }
        public virtual string clientCustomSubject { get; set; }

        private FollowupRule _followupSettings { get; set; }
        public virtual FollowupRule followupSettings
        {
            get
            {
                // Loads on first read when a followupId exists. If the cache is later set to null
                // while followupId is non-zero, the next read loads the rule again.
                if (_followupSettings == null && followupId != 0)
                {
                    _followupSettings = FollowupHandler.GetRule(followupId);
                }

                return _followupSettings;
            }
            set { _followupSettings = value; }
        }

        private object GetFromObjectValue(string key)
        {
            return dynamicValues == null || !dynamicValues.ContainsKey(key) ? null : dynamicValues[key];
        }

        private void SetToObjectValue(string key, object value)
        {
            if (value == null) return;

            if (dynamicValues == null) dynamicValues = new Dictionary<string, object>();
            if (dynamicValues.ContainsKey(key)) dynamicValues[key] = value;
            else dynamicValues.Add(key, value);
        }

        public virtual bool SaveTrigger(int reportId, NotificationEvent notifEvent, NotificationUtil notifUtil = null, bool isDefault=false, List<string> errorMsg=null)
        {
            try
            {
                Configurations.Attributes.Attributes attrInfo = AttributesCache.GetAttributeInfo(reportId, notifEvent.attributeId);
                if (!ValidTriggerValues(reportId, attrInfo, errorMsg)) return false;

                if (notifUtil != null)
                {
                    this.triggerName = notifUtil.GetNameForTrigger(this);
                }
                if (!isDefault)
                {
                    // Resetting id to 0 keeps it at or above zero, which CreateFollowupRule
                    // requires before it calls FollowupHandler.AddRule. Default triggers keep
                    // their given triggerId and rule id.
                    if (followupSettings != null) followupSettings.id = 0;
                    this.triggerId = NotificationService.NOTIFICATION_TRIGGER_START_INDEX + SequenceIdGenerator.GetNext<NotificationTrigger>();
                }
                // Runs before the insert so the followupId returned by FollowupHandler.AddRule is
                // saved in the same row.
                CreateFollowupRule(notifEvent.notifyTime);
                this.eventId = notifEvent.eventId;
                if(isDefault)
                {
                    // Comma-separated default text is split into a list, with items turned into
                    // integers for ps-enums attributes. For example, "1, 3" becomes [1, 3] for
                    // ps-enums and ["1", "3"] otherwise. A non-numeric ps-enums item makes
                    // Convert.ToInt32 throw into the catch below.
                    if (value!=null && value.ToString().Contains(","))
                    {
                        string inputType = attrInfo.inputType;
                        List<object> values = new List<object>();
                        value.ToString().Split(',').ToList().ForEach(x=> {
                            if (inputType == "ps-enums") values.Add(Convert.ToInt32(x.Trim()));
                            else values.Add(x.Trim());
                        });
                        value = values;
                    }
                }

                DBService.Insert(this);
                return true;
            }
            catch (Exception exception)
            {
                // Exceptions from the attribute lookup, follow-up creation or insert are logged
                // and turned into a false result.
                if (errorMsg != null) errorMsg.Add($"Unable to insert trigger for event {notifEvent.eventId}");
                Log.Exception(exception);

            }
            return false;
        }

        public virtual bool ValidTriggerValues(int reportId, Configurations.Attributes.Attributes attrInfo, List<string> errorMsg=null)
        {
            // Only AttributeChange triggers are checked and every other type passes. Such a
            // trigger needs either a literal value or a value attribute.
            if (notificationType == (int)NotificationType.AttributeChange)
            {
                if (valueStr.IsNullOrEmpty() && valueAttributeId == 0)
                {
                    if (errorMsg != null) errorMsg.Add($"Both value and valueAttributeId is empty for trigger {triggerId}");
                    return false;
                }
                else if (valueAttributeId != 0)
                {
                    // Comparing against another attribute needs the same dataType and, when that
                    // attribute has a clientTransformer, the same transformer. These two failures
                    // add nothing to errorMsg.
                    Configurations.Attributes.Attributes attrInfo2 = AttributesCache.GetAttributeInfo(reportId, valueAttributeId);
                    if (attrInfo.dataType != attrInfo2.dataType) return false;
                    if(!attrInfo2.clientTransformer.IsNullOrEmpty() && attrInfo2.clientTransformer != attrInfo.clientTransformer)return false;
                }
            }
            return true;
        }

        public virtual void UpdateTrigger(int reportId, NotificationEvent notifEvent, NotificationUtil notifUtil = null)
        {
            // A triggerId of 0 means the trigger was never saved, so it goes through SaveTrigger
            // as a non-default trigger, which assigns a new id.
            if (this.triggerId == 0)
            {
                SaveTrigger(reportId, notifEvent);
            }
            else
            {
                // Reading followupSettings may load the rule first. Resetting its id to 0 lets
                // CreateFollowupRule pass it to FollowupHandler.AddRule again and store the
                // returned followupId.
                if (followupSettings != null)
                {
                    followupSettings.id = 0;
                    CreateFollowupRule(notifEvent.notifyTime);
                }
                if (notifUtil != null)
                {
                    this.triggerName = notifUtil.GetNameForTrigger(this);
                }
                DBService.Update(this);
            }

        }

        public virtual string GetDefaultNotificationType()
        {
            return notificationTypeStr;
        }

        /// <summary>
        /// Rebuilds the user and recipient templates from the private content and subject fields,
        /// overwriting those two keys and leaving any other entries.
        /// </summary>
        public virtual void InitMailContent()
        {
            if(mailSettings == null) mailSettings = new Dictionary<int, MailTemplateSettings>();
            var userMailSettings = new MailTemplateSettings()
            {
                mailContent = userContent,
                mailSubject = userMailSubject,
                type=MailTemplateType.user
            };
            var adminMailSettings = new MailTemplateSettings()
            {
                mailContent = adminContent,
                mailSubject = adminMailSubject,
                type=MailTemplateType.recipient
            };
            mailSettings[(int)MailTemplateType.user] = userMailSettings;
            mailSettings[(int)MailTemplateType.recipient] = adminMailSettings;
        }

        /// <summary>
        /// Returns the name of the compared attribute, or null when the trigger uses a literal
        /// value or the lookup yields null.
        /// </summary>
        public virtual string GetValuePropertyName(int reportId)
        {
            if (valueAttributeId != 0)
            {
                Configurations.Attributes.Attributes valAttr = AttributesCache.GetAttributeInfo(reportId, valueAttributeId);
                return valAttr?.attributeName;
            }
            return null;
        }

        /// <summary>
        /// For example, a type whose int value is 2, operator 3 and valueAttributeId 17 give
        /// "2|3|17". A null valueStr leaves the last part empty, giving "2|3|".
        /// </summary>
        public virtual string GetReferenceString(NotificationType notifType)
        {
            string referenceStr = "";
            if (valueAttributeId != 0) referenceStr = string.Join("|", (int)notifType, triggerOperator, valueAttributeId);
            else referenceStr = string.Join("|", (int)notifType, triggerOperator, valueStr);
            return referenceStr;
        }

        /// <summary>
        /// Unlike the lazy getter, this reloads whenever followupId is non-zero, replacing any
        /// cached rule.
        /// </summary>
        public virtual void GetFollowupRule()
        {
            if (followupId != 0)
            {
                followupSettings = FollowupHandler.GetRule(Convert.ToInt32(followupId));
            }
        }

        /// <summary>
        /// Needs the follow-up feature licence. Without it the cached rule is dropped but
        /// followupId is kept, so a later read can load it again.
        /// </summary>
        public virtual void CreateFollowupRule(List<int> customTime)
        {
            var featurePack = LicenseManagement.GetFeaturePack(FeatureNames.Reminder + "." + FeatureNames.FollowUps, "", 0);
            if (featurePack.isAllowed)
            {
                // customTime holds hours then minutes and needs at least two items; null means
                // midnight.
                customTime = customTime ?? new List<int>() { 0, 0 };
                if (followupSettings != null && followupSettings.id >= 0)
                {
                    TimeSpan timeSpan = new TimeSpan(customTime[0], customTime[1], 0);
                    // The default DateTime plus the span keeps only a time of day; for example,
                    // {9, 30} gives 09:30 on the minimum date.
                    DateTime time = new DateTime();
                    followupSettings.followupTime = time.Add(timeSpan);
                    followupId = FollowupHandler.AddRule(followupSettings, NotificationService.FollowupNotify);
                }
            }
            else
            {
                followupSettings = null;
            }

        }

        public virtual void UnscheduleFollowups()
        {
            // Acts only on a rule whose id is zero or more; reading followupSettings here may
            // first fetch it by followupId.
            if (followupSettings != null && followupSettings.id >= 0) FollowupHandler.TerminateFollowups(followupSettings.id);
        }

        public virtual void DeleteFollowupRule()
        {
            if (followupSettings != null && followupSettings.id >= 0) FollowupHandler.DeleteRule(followupSettings.id);
        }

        /// <summary>
        /// Sums GetNoOfDaysToAdd over frequencies in list order, stopping at the first entry whose
        /// no exceeds followupNo. For example, entries 1, 2, 3 of 2 days each with followupNo 2
        /// give 4. Returns 0 without a rule.
        /// </summary>
        public virtual int GetRelativeFollowupDaysByNo(int followupNo)
        {
            if (followupSettings != null)
            {
                int noOfDays = 0;
                foreach (FollowupInfo followupInfo in followupSettings.frequencies)
                {
                    if (followupInfo.no > followupNo) break;
                    noOfDays += followupInfo.GetNoOfDaysToAdd();
                }
                return noOfDays;
            }
            return 0;
        }

        public static NotificationTrigger GetTrigger(long triggerId)
        {
            // Id 0 skips the query. Otherwise the first row with that triggerId is returned.
            if (triggerId == 0) return null;
            return DBService.FetchDatabaseFirstItem<NotificationTrigger>(Restrictions.Eq("triggerId", triggerId));
        }
    }
}
