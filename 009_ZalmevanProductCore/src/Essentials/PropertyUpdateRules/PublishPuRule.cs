/*
 * Delivers property update rule notifications to subscriber methods that are found by name at run
 * time. Notify picks the subscribers and then calls each one through reflection. For
 * change-tracking rules they come from the snapshot callback configuration, and otherwise from the
 * rule's own class and method. PrepareForNotify walks pending history notifications and calls
 * Notify for those whose rule is being updated and whose row identifier appears among the new or
 * updated rows.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.History;

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules
{
    public class PublishPuRule
    {
        public static bool Notify(PuRule puRule, NotificationData notificationData, object modificationDetails = null)
        {
            try
            {
                // Parallel lists: the class and the method at the same index form one subscriber.
                List<string> subscriberCallbackMethods = new List<string>();
                List<string> subscriberCallbackClasses = new List<string>();
                
                if (puRule.dataRecordingTypes.Contains(PURecordingTypes.ChangeTrack))
                {
                    // Change-tracking rules use only the first source data model identifier,
                    // together with the attribute name, to find callbacks. They report false when
                    // none are configured for that pair.
                    if (Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeTrack.SnapshotConfig.IsCallbackAsked(puRule.sourceDataModelIdentifier[0], notificationData.attributeName))
                    {
                        List<Dictionary<string, string>> callbackConfigs = ChangeTrack.SnapshotConfig.callbackConfig[puRule.sourceDataModelIdentifier[0]][notificationData.attributeName];

                        foreach (Dictionary<string, string> callbackConfig in callbackConfigs)
                        {
                            subscriberCallbackClasses.Add(callbackConfig[ChangeTrack.SnapshotConfig.SUBSCRIBER_CLASS_NAME]);
                            subscriberCallbackMethods.Add(callbackConfig[ChangeTrack.SnapshotConfig.SUBSCRIBER_METHOD_NAME]);
                        }
                    }
                    else
                        return false;
                }
                else
                {
                    // Without both a class name and a method name there is nothing to call, so the
                    // rule is reported as not notified.
                    if (puRule.subscriberCallbackClass.IsNullOrEmpty() || puRule.subscriberCallbackMethod.IsNullOrEmpty())
                    {
                        return false;
                    }

                    subscriberCallbackClasses.Add(puRule.subscriberCallbackClass);
                    subscriberCallbackMethods.Add(puRule.subscriberCallbackMethod);
                }

                for (int i = 0; i < subscriberCallbackClasses.Count; i++)
                {
                    var subscriberClass = ExcelLoader.GetBaseTypeFromClassName(subscriberCallbackClasses[i]);
                    // The method is looked up by name among public static and instance members and
                    // invoked without a target object. Its arguments match
                    // PuRuleSubscriberCallback.PuRuleCallback: rule, record row, record type,
                    // attribute name and modification details.
                    var subscriberMethod = subscriberClass.GetMethod(subscriberCallbackMethods[i], BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance);
                    subscriberMethod.Invoke(null, new object[] { puRule, notificationData.recordRow, notificationData.recordType, notificationData.attributeName, modificationDetails });
                    Log.PuruleInfo($"As PuRule:{puRule.id} and attributeName:{notificationData.attributeName} is Publish type so it's triggered its method");

                }
            }
            catch (System.Exception e)
            {
                // Any failure, such as an unknown class or method, ends the loop here. Subscribers
                // earlier in the list have already run, yet the result is false.
                Log.Exception(e);
                return false;
            }
            return true;
        }

        public static void PrepareForNotify(List<int> rowUpdatingPuRuleList, Dictionary<int, Dictionary<string, List<NotificationData>>> tempHistoryNotificationData, Dictionary<string, object> rowUpdatingIdentifiersList, string tableName)
        {
            try
            {
                List<int> _rowUpdatingPuRuleList = rowUpdatingPuRuleList;

                foreach(var historyPurule in tempHistoryNotificationData)
                {
                    int historyPuruleId = historyPurule.Key;
                    Dictionary<string, List<NotificationData>> historyPuruleNotificationData =  historyPurule.Value;

                    // History notifications for rules outside the row-updating list are left
                    // untouched.
                    if (!_rowUpdatingPuRuleList.Contains(historyPuruleId))
                        continue;

                    foreach(var item in historyPuruleNotificationData)
                    {
                        Log.PuruleInfo("Looking up for identifiers " + item.Key);
                        //Get the row identity key from the incoming new/updated rows
                        if (rowUpdatingIdentifiersList.Keys.Contains(item.Key))
                        {
                            Log.PuruleInfo("Found in new or updated entry for history pu rule: " + item.Value.ToJsonString());
                            foreach (var row in item.Value)
                            {
                                // Each pending row for a matching identifier is sent with that
                                // identifier's value from the updated rows as its modification
                                // details. The rule is fetched from PuRulesCache by id, and the
                                // result of Notify is not checked.
                                PublishPuRule.Notify(PuRulesCache.puRules[historyPuruleId], row, rowUpdatingIdentifiersList[item.Key]);
                            }
                        }
                    }
                }
        
            }
            catch (System.Exception)
            {
                // Errors are logged with only the table name and are not rethrown, so
                // notifications already sent stay sent.
                Log.PuruleError("Exception while doing Notify stuff for HistoryPuRule " + tableName);
            }
        }
    }
}
