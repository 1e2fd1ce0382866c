/*
 * Logs each call and reports every complex condition as satisfied, whatever rule, row or record
 * type is passed.
 */
using Zalmevan.Common.Utils;
using System;

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules
{
    public class ComplexCondition
    {
        public bool IsSatisfied(PuRule puRule, Object auditRowObject, Type auditLogRecordType)
        {
            Log.PuruleInfo("Complex condition called");
            return true;
        }
    }

}
