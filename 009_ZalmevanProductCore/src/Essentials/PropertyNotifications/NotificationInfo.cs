/*
 * Holds one stored notification for an event and a single report object, and maps it to a table
 * with NHibernate. The notification type and comparison operator are saved as enum names and
 * parsed back with defaults. The trigger value, trigger attribute id and new and old values are
 * kept in the objectValues dictionary, which is stored as one JSON column. The object is
 * identified by its JSON rule list, from which a sorted key string is derived. Lookups of tenant,
 * id, name and mail read the report row, which is fetched once and cached, by reflecting on its
 * property names.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using NHibernate.Criterion;
using AppSettings = Zalmevan.ProductCore.AppEnvironment.AppSettings;

namespace Zalmevan.ProductCore.Essentials.PropertyNotifications;

public class NotificationInfo
{
    public virtual long infoId { get; set; }
    public virtual long eventId { get; set; }
    /// <summary>
    /// The getter always recomputes from objectRuleStr and the setter discards what it is given, so
    /// the mapped column is always written from the current rule string.
    /// </summary>
    public virtual string objectIdStr { get => GetObjectIdStr(objectRuleStr); set { } }
    public virtual string notificationTypeString { get; set; }
    public virtual string triggerOperatorString { get; set; }
    public virtual string? objectRuleStr { get; set; }
    public virtual int attributeId { get; set; }
    public virtual int reportId { get; set; }
    public virtual DateTime initialTime { get; set; }
    public virtual DateTime recentNotifiedAt { get; set; }
    public virtual int status { get; set; }
    /// <summary>
    /// Not mapped; filled lazily from NotificationService or by SetRowItem, then reused for the
    /// life of this instance.
    /// </summary>
    private object rowItem { get; set; }

    public virtual int eventTriggerByAttrId
    {
        // A missing key yields 0, and the constructor, GetNotificationTrigger and
        // GetTriggerReference all read 0 as "no attribute-based trigger".
        get => GetFromObjectValue(nameof(eventTriggerByAttrId)) != null ? Convert.ToInt32(GetFromObjectValue(nameof(eventTriggerByAttrId))) : 0;
        set => SetToObjectValue(nameof(eventTriggerByAttrId), value);
    }

    public virtual object? eventTriggerValue
    {
        get => GetFromObjectValue(nameof(eventTriggerValue));
        set => SetToObjectValue(nameof(eventTriggerValue), value);
    }

    public virtual object? newValue
    {
        get => GetFromObjectValue(nameof(newValue));
        set => SetToObjectValue(nameof(newValue), value);
    }
    public virtual object? oldValue
    {
        get => GetFromObjectValue(nameof(oldValue));
        set => SetToObjectValue(nameof(oldValue), value);
    }

    /// <summary>
    /// Backing store for the four properties above. It stays null until some setter receives a
    /// non-null value.
    /// </summary>
    public virtual Dictionary<string, object?>? objectValues {get; set;}

    public virtual NotificationType notificationType
    {
        get
        {
            // A null or unknown name falls back to Ondue. Enum.TryParse also accepts numeric
            // strings.
            if ( Enum.TryParse(notificationTypeString, out NotificationType result) ) return result;
            else return NotificationType.Ondue;
        }
    }
    public virtual ComparisonOperator triggerOperator
    {
        get
        {
            if ( Enum.TryParse(triggerOperatorString, out ComparisonOperator result) ) return result;
            else return ComparisonOperator.Equal;
        }
    }


    public NotificationInfo()
    {
    }

    public static NotificationInfo? GetNotification(long _infoId)
    {
        return Persistence.DBService.FetchDatabaseFirstItem<NotificationInfo>( Restrictions.Eq("infoId", _infoId) );
    }

    public static NotificationInfo? GetRecentlyNotifiedNotification(long eventId, List<ReportRule> objectRule)
    {
        // Matches on the derived objectIdStr, so the same rules in a different order still match.
        // Ties on eventId are resolved by taking the newest recentNotifiedAt.
        var conjunction = new Conjunction();
        conjunction.Add( Restrictions.Eq("eventId", eventId) );
        conjunction.Add( Restrictions.Eq("objectIdStr", GetObjectIdStr(objectRule.ToJsonString())) );
        return Persistence.DBService.FetchDatabaseFirstItem<NotificationInfo>( conjunction , new List<Order>{Order.Desc("recentNotifiedAt")});
    }

    public static NotificationInfo Temp(long eventId, int notificationType, int triggerOperator, List<ReportRule> objectRule, int reportId, int attributeId, object eventTriggerValue, int eventTriggerByAttrId)
    {
        // isTemp skips drawing a sequence id, so infoId stays 0.
        return new NotificationInfo(eventId, (NotificationType)notificationType, (ComparisonOperator)triggerOperator, objectRule, reportId, attributeId, eventTriggerValue, eventTriggerByAttrId, true);
    }

    public static NotificationInfo New(long eventId, int notificationType, int triggerOperator, List<ReportRule> objectRule, int reportId, int attributeId, object eventTriggerValue, int eventTriggerByAttrId)
    {
        return new NotificationInfo(eventId, (NotificationType)notificationType, (ComparisonOperator)triggerOperator, objectRule, reportId, attributeId, eventTriggerValue, eventTriggerByAttrId);
    }

    public virtual void UpdateTrigger(object? eventTriggerValue, int notifType, int triggerOperator)
    {
        // A null value is ignored by SetToObjectValue, so the previous trigger value survives.
        this.eventTriggerValue = eventTriggerValue;
        this.notificationTypeString = ((NotificationType)notifType).ToString();
        this.triggerOperatorString = ((ComparisonOperator)triggerOperator).ToString();
    }

    /// <summary>
    /// Builds an order-independent key from the rules' id and value pairs. For example,
    /// [{id:5,value:"a"},{id:2,value:"b"}] gives "2:b|5:a". A null or empty input returns null, and
    /// an empty JSON list returns "".
    /// </summary>
    public static string? GetObjectIdStr(string? objectRuleStr)
    {
        try{
            if(!objectRuleStr.IsNullOrEmpty()){
                List<string> tempList = new();
                // ToDictionary throws on a repeated id. That exception, like one from invalid
                // JSON, is caught below, logged, and null is returned.
                Dictionary<int, ReportRule> ReportRuleUserInput = Newtonsoft.Json.JsonConvert.DeserializeObject<List<ReportRule>>(objectRuleStr!)!.ToDictionary(x => x.id); 
                List<int> keysInOrder = ReportRuleUserInput.Keys.ToList();
                keysInOrder.Sort();
                foreach(int id in keysInOrder){
                    tempList.Add($"{id}:{ReportRuleUserInput[id].value}");
                }
                return string.Join("|", tempList);
            }
        }
        catch{
            Log.Error($"Unable to get object Id str from {objectRuleStr}");
        }
        return null;
    }

    /* Constructor */

    public NotificationInfo(long _eventId, NotificationType _type, ComparisonOperator _operator, List<ReportRule> _objectRule, int _reportId, int _attributeId, object? _eventTriggerValue, int _eventTriggerByAttrId, bool isTemp = false)
    {
        // A negative eventId draws from the "default" sequence and negates the result. Any other
        // eventId uses the type's own sequence.
        if(!isTemp)
            this.infoId = _eventId < 0? -1 * DataBase.SequenceIdGenerator.GetNext<NotificationInfo>("default")! : DataBase.SequenceIdGenerator.GetNext<NotificationInfo>()!;
        this.eventId = _eventId;
        
        this.notificationTypeString = _type.ToString();
        this.triggerOperatorString = _operator.ToString();
        this.eventTriggerValue = _eventTriggerValue;
        // Zero is never stored, so the key stays absent and the getter still reports 0.
        if(_eventTriggerByAttrId != 0)
            this.eventTriggerByAttrId = _eventTriggerByAttrId;
        this.objectRuleStr = _objectRule.ToJsonString();
        this.initialTime = DateTime.UtcNow;
        this.reportId = _reportId;
        this.attributeId = _attributeId;

    }


    /* Utilities */

    private object? GetFromObjectValue(string key)
    {
        // Returns null when either the dictionary or the key is missing.
        return objectValues != null && objectValues.ContainsKey(key) ? objectValues[key] : null;
    }

    private void SetToObjectValue(string key, object? value)
    {
        // Null values are never written, so a setter cannot clear an entry once it is set.
        if ( value != null )
        {
            objectValues ??= new Dictionary<string, object?>();
            if ( objectValues.ContainsKey(key) ) objectValues[key] = value;
            else objectValues.Add(key, value);
        }
    }


    /// <summary>
    /// Requires the row's type to have a public property with exactly this name.
    /// </summary>
    private object? GetFromRowItem(string attributeName)
    {
        if (rowItem == null)
        {
            rowItem = NotificationService.GetRowItemFromObjectRule( reportId, objectRuleStr );
        }
        var prop = rowItem.GetType().GetProperty(attributeName);
        return prop.GetValue(rowItem, null);
    }

    /// <summary>
    /// Callers can avoid the service lookup by calling SetRowItem first.
    /// </summary>
    public virtual object GetRowItem()
    {
        if (rowItem == null)
        {
            rowItem = NotificationService.GetRowItemFromObjectRule( reportId, objectRuleStr );
        }
        return rowItem;
    }
    public virtual void SetRowItem(object rowObject)
    {
        rowItem = rowObject;
    }

    public virtual NotificationTrigger? GetNotificationTrigger()
    {
        var conj = new Conjunction();
        conj.Add(Restrictions.Eq(nameof(eventId), eventId));
        // The enums are compared as their integer values.
        conj.Add(Restrictions.Eq(nameof(notificationType), (int)notificationType));
        conj.Add(Restrictions.Eq(nameof(triggerOperator), (int)triggerOperator));
        // With an attribute trigger the match is on valueAttributeId; otherwise it is on the
        // string form of the value, which then must be non-null.
        if(eventTriggerByAttrId != 0)
            conj.Add(Restrictions.Eq(nameof(NotificationTrigger.valueAttributeId), eventTriggerByAttrId));
        else
            conj.Add(Restrictions.Eq(nameof(NotificationTrigger.valueStr), eventTriggerValue!.ToString()));

        return Persistence.DBService.FetchDatabaseFirstItem<NotificationTrigger>(conj);
    }

    public virtual string GetTriggerReference()
    {
        // For example, type 1, operator 2 and value 50 give "1|2|50". With trigger attribute 7,
        // the result is "1|2|7" and the value is ignored.
        return eventTriggerByAttrId != 0 ? 
            string.Join("|", (int)notificationType, (int)triggerOperator, eventTriggerByAttrId) :
            string.Join("|", (int)notificationType, (int)triggerOperator, eventTriggerValue!);
    }

    public virtual int GetObjectTenantId()
    {
        // Resolves the report's model type and the attribute named by its tenant delegation
        // control.
        Type modelType = ReportConfigCache.GetPersistentModelType(ReportConfigCache.GetPersistentModel(reportId), true);
        var attribute = GlobalAttributeReference.Get(modelType, AppSettings.DelegationControlNameForTenant(modelType));
        object? _val = null;
        if (attribute != null) {
            _val = GetFromRowItem(attribute.attributeName);
        }
        // Returns -1 when there is no such attribute or the row value is null. The cast needs a
        // boxed int.
        return _val != null ? (int)_val : -1;
    }

    public virtual object? GetObjectId()
    {
        string? persistentModel = ReportConfigCache.GetPersistentModel(reportId);
        var list = AttributesCache.GetPrimaryKeyAttributeList(persistentModel);
        // With more than one key attribute, the second one is taken. For example, keys [tenant,
        // object] give the object key.
        if ( list.Count > 1 ) return GetFromRowItem(list[1].attributeName);
        else
        {
            // With a single key, the list is scanned from its end for a guid-typed attribute. A
            // lone non-guid key leads to null.
            list.Reverse();
            foreach ( var attr in list )
            {
                if ( attr.dataType == "guid" ) return GetFromRowItem(attr.attributeName);
            }
        }
        return null;
    }

    public virtual string GetObjectNameOrTitle()
    {
        string? persistentModel = ReportConfigCache.GetPersistentModel(reportId);
        string? attribute = AttributesCache.GetNameProperty(persistentModel);
        if ( attribute == null )
        {
            Log.Info($"Unable to get Name Attribute for the persistentModel {persistentModel}");
            // An empty string signals that the model has no name attribute. A null row value can
            // still return null below.
            return "";
        }
        return GetFromRowItem(attribute)?.ToString();
    }

    public virtual string GetObjectMail()
    {
        string? persistentModel = ReportConfigCache.GetPersistentModel(reportId);
        string? attribute = AttributesCache.GetMailProperty(persistentModel);
        if ( attribute.IsNullOrEmpty() )
        {
            Log.Info($"Unable to get Mail Attribute for the persistentModel {persistentModel}");
            return "";
        }
        // The mail property may list several attribute names separated by commas. They are tried
        // in order, and the first non-empty value wins. For example, with "workMail,homeMail" and
        // workMail null, homeMail is returned. Names are used untrimmed.
        string[] attrs = attribute.Split(",");
        foreach ( string attr in attrs)
        {
            object? mail = GetFromRowItem(attr);
            if ( !$"{mail}".IsNullOrEmpty() )
            return $"{mail}";
        }
        return "";
    }

    public virtual object[] GetIdArray()
    {
        // Carries the same three fields that Equals and GetHashCode use.
        return new object[] { eventId, notificationTypeString, objectRuleStr };
    }
    
    #region Overrides

    public override bool Equals(object? obj)
    {
        if ( obj is NotificationInfo notif )
        {
            // Identity ignores infoId and trigger settings. The raw rule JSON is compared, so
            // rules listed in a different order are not equal here, even though objectIdStr
            // matches.
            return notif?.eventId == this.eventId && notif?.notificationTypeString == this.notificationTypeString && notif?.objectRuleStr == this.objectRuleStr;
        }
        return false;
    }

    public override int GetHashCode()
    {
        // Hashes the joined fields so that hashing stays consistent with Equals.
        return string.Join("|", new List<object>{ eventId, notificationTypeString!, objectRuleStr!}).GetHashCode();
    }
    #endregion
}

/// <summary>
/// The trigger fields and old and new values have no columns of their own; they persist only
/// through objectValues. rowItem is not mapped.
/// </summary>
public class NotificationMap: NHibernate.Mapping.ByCode.Conformist.ClassMapping<NotificationInfo>
    {
        public NotificationMap()
        {
            Id(x => x.infoId);
            Property(x => x.eventId);
            Property(x => x.notificationTypeString);

            // This column is filled from the computed getter, so it tracks objectRuleStr on every
            // save.
            Property(x => x.objectIdStr, mapping => mapping.Length(4001));
            Property(x => x.objectRuleStr, mapping => mapping.Length(4001));
            Property(x => x.triggerOperatorString);
            Property(x => x.initialTime);
            Property(x => x.recentNotifiedAt);
            Property(x => x.status);
            Property(x => x.attributeId);
            Property(x => x.reportId);

            Property(x => x.objectValues, map =>
            {
                // A custom JSON type converts the dictionary to and from a json SQL column.
                map.Type<AutomatedDataCollection.JsonCustomNhibernateType.JsonType<Dictionary<string, object?>>>();
                map.Column(col => col.SqlType("json"));
            });
        }
    }
    #nullable restore
