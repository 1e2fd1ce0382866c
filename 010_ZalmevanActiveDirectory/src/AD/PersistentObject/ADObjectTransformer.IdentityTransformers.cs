/*
 * Converts raw attribute values from a directory SearchResult into stored forms and passes each
 * result to AdDbUpdate for the target object. The property name usually has '-' replaced by '_'.
 * All transformers share one signature so they can be called interchangeably. DomainId is read
 * only by primaryGroupIdTransformer, which uses it to select a table from primaryIdMapping.
 * Multi-valued attributes are either joined into one string or copied into an array.
 * distinguishedNameIntostringTransformer can also return its string when no target object is
 * given.
 */
using Zalmevan.ActiveDirectory.Operations.Helper;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Security.Principal;
using System.Transactions;
using Zalmevan.Common.Utils;

namespace Zalmevan.ActiveDirectory.AD.PersistentObject
{
    public partial class ADObjectTransformer : ADDirectoryObject
    {
        #region transformerFunctions.



        public static void DriveNameTransformer(SearchResult result, string propertyName, dynamic objname = null, Int32 DomainId = 0, string WhichObject = null)
        {

            // Empty attributes are skipped. A value such as "H:" loses its colon and is matched
            // case-insensitively against DriveNames, then stored as an int. Values that do not
            // parse are silently dropped.
            if (result.Properties[propertyName].Count > 0)
            {
                string discard = result.Properties[propertyName][0].ToString().Replace(":", "");
                if (Enum.TryParse(discard, true, out DriveNames driveNames))
                {
                    AdDbUpdate(objname, propertyName, (int)driveNames);
                }
            }
        }
        public static void siDTransformer(SearchResult result, string propertyname, dynamic objname = null, Int32 DomainId = 0, string WhichObject = null)
        {
            string sd;
            string replacement = propertyname.Replace('-', '_');
            byte[] sid1 = (byte[])result.Properties[propertyname][0];
            sd = GetSID(sid1);
            // Further SIDs are appended with a bare comma, so two values give "A,B".
            if (result.Properties[propertyname].Count > 1)
            {
                byte[] sid = null;
                for (int i = 1; i < result.Properties[propertyname].Count; i++)
                {
                    sid = (byte[])result.Properties[propertyname][i];
                    sd = sd + "," + GetSID(sid);
                }
            }
            AdDbUpdate(objname, replacement, sd);
        }
        public static void msDsuserPrincipalNameTransformer(SearchResult result, string propertyname, dynamic objname = null, Int32 DomainId = 0, string WhichObject = null)
        {
            try
            {
                string replacement = propertyname.Replace('-', '_');

                // The value is always read from "msDS-PrincipalName", whatever propertyname holds.
                string principalName = result.Properties["msDS-PrincipalName"][0]?.ToString();
                int j = principalName.IndexOf('\\');

                // A value is stored only when a backslash follows at least one character. For
                // example, "corp\alice" gives j = 4 and is stored as "CORP\alice". A value without
                // a domain prefix is not stored.
                if (j <= 0 || j > principalName.Length - 1) return;

                var domainName = principalName.Substring(0, j).ToUpperInvariant();
                var accountName = principalName.Substring(j + 1);

                AdDbUpdate(objname, replacement, domainName + "\\" + accountName);
            }
            catch (Exception e)
            {
                // On any exception, including a null value, the raw value is stored under the
                // unmodified property name, with hyphens kept.
                Log.Info( $"{e}" );
                AdDbUpdate(objname, propertyname, result.Properties["msDS-PrincipalName"][0]?.ToString());
            }
        }
        public static void objectGUIDTransformer(SearchResult result, string propertyname, dynamic objname = null, Int32 DomainId = 0, string WhichObject = null)
        {
            Guid objectGUID;
            string replacement = propertyname.Replace('-', '_');
            try
            {
                byte[] ObjectGUID = (byte[])result.Properties[propertyname][0];
                objectGUID = new Guid(ObjectGUID);
            }
            catch
            {
                // A missing value or a byte array of the wrong length stores Guid.Empty instead of
                // throwing.
                objectGUID = Guid.Empty;
            }

            AdDbUpdate(objname, replacement, objectGUID);
        }
        public static string GetSID(byte[] value)
        {
            // Reads the binary SID from offset 0 and returns its standard string form.
            SecurityIdentifier sid = new SecurityIdentifier(value, 0);
            return sid.ToString();
        }
        public static string distinguishedNameIntostringTransformer(SearchResult result, string propertyname, dynamic objname = null, Int32 DomainId = 0, string WhichObject = null)
        {
            string query;
            string replacement = propertyname.Replace('-', '_');
            query = ActiveDirectoryClientTransform.DistinguishNameIntoName_Transformer(result.Properties[propertyname][0].ToString());

            if (result.Properties[propertyname].Count > 1)
            {
                for (int i = 1; i < result.Properties[propertyname].Count; i++)
                {
                    // Names are joined with ", ", unlike the bare comma used for SIDs.
                    query = query + ", " + ActiveDirectoryClientTransform.DistinguishNameIntoName_Transformer(result.Properties[propertyname][i].ToString());
                }
            }

            // With a target object, the joined names are stored with double quotes stripped and
            // the method returns null. Without one, the stripped string is returned and nothing is
            // stored.
            if (objname != null)
            {
                AdDbUpdate(objname, replacement, query.Replace("\"", ""));
                if (replacement.Equals("DirectReports"))
                {
                    // DirectReports also records how many values the attribute held.
                    AdDbUpdate(objname, "DirectReportsCount", result.Properties[propertyname].Count);
                }
                return null;
            }
            else
            {
                return query.Replace("\"", "");
            }
        }
        public static void primaryGroupIdTransformer(SearchResult result, string propertyname, dynamic objname = null, Int32 DomainId = 0, string WhichObject = null)
        {

            AdDbUpdate(objname, propertyname, result.Properties[propertyname][0]);


            // The group id is looked up first by domain and then by the int value of the
            // attribute. A missing key in either lookup throws.
            AdDbUpdate(objname, "primaryGroupName", primaryIdMapping[DomainId][(int)result.Properties[propertyname][0]]);
        }

        public static void stringArrayTransformer(SearchResult result, string propertyname, dynamic objname, Int32 DomainId, string WhichObject = null)
        {
            var arr = result.Properties[propertyname];
            string[] strarr = new string[arr.Count];
            // CopyTo into a string[] expects every attribute value to already be a string.
            arr.CopyTo(strarr, 0);
            AdDbUpdate(objname, propertyname, strarr);
        }
        #endregion
    }
}
