/*
 * Classifies report attributes by their input-type string and client transformer name, using
 * EqualsAnyOf membership in fixed name lists. Chart code uses these checks to decide whether an
 * attribute is a date, month, UTC time, bit mask, number or multi-value field.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.ValueTransformer;

namespace Zalmevan.ProductCore.Essentials.ReportChart.Util
{
    public static class AttributesUtil
    {
        /// <summary>
        /// These input types count as date-time; the date and month checks below also require one
        /// of them.
        /// </summary>
        public static string[] DateTimeInputTypeNames = new string[] { "date-time", "datetime-2days-delay", "datetime-future-options" };
        // Transformer Names which use Date type aggregation - if the transformer changes change the corresponding type aggregation too --->
        public static string[] DateTypeTransformerNames = new string[] { "DateTransformer_withOutTime", "DateTransformer_SubscriptionDeletionDetails", "DateTransformer_EarlyExpiredLifeCycleDetails", "DateTransformer_withNumberOfDays", "DateTransformer_withRelativeNumberOfDays", "DateTransformer_dateHumanizeWithMonthName", "DateTimeTransformer_NextLifecycleActivity" };
        // Transformer Names which use Month type aggregation  - if the transformer changes change the corresponding type aggregation too --->
        public static string[] MonthTypeTransformerNames = new string[] { "DateTransformer_MonthYear" };
        /// <summary>
        /// Bit-mask input types, which IsMultiValueTransformer treats as multi-value without
        /// checking any transformer.
        /// </summary>
        public static string[] BitMaskInputTypeNames = new string[] { "bit-mask-long", "bit-mask", "bit-mask-bitarray" };
        /// <summary>
        /// A number-type attribute with one of these transformers is excluded from
        /// IsNumberInputAttribute.
        /// </summary>
        public static string[] NotIntTransformerNames = new string[] { "MaskTransformer_License", "HourTransformer_OneHourDuration", "HourTransformer_30MinDuration", "IdTransformer_AlertPolicy" };
        /// <summary>
        /// Transformers whose values are treated as UTC times; "CreationTime" also counts by name
        /// alone.
        /// </summary>
        public static string[] UtcDateTimeTypeTransformerNames = new string[] { "DateTransformer_toLocalTime", "DateTimeTransformer_withRelativeNumberOfDays", "DateTransformer_LogIn", "DateTransformer_LogOff", "DateTransformer_PasswordExpiryDate", "DateTransformer_SubscriptionDeletionDetails", "DateTransformer_EarlyExpiredLifeCycleDetails", "NeverExpires_ClientTransfer", "DateTimeTransformer_ExpiryWithRelativeNumberOfDays" };

        /// <summary>
        /// This is an extension method, so it can be called as inputType.IsDateTimeInputType().
        /// </summary>
        public static bool IsDateTimeInputType(this string inputType)
        {
            if (inputType.EqualsAnyOf(DateTimeInputTypeNames)) return true;
            return false;
        }
        public static bool IsBitMaskInputType(string inputType)
        {
            if (inputType.EqualsAnyOf(BitMaskInputTypeNames)) return true;
            return false;
        }

        /// <summary>
        /// True for date-time types, bit-mask types and four further input types.
        /// </summary>
        public static bool IsDefaultChartSupportedInputType(string inputType)
        {
            if((IsDateTimeInputType(inputType) || IsBitMaskInputType(inputType)) || inputType.EqualsAnyOf(new string[] { "ps-ds", "tf-radio", "ps-enums", "number-input" }))
                return true;
            return false;
        }

        /// <summary>
        /// There are two gates. First, the input type must be "number-input", "storage-input" or
        /// "time-duration". Then "ResultStatusId" is always rejected, while OperationId, tenantId
        /// and NotInt transformers are rejected only when a transformer name exists. So an
        /// "OperationId" attribute with no transformer still counts as a number.
        /// </summary>
        public static bool IsNumberInputAttribute(int reportId, Attributes attribute)
        {
            if (!attribute.inputType.EqualsAnyOf(new string[] { "number-input", "storage-input", "time-duration" }))
                return false;
            var transformerName = ValueTransformer.ValueTransformer.GetClientTransformerNameForAttribute(reportId, attribute);
            if (attribute.attributeName == "ResultStatusId" || (!transformerName.IsNullOrEmpty() && 
                    (attribute.attributeName.EqualsAnyOf(new string[] { "OperationId", "tenantId" }) || transformerName.EqualsAnyOf(NotIntTransformerNames))))
                return false;
            return true;
        }

        public static bool IsDateAttribute(int reportId, Attributes attribute)
        {
            // This needs both a date-time input type and a day-level transformer; month-level
            // transformers are left out.
            if (IsDateTimeInputType(attribute.inputType) && ValueTransformer.ValueTransformer.GetClientTransformerNameForAttribute(reportId, attribute).EqualsAnyOf(DateTypeTransformerNames))
            {
                return true;
            }
            return false;
        }

        public static bool IsDateOrMonthAttribute(int reportId, Attributes attribute)
        {
            var transformerName = ValueTransformer.ValueTransformer.GetClientTransformerNameForAttribute(reportId, attribute);
            // Same as IsDateAttribute, but it also accepts month-level transformers.
            if (IsDateTimeInputType(attribute.inputType) && (transformerName.EqualsAnyOf(DateTypeTransformerNames) || transformerName.EqualsAnyOf(MonthTypeTransformerNames)))
            {
                return true;
            }
            return false;
        }

        public static bool IsUtcDateTimeAttribute(int reportId, Attributes attribute)
        {
            // The name test comes first, so "CreationTime" matches without a transformer lookup.
            if ( attribute.attributeName == "CreationTime" || ValueTransformer.ValueTransformer.GetClientTransformerNameForAttribute(reportId, attribute).EqualsAnyOf(UtcDateTimeTypeTransformerNames)) return true;
            return false;
        }

        /// <summary>
        /// Bit mask attribute will return true because it is by default a multi value transformer
        /// </summary>
        public static bool IsMultiValueTransformer(int reportId, Attributes attribute)
        {
            // True for bit-mask input types, or for attributes whose transformer is
            // "StringTransformer_Subscription".
            if (IsBitMaskInputType(attribute.inputType) || IsMultiStringValueTransformer(reportId, attribute)) return true;
            return false;
        }

        /// <summary>
        /// Used to check whether the attribute's transformer name is StringTransformer_Subscription, Bit mask-alike attributes will return false because we are currently handling bit mask by API call
        /// </summary>
        public static bool IsMultiStringValueTransformer(int reportId, Attributes attribute)
        {
            if (ValueTransformer.ValueTransformer.GetClientTransformerNameForAttribute(reportId, attribute) == "StringTransformer_Subscription") return true;
            return false;
        }
    }
}
