/*
 * Converts Active Directory search-result properties into dates, strings, OS version numbers and
 * country codes. Each transformer reads the named property's first value, or every value in the
 * string case. When an object is passed, it writes the converted value onto that object through
 * AdDbUpdate, using the property name with dashes turned into underscores. The date and string
 * transformers then return null; without an object they return the value. The date path also
 * records a day count through findNoOfDays, and for two listed properties a status field built by
 * enumPropertyUpdate.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Xml.Linq;
using Zalmevan.ActiveDirectory.Operations.Helper;
using Newtonsoft.Json;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;

namespace Zalmevan.ActiveDirectory.AD.PersistentObject
{
    public partial class ADObjectTransformer : ADDirectoryObject
    {
        public static DateTime? datetimeTransformer(SearchResult result, string propertyname,dynamic objname=null,int DomainId=0, string WhichObject = null)
        {
            List<string> splchecked = new List<string>() { "AccountExpires", "msDS-UserPasswordExpiryTimeComputed" };

            bool is_spl_handled_properties = splchecked.Contains(propertyname);

            enumObject eo = new enumObject() { valueToUpdate = 0, modPropertyName = "" };
            try
            {
                // The storage key swaps dashes for underscores, e.g.
                // "msDS-UserPasswordExpiryTimeComputed" becomes
                // "msDS_UserPasswordExpiryTimeComputed".
                string propertykey = propertyname.Replace('-', '_');
                DateTime? dates;
                // whenCreated and whenChanged are looked up by lowercase name and parsed from
                // their text form; every other property is first treated as a 64-bit FILETIME
                // count.
                if (propertyname.ToLower() == "whencreated" || propertyname.ToLower() == "whenchanged")
                    dates = DateTime.Parse(result.Properties[propertyname.ToLower()][0].ToString());
                else
                    try
                {
                    // If the value is not a boxed long, this cast throws and the catch below
                    // retries it as a DateTime, falling back to null.
                    long dateLongObj = (long)result.Properties[propertyname][0];
                    // A zero AccountExpires marks AccountExpiresStatus "0" but still converts,
                    // giving the 1601 epoch, which is nulled further down.
                    if (dateLongObj == 0)
                        if (propertyname == "AccountExpires")
                        {
                            AdDbUpdate(typeof(ADObjectTransformer), objname, "AccountExpiresStatus","0");
                        }
                    try{
                        // FromFileTimeUtc throws for negative counts or ones beyond
                        // DateTime.MaxValue, such as long.MaxValue, so those become null and
                        // AccountExpires is marked "0".
                        dates = DateTime.FromFileTimeUtc(dateLongObj);
                    }
                    catch{
                        dates = null;
                        if (propertyname == "AccountExpires")
                        {
                            AdDbUpdate(typeof(ADObjectTransformer), objname, "AccountExpiresStatus", "0");
                        }
                    }
                }
                    catch{
                        dynamic dateObj = result.Properties[propertyname][0];
                        if (dateObj is DateTime) {
                            dates = (DateTime)dateObj;
                        } else {
                            dates = null;
                        }
                    }
                // A zero FILETIME converts to exactly this instant, so an equal date is treated as
                // "never set" and replaced by null.
                string fileTimeNoValue = "1601-01-01 00:00:00.000";
         
                //Date is not assigned for never passwordlastset
                if (dates != null )
                {
                    if (DateTime.TryParseExact(fileTimeNoValue, "yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime fileTime))
                    {
                        int compareResult = DateTime.Compare(fileTime, dates.Value);
                        if (compareResult == 0)
                        {
                            dates = null;
                        }
                    }
                }

                if (is_spl_handled_properties)
                {
                    // The status is derived before the null check, but it is only written further
                    // down when a date exists.
                    eo = enumPropertyUpdate(dates, propertykey);
                }
                if (objname != null)
                {
                    if (dates != null)
                    {
                        AdDbUpdate(typeof(ADObjectTransformer), objname, propertykey, dates);
                        // SPNAccountInfo objects get the date but no day count.
                        if(dates != null && objname is not SPNAccountInfo)
                        findNoOfDays(dates.Value, propertykey, objname);

                        if (is_spl_handled_properties)
                        {
                            AdDbUpdate(typeof(ADObjectTransformer), objname, eo.modPropertyName, eo.valueToUpdate);
                        }
                    }
                    // With an object the value is only stored; callers receive null whether or not
                    // a date was found.
                    return null;
                }
                return dates;
            }
            catch (Exception ex)
            {
                // Any failure, such as a property with no values, is logged and yields null
                // instead of propagating.
                Log.Exception(ex);
                return null;
                
            }
        }

        public static int findNoOfDays(DateTime givenDate, string propertyName = null, dynamic objname = null)
        {
            // Only calendar dates are compared, local today against the given date's own date
            // part, and the sign is dropped: a date ten days back or ten days ahead both give 10.
            TimeSpan diff = DateTime.Now.Date - givenDate.Date;
            int days = Math.Abs((int)diff.TotalDays);
            if (objname != null)
            {
                // The count is stored under the key plus "InDaysCount", e.g.
                // "AccountExpiresInDaysCount", and 0 is returned instead of the count.
                AdDbUpdate(typeof(ADObjectTransformer), objname, propertyName + "InDaysCount", days);
                return 0;
            }
            else
                return days;
        }

        public static string stringTransformer(SearchResult result, string propertyname,dynamic objname = null,int DomainId=0, string WhichObject = null)
        {
            string strpro;
            string key = propertyname.Replace('-', '_');
            // Unlike the date path there is no catch, so a property with no values throws to the
            // caller.
            strpro = result.Properties[propertyname][0].ToString();
            if (result.Properties[propertyname].Count > 1)
            {
                for (int i = 1; i < result.Properties[propertyname].Count; i++)
                {
                    // Later values go through ToJsonString and are comma-joined after the first
                    // value's plain text.
                    strpro = strpro + "," + result.Properties[propertyname][i].ToJsonString(false);
                }
            }
            // Only the text before the first newline survives, which can cut off later joined
            // values too.
            if (strpro.Contains("\n")) strpro = strpro.Split('\n')[0];
            if (objname != null)
            {
                // Double quotes are stripped from the whole joined text before storing or
                // returning.
                AdDbUpdate(typeof(ADObjectTransformer), objname, key, strpro.Replace("\"", ""));
                return null;
            }
            else
                return strpro.Replace("\"", "");

        }
        public static void OsTransformer(SearchResult result, string propertyname, dynamic objname = null, int DomainId = 0, string WhichObject = null)
        {
            string keyname = propertyname.Replace('-', '_');
            string osVersion = result.Properties[propertyname][0].ToString();
            AdDbUpdate(typeof(ADObjectTransformer), objname, keyname, osVersion);
            // objname is required here; the major number is stored alongside the full version
            // text.
            AdDbUpdate(typeof(ADObjectTransformer), objname, "osMajorVersion", splitOsVersion(osVersion));
        }

        /// <summary>
        /// The major number of an operatingSystemVersion value such as "10.0 (19045)": the text
        /// before the first dot, space or bracket.
        /// </summary>
        public static string splitOsVersion(string osVersion)
        {
            return osVersion?.Split(new[] { '.', ' ', '(' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        }

        public static void CountryCodeTransformer(SearchResult result, string propertyname, dynamic objname = null, int DomainId = 0, string WhichObject = null)
        {
            // The value is always read from "c" whatever propertyname is, and it is stored under
            // propertyname without dash replacement.
            if (result.Properties["c"].Count > 0)
            {
                string countryCode = result.Properties["c"][0].ToString();
                CountryCode mappedCountryCode;
                // Parsing ignores case; codes that fail to parse leave the field unwritten.
                if (Enum.TryParse(countryCode, true, out mappedCountryCode))
                {
                    AdDbUpdate(typeof(ADObjectTransformer), objname, propertyname, (int)mappedCountryCode);
                }
            }
        }
    }
}
