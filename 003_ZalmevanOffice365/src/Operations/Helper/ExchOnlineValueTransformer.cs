/*
 * Formats Exchange Online mailbox fields for display: inactive-day counts, last logon and logoff
 * dates, and space-separated user lists. PreInitializer registers each method with
 * ValueTransformer under a string name. Empty or sentinel values get fixed wording, and other
 * values are handed to the shared ValueTransformer or Office365ValueTransformer formatters.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Office365.Operations.Helper;
using Zalmevan.ProductCore.Essentials.ValueTransformer;
using System;
using static Zalmevan.Office365.Exchange.PersistentObjects.Mailbox;

namespace Zalmevan.Office365.Operations.Helper
{
    public class ExchOnlineValueTransformer
    {
        public static void PreInitializer()
        {
            ValueTransformer.RegisterTransformer("ExchangeTransformer_Inactive", ExchangeTransformer_Inactive, false);
            ValueTransformer.RegisterTransformer("DateTransformer_LogIn", DateTransformer_LogIn, false);
            ValueTransformer.RegisterTransformer("DateTransformer_LogOff", DateTransformer_LogOff, false);
            ValueTransformer.RegisterTransformer("ListTransformer_spaceSeparatedUsers", ListTransformer_spaceSeparatedUsers);
            ValueTransformer.RegisterTransformer("StringTransformer_spaceSeparatedUsers", StringTransformer_spaceSeparatedUsers);
        }
        public static string ExchangeTransformer_Inactive(object value, object obj = null)
        {
            if (value == null) return "";
            // The value must be a boxed int. int.MaxValue marks a mailbox that never logged in, 0
            // shows as "-", and any other count gets the day suffix.
            int val = (int)value;
            if (val == int.MaxValue)
            {
                return "Never Logged In";
            }
            else if (val == 0)
            {
                return "-";
            }
            else return ValueTransformer.Suffix_Day(value, obj);
        }
        public static string DateTransformer_LogIn(object value, object obj = null)
        {
            // DefaultDate, from the statically imported Mailbox type, is treated the same as null,
            // meaning no logon was recorded.
            if (value == null || (DateTime)value == DefaultDate)
            {
                return "Never Logged In";
            }
            else return ValueTransformer.DateTimeTransformer_withRelativeNumberOfDays(value, obj);
        }
        public static string DateTransformer_LogOff(object value, object obj = null)
        {
            if (value == null || (DateTime)value == DefaultDate)
            {
                return "Never Logged Off";
            }
            else return ValueTransformer.DateTimeTransformer_withRelativeNumberOfDays(value, obj);
        }
        public static string ListTransformer_spaceSeparatedUsers(object value, object obj = null)
        {
            if (value == null) return "-";
            string src = ((string)value);
            if (string.IsNullOrEmpty(src)) return "-";
            // The value is passed on as-is, so it must already be in the form
            // MultiValueTransformer_UsersCount expects.
            return Office365ValueTransformer.MultiValueTransformer_UsersCount(value);
        }
        public static string StringTransformer_spaceSeparatedUsers(object value, object obj = null)
        {
            if (value == null) return "-";
            string src = ((string)value);
            if (string.IsNullOrEmpty(src)) return "-";
            // Splits on single spaces into a JSON array before counting. "a b" becomes ["a","b"],
            // and a double space adds an empty entry.
            var json = src.Split(' ').ToJsonString();
            return Office365ValueTransformer.MultiValueTransformer_UsersCount(json);
        }
    }
}
