/*
 * Logs the arguments a property update rule passes to a subscriber callback: the rule id and
 * serialized row, then the record type, attribute name and any modification details. Its
 * parameters match the arguments PublishPuRule.Notify supplies.
 */
using System;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules
{
    public class PuRuleSubscriberCallback
    {
        public static void PuRuleCallback(PuRule puRule, object auditRowObject, Type auditLogRecordType, string attributeName, object modificationDetails = null)
        {
            Log.PuruleInfo($"Received callback from PURule and respective arguments received puRuleId:{puRule.id} auditRowObject: {auditRowObject.ToJsonString()}");
            Log.PuruleInfo($"Type: {auditLogRecordType} and attributeName:{attributeName} and modificationDetails: {modificationDetails?.ToJsonString()}");
        }
    }
}
