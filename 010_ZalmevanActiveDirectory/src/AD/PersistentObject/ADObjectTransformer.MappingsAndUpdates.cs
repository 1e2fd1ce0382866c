/*
 * Helpers shared by the Active Directory object transformers. They set an entity's property by
 * name through reflection and hold static lookup tables keyed by directory object class. They also
 * resolve an object GUID to its class and account name through the database, resolve a SID to an
 * account name through an LDAP search, and call a transformer method chosen by name. Both
 * dispatchers build a fixed five-argument array (search result, property name, entity, domain id,
 * object kind), so any transformer they reach must take those parameters in that order. Several
 * helpers log failures and return null or a default instead of throwing.
 */
using Zalmevan.ActiveDirectory.Constants;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using NHibernate.Criterion;
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Text.RegularExpressions;

namespace Zalmevan.ActiveDirectory.AD.PersistentObject
{
    public partial class ADObjectTransformer : ADDirectoryObject
    {
   
        #region Update

        /// <summary>
        /// Looks up a public property of the object's runtime type by name and assigns the value. A
        /// missing property makes GetProperty return null, so the chained call throws, and a value
        /// of the wrong type fails in SetValue. Both are caught and logged, so the caller gets no
        /// signal. A null object or name is skipped silently.
        /// </summary>
        public static void AdDbUpdate(dynamic objname, string propertyname, dynamic propertyvalue)
        {
            try
            {
                if (objname != null && propertyname != null)
                    objname.GetType().GetProperty(propertyname)
                        .SetValue(objname, propertyvalue);
            }
            catch (Exception e)
            {
                Log.Exception(e);
                Log.Info($" find property error to update : {propertyname} : {objname}");
            }
        }

        /// <summary>
        /// The form the transformers call, naming the calling class first; it sets the property
        /// as above.
        /// </summary>
        public static void AdDbUpdate(Type caller, dynamic objname, string propertyname, dynamic propertyvalue) => AdDbUpdate(objname, propertyname, propertyvalue);

        #endregion

        #region Global Dictionary Mapping Arrays

        /// <summary>
        /// Keyed by the LDAP objectClass value, each entry gives a display string, an integer code
        /// from 1 to 9 and the full name of an entity class. Several directory classes share one
        /// entity class name, so that name alone does not identify the objectClass.
        /// </summary>
        static Dictionary<string, Dictionary<string, object>> objectTypeMapping =
            new Dictionary<string, Dictionary<string, object>>
            {
                { "user", new Dictionary<string, object>()
                        {
                            { "stringValue", "User" },
                            { "intValue", 1 },
                            { "class", "Zalmevan.ActiveDirectory.AD.PersistentObject.ADUsers" }
                        }
                },

                { "group", new Dictionary<string, object>()
                        {
                            { "stringValue", "Group" },
                            { "intValue", 2 },
                            { "class", "Zalmevan.ActiveDirectory.AD.PersistentObject.ADGroups" }
                        }
                },

                { "computer", new Dictionary<string, object>()
                        {
                            { "stringValue", "Computer" },
                            { "intValue", 3 },
                            { "class", "Zalmevan.ActiveDirectory.AD.PersistentObject.ADComputers" }
                        }
                },

                { "contact", new Dictionary<string, object>()
                        {
                             { "stringValue", "Contact" },
                            { "intValue", 4 },
                            { "class", "Zalmevan.ActiveDirectory.AD.PersistentObject.ADContact" }
                        }
                },

                { "foreignSecurityPrincipal", new Dictionary<string, object>()
                        {
                             { "stringValue", "Foreign Security Principal" },
                            { "intValue", 5 },
                            { "class", "Zalmevan.ActiveDirectory.AD.PersistentObject.ADGroups" }
                        }
                },

                { "msDS-ManagedServiceAccount", new Dictionary<string, object>()
                        {
                             { "stringValue", "Managed Service Account" },
                            { "intValue", 6 },
                            { "class", "Zalmevan.ActiveDirectory.AD.PersistentObject.ADGroups" }
                        }
                },

                { "msDS-GroupManagedServiceAccount", new Dictionary<string, object>()
                        {
                             { "stringValue", "Group Managed Service Account" },
                            { "intValue", 7 },
                            { "class", "Zalmevan.ActiveDirectory.AD.PersistentObject.ADGroups" }
                        }
                },

                { "organizationalUnit", new Dictionary<string, object>()
                        {
                             { "stringValue", "OU" },
                            { "intValue", 8 },
                            { "class", "Zalmevan.ActiveDirectory.AD.PersistentObject.ADOUList" }
                        }
                },

                { "trustedDomain", new Dictionary<string, object>()
                        {
                             { "stringValue", "Trusted Domain" },
                            { "intValue", 9 },
                            { "class", "Zalmevan.ActiveDirectory.AD.PersistentObject.TrustedDomainDetails" }
                        }
                }

            };

         static Dictionary<int, Dictionary<int, string>> primaryIdMapping = new Dictionary<int, Dictionary<int, string>>();

       static Dictionary<int, Dictionary<string, int>> serverTimeZone = new Dictionary<int, Dictionary<string, int>>();

       static List<string> ouClassMapping = new List<string> { "container", "groupPolicyContainer", "organizationalUnit", "builtinDomain", "msImaging-PSPs", "rpcContainer", "lostAndFound", "msDS-QuotaContainer", "msTPM-InformationObjectsContainer" };

       static int domainId = 0;

       static bool alreadyPrinted = false;

        #endregion
        #region guid transformation

        /// <summary>
        /// Finds the persisted object whose ObjectGuid matches and returns its most specific class
        /// and its samaccountname. Users, groups, computers and contacts are queried in that order,
        /// and the first hit wins. If no table matches, a stays null and reading objectclass
        /// throws. That error and any query failure are logged, and the default value is returned.
        /// </summary>
        public static guidTransFormedValue guidTransformer(string passguid)
        {
            Log.Info("guidTransformer");
            dynamic transformedValue = null;
            string @class;
            dynamic a;
            ArrayList tempName;
            string tempString;


            try
            {
                // Normalises the GUID by removing dashes and upper-casing, so "1a2b-3c" becomes
                // "1A2B3C". No wildcards are added, so the case-insensitive like acts as an
                // equality test unless the input itself holds % or _.
                string guid = passguid.Replace("-", "").ToUpper();
                tempName = new ArrayList();
                a = DBService.GetSession().QueryOver<ADUsers>()
                    .WhereRestrictionOn(p => p.ObjectGuid)
                    .IsInsensitiveLike(guid)
                    .SingleOrDefault();
                if (a == null)
                {
                    a = DBService.GetSession().QueryOver<ADGroups>()
                        .WhereRestrictionOn(p => p.ObjectGuid)
                        .IsInsensitiveLike(guid)
                        .SingleOrDefault();
                }
                if (a == null)
                {
                    a = DBService.GetSession().QueryOver<ADComputers>()
                        .WhereRestrictionOn(p => p.ObjectGuid)
                        .IsInsensitiveLike(guid)
                        .SingleOrDefault();
                }
                if (a == null)
                {
                    a = DBService.GetSession().QueryOver<ADContact>()
                        .WhereRestrictionOn(p => p.ObjectGuid)
                        .IsInsensitiveLike(guid)
                        .SingleOrDefault();
                }

                @class = a.objectclass;
                tempString = null;

                // Splits the comma-separated class list by hand and keeps the last piece. For
                // "top,person,organizationalPerson,user" that piece is user. A trailing comma
                // leaves a null last piece, and an empty string gives a single null piece.
                for (int i = 0; i < @class.Length; i++)
                {
                    if (@class[i] != ',')
                        tempString = tempString + @class[i];
                    else
                    {
                        tempName.Add(tempString);
                        tempString = null;
                    }
                }
                // Stores the piece after the final comma, which the loop never adds.
                tempName.Add(tempString);

                guidTransFormedValue value = new guidTransFormedValue();
                value.ObjectClass = (string)tempName[(tempName.Count - 1)];
                value.ObjectName = a.samaccountname;
                transformedValue = value;

            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            // A failed lookup leaves transformedValue null, so the caller gets the default of
            // guidTransFormedValue.
            return transformedValue ?? default(guidTransFormedValue);
        }
        #endregion

        #region SIDTOName

        /// <summary>
        /// Searches the directory entry built for domainid for the object with this objectSID and
        /// returns its sAMAccountName. An unmatched SID comes back unchanged. A search failure, or
        /// a result without sAMAccountName, is logged and gives null. Errors while building the
        /// entry or the searcher happen outside the try and reach the caller.
        /// </summary>
        public static string SidToNameTransfer(string SID, int domainid)
        {
            using (DirectoryEntry de = ADCommonFunctions.directoryEntry1(domainid))
            {
                using (DirectorySearcher ds = new DirectorySearcher(de))
                {
                    ds.Filter = "(objectSID=" + EscapeLdapFilterValue(SID) + ")";
                    ds.PropertiesToLoad.Add("sAMAccountName");

                    try
                    {
                        SearchResult result = ds.FindOne();
                        if (result != null)
                        {
                            return result.Properties["sAMAccountName"][0].ToString();
                        }
                        else
                        {
                            return SID;
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Exception(e);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Rewrites asterisk, parentheses and NUL as LDAP hex escapes so they match literally in
        /// the filter. For example, a*b becomes a\2ab. Null passes through as null.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (value == null)
                return null;

            return value.Replace("*", "\\2a")
                        .Replace("(", "\\28")
                        .Replace(")", "\\29")
                        .Replace("\0", "\\00");
        }
        #endregion

        #region Updating AD Object

        /// <summary>
        /// Calls the public method named by transformer on a new ADObjectTransformer instance. A
        /// name that is not found is only logged. A wrong parameter count, or an exception thrown
        /// inside the transformer (wrapped in TargetInvocationException), is caught and logged.
        /// GetMethod runs before the try, so a name shared by overloads throws
        /// AmbiguousMatchException to the caller.
        /// </summary>
        public static void updateobject(SearchResult result, dynamic entityone, string propName, string transformer, string WhichObject, int DomainId = 0)
        {
            Type type = typeof(ADObjectTransformer);
            // Activator needs a public parameterless constructor. Passing this instance to Invoke
            // works for instance transformers and is ignored for static ones.
            object classObj = Activator.CreateInstance(type);
            var method = classObj.GetType().GetMethod(transformer);

            try
            {
                if (method != null)
                {
                    var methodArgs = new object[] { result, propName, entityone, DomainId, WhichObject };
                    method.Invoke(classObj, methodArgs);                 
                }
                else
                {
                    Log.Info($"Here {propName}: {transformer} This Method not found: {WhichObject}");
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Same dispatch as updateobject, but it passes null for the entity and the object kind and
        /// returns whatever the transformer returns. There is no try here, so lookup and invocation
        /// errors reach the caller.
        /// </summary>
        public static object updatenonReplicaobject(SearchResult result, string propName, string transformer, int domainId)
        {
            Type type = typeof(ADObjectTransformer);
            object classObj = Activator.CreateInstance(type);
            var method = classObj.GetType().GetMethod(transformer);

            if (method != null)
            {
                var methodArgs = new object[] { result, propName, null, domainId, null };
                return method.Invoke(classObj, methodArgs);
            }
            else
            {
                Log.Info(" " + transformer + " This Method not found.");
                return null;
            }
        }
        #endregion

        /// <summary>
        /// Pairs a count with a name. Writing new groupMembers() uses the struct's implicit
        /// constructor, which gives the same zero and null as these defaults.
        /// </summary>
        public struct groupMembers
        {
            public int count;
            public string name;

            public groupMembers(int countValue = 0, string nameValue = null)
            {
                count = countValue;
                name = nameValue;
            }
        }

        /// <summary>
        /// Returns the first whole-word number with an optional dotted suffix, where the number is
        /// a four-digit value starting with 2, a single digit from 2 to 9, or 10 to 13. "Windows
        /// Server 2012 R2" gives 2012 and "Windows 8.1" gives 8.1. "Version 1" and "Build 14" give
        /// Unknown. A null input throws from Regex.Match.
        /// </summary>
        internal static string ExtractVersion(string input)
        {
            Match match = Regex.Match(input, @"\b(2\d{3}|[2-9]|1[0-3])(?:\.\d+)?\b");

            if (match.Success)
            {
                return match.Value;
            }
            else
            {
                return "Unknown";
            }
        }
        #region Enum Objects

        /// <summary>
        /// Holds a property name and an integer. The default of 3 applies only when this
        /// constructor is called. Writing new enumObject() with no arguments uses the struct's
        /// zero-initialising constructor, so valueToUpdate is 0 there.
        /// </summary>
        public struct enumObject
        {
            public string modPropertyName;
            public int valueToUpdate;
            public enumObject(string modPropertyName = null, int valueToUpdate = 3)
            {
                this.modPropertyName = modPropertyName;
                this.valueToUpdate = valueToUpdate;
            }
        }

        #endregion



        #region Reverse Bit functionality

        /// <summary>
        /// Reverses the bit order inside each nibble while keeping the nibbles in place. Each
        /// nibble is first moved to the opposite half, because the full-byte reversal moves it
        /// back. For 0xB2 (1011 0010), the high part 0x0B reverses to 0xD0 and the low part 0x20
        /// reverses to 0x04, giving 0xD4 (1101 0100).
        /// </summary>
        public static byte reversBit(byte bytevalue)
        {
            byte high = (byte)((bytevalue & 0b11110000) >> 4);
            byte low = (byte)((bytevalue & 0b00001111) << 4);

            return (byte)(ReverseBits(high) | ReverseBits(low));
        }

        public static byte ReverseBits(byte inputByte)
        {
            byte result = 0;

            // Iterate over each bit
            for (int i = 0; i < 8; i++)
            {
                // Each pass shifts the result left and copies in the input's lowest bit, so input
                // bit 0 ends in bit 7. For example, 0x01 gives 0x80 and 0x0B gives 0xD0.
                result <<= 1;
                result |= (byte)(inputByte & 1);
                inputByte >>= 1;
            }

            return result;
        }

        #endregion
    }
}
