/*
 * Merges Active Directory search results for user objects into one shared dictionary keyed by the
 * objectGUID string, so values for the same object from several result sets end up combined in one
 * entry. UpdateNonRepliADUser turns each result's properties into a flat property list through
 * ADObjectTransformer.updatenonReplicaobject and addtoDictionary. The first time a GUID is seen,
 * that list becomes the entry. Later results for the same GUID are merged property by property
 * through a merge method found by reflection from the attribute's transformation type: it adds
 * integers, keeps the later date, unites comma-separated strings or keeps true flags. A static
 * lock serialises calls, and errors are logged rather than thrown. dayCountUpdate writes an
 * integer day count into the same structure directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.DirectoryServices;
using System.Reflection;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.Common.Utils;

namespace Zalmevan.ActiveDirectory.AD.PersistentObject
{
    public class AdUserNonReplicatedAttribute : ADDirectoryObject
    {
        static private IntPtr userObjectAddress;
        static private IntPtr propertyAddress;
        static private Dictionary<string, string> methodMapping = new Dictionary<string, string>() { { "datetimeTransformer", "NonReplicatedDateTime" }, { "NonReplicaCountAllDC", "NonReplicatedInt" }, { "distinguishedNameIntostringTransformer", "NonReplicatedString" }, { "stringTransformer", "NonReplicatedString" }, { "NonReplicaMemberCount", "NonReplicatedMemberMaintain" }, { "MsDsUserControllerTransformer", "MsDsUserAccountMapping" } };
        /// <summary>
        /// A single static lock, so concurrent calls cannot mutate the same UserObjectList, or any
        /// other, at the same time.
        /// </summary>
        private static readonly object lockObject = new object();

        public AdUserNonReplicatedAttribute()
        {
        }
        /// <summary>
        /// Mutates UserObjectList in place and returns that same instance, so callers can pass the
        /// result of one call into the next to fold several result collections together.
        /// </summary>
        public static Dictionary<string, Dictionary<string, dynamic>> UpdateNonRepliADUser<T>(SearchResultCollection results, Dictionary<string, Dictionary<string, dynamic>> UserObjectList, Dictionary<string, Attributes> attributeDetails, int domainID) where T : class
        {
            lock (lockObject)
            {
                try
                {
                    // These lowercase property names are skipped; objectguid is used as the key
                    // rather than stored as a value.
                    List<string> attributes = new List<string>() { "instancetype", "adspath", "primarygroupid", "objectguid" };
                    string propertyGuidName = "ObjectGuid";
                    AdUserNonReplicatedAttribute adUserNonReplicatedAttribute = new AdUserNonReplicatedAttribute();
                    foreach (SearchResult result in results)
                    {
                        // A result without an objectGUID cannot be keyed and is ignored.
                        if (result.Properties[propertyGuidName].Count != 0)
                        {
                            // The GUID is built from the raw bytes, and its ToString form
                            // (lowercase, hyphenated) is the key used everywhere in this class.
                            Guid ObjectGuidHex = new Guid((byte[])result.Properties[propertyGuidName][0]);
                            Dictionary<string, dynamic> propertyList = new Dictionary<string, dynamic>();
                            foreach (string dataResult in result.Properties.PropertyNames)
                            {
                                if (!attributes.Contains(dataResult))
                                {
                                    // attributeDetails is keyed with underscores where AD names
                                    // use hyphens. A property with no entry throws here; the outer
                                    // catch logs it and stops processing the rest of the
                                    // collection.
                                    Attributes attribute = attributeDetails[dataResult.Replace('-', '_')];
                                    if (result.Properties[dataResult].Count > 0)
                                    {
                                        // The attribute name is converted back to hyphen form for
                                        // reading from the SearchResult.
                                        var returnValue =  ADObjectTransformer.updatenonReplicaobject(result, attribute.attributeName.Replace('_', '-'), attribute.dataTransformationTypeString, domainID);
                                        addtoDictionary(dataResult, propertyList, returnValue);
                                    }
                                    else
                                    {
                                        // A property present with no values is still recorded, as
                                        // null, so merge methods see the key.
                                        addtoDictionary(dataResult, propertyList, null);
                                    }
                                }
                            }

                            // Merge only when the object already has an entry; otherwise the new
                            // list is stored as is.
                            if (UserObjectList.ContainsKey(ObjectGuidHex.ToString()))
                            {
                                // The keys include any extra keys addtoDictionary created, such as
                                // memberofnames. Each one needs its own attributeDetails entry, or
                                // the lookup throws and the inner catch logs and skips only that
                                // property.
                                foreach (string propertyName in propertyList.Keys)
                                {
                                    try
                                    {
                                        MethodInfo method = null;
                                        Attributes attribute = attributeDetails[propertyName.Replace('-', '_')];
                                        // A "default" type has no merge method, so the value
                                        // already stored for the object is kept and the new one is
                                        // dropped.
                                        if (attribute.dataTransformationTypeString != "default")
                                        {
                                            // An unmapped transformation type makes the dictionary
                                            // indexer throw; the inner catch logs it and moves on
                                            // to the next property.
                                            method = adUserNonReplicatedAttribute.GetType().GetMethod(methodMapping[attribute.dataTransformationTypeString]);
                                        }
                                        if (method != null)
                                        {
                                            object[] parameters = new object[] { UserObjectList, ObjectGuidHex, propertyList, propertyName };
                                            dynamic returnValue = method.Invoke(adUserNonReplicatedAttribute, parameters);
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        Log.Exception(e);
                                    }
                                }
                            }
                            else
                            {
                                // The list object itself becomes the entry, so later merges for
                                // this GUID modify it in place.
                                UserObjectList.Add(ObjectGuidHex.ToString(), propertyList);
                            }

                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                }
                return UserObjectList;
            }
        }
        /// <summary>
        /// Adds one property to the list, expanding two special properties into several keys. A
        /// duplicate key, or a null value for either special property, throws and is logged, and
        /// nothing more is added for that property.
        /// </summary>
        static public void addtoDictionary(string propertyname, Dictionary<string, dynamic> propertyList, dynamic value)
        {
            try
            {
                // memberof is split into a count, stored under memberof, and a name string, stored
                // under memberofnames. These are read from the transformer's result as dynamic
                // members.
                if (propertyname == "memberof")
                {
                    propertyList.Add(propertyname, value.gorupCount);
                    propertyList.Add("memberofnames", value.Name);
                }
                else if (propertyname == "msds-user-account-control-computed")
                {
                    // The value is enumerated as string-to-bool pairs, and each pair becomes its
                    // own key in the property list.
                    foreach (KeyValuePair<string, bool> propertyNamePair in value)
                    {
                        propertyList.Add(propertyNamePair.Key.ToString(), propertyNamePair.Value);
                    }
                }
                else
                {
                    propertyList.Add(propertyname, value);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }
        /// <summary>
        /// The count and the names are merged together because addtoDictionary produced both from
        /// memberof. If the count step throws, the names step is skipped too.
        /// </summary>
        static public void NonReplicatedMemberMaintain(Dictionary<string, Dictionary<string, dynamic>> UserObjectList, Guid ObjectGuidHex, Dictionary<string, dynamic> propertyList, string propertyname)
        {
            try
            {
                NonReplicatedMemberCountMaintain(UserObjectList, ObjectGuidHex, propertyList, propertyname);
                NonReplicatedMemberNameMaintain(UserObjectList, ObjectGuidHex, propertyList, "memberofnames");
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

        }
        /// <summary>
        /// Keeps the larger count rather than summing. For example, existing 3 and new 5 gives diff
        /// 2, so 3 + 2 = 5; existing 5 and new 3 gives diff -2, so 5 stays.
        /// </summary>
        static public void NonReplicatedMemberCountMaintain(Dictionary<string, Dictionary<string, dynamic>> UserObjectList, Guid ObjectGuidHex, Dictionary<string, dynamic> propertyList, string propertyname)
        {
            if (UserObjectList[ObjectGuidHex.ToString()].ContainsKey(propertyname))
            {
                int existing = UserObjectList[ObjectGuidHex.ToString()][propertyname];
                int newValue = propertyList[propertyname];
                int diff = newValue - existing;
                if (diff > 0)
                {
                    UserObjectList[ObjectGuidHex.ToString()][propertyname] = existing + Math.Abs(diff);
                }
            }
            else
            {
                UserObjectList[ObjectGuidHex.ToString()].Add(propertyname, (int)propertyList[propertyname]);
            }
        }
        /// <summary>
        /// Has no catch of its own; exceptions go to NonReplicatedMemberMaintain's handler.
        /// </summary>
        static public void NonReplicatedMemberNameMaintain(Dictionary<string, Dictionary<string, dynamic>> UserObjectList, Guid ObjectGuidHex, Dictionary<string, dynamic> propertyList, string propertyname)
        {
            dynamic existing;
            dynamic newValue = propertyList[propertyname];
            string[] newValues = newValue.Split(',');

            if (UserObjectList[ObjectGuidHex.ToString()].ContainsKey(propertyname))
            {
                existing = UserObjectList[ObjectGuidHex.ToString()][propertyname];
                string[] existvalues = existing.Split(',');
                // Concat then Distinct keeps first-seen order without sorting: "a,b" merged with
                // "b,c" gives "a,b,c".
                IEnumerable<string> union = existvalues.Concat<string>(newValues).Distinct<string>();
                UserObjectList[ObjectGuidHex.ToString()][propertyname] = string.Join(",", union);
            }
            else
            {
                UserObjectList[ObjectGuidHex.ToString()].Add(propertyname, (string)propertyList[propertyname]);
            }
        }
        /// <summary>
        /// Adds the counts from each merged result: existing 2 and new 3 store 5. A null on either
        /// side fails the int conversion and is logged, leaving the entry unchanged.
        /// </summary>
        static public void NonReplicatedInt(Dictionary<string, Dictionary<string, dynamic>> UserObjectList, Guid ObjectGuidHex, Dictionary<string, dynamic> propertyList, string propertyname)
        {
            try
            {
                if (UserObjectList[ObjectGuidHex.ToString()].ContainsKey(propertyname))
                {
                    int existing = UserObjectList[ObjectGuidHex.ToString()][propertyname];
                    int newValue = propertyList[propertyname];
                    UserObjectList[ObjectGuidHex.ToString()][propertyname] = existing + newValue;
                }
                else
                {
                    UserObjectList[ObjectGuidHex.ToString()].Add(propertyname, (int)propertyList[propertyname]);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }
        /// <summary>
        /// Once a flag is true for an object it stays true. Existing false with new true becomes
        /// true; existing true with new false stays true.
        /// </summary>
        static public void MsDsUserAccountMapping(Dictionary<string, Dictionary<string, dynamic>> UserObjectList, Guid ObjectGuidHex, Dictionary<string, dynamic> propertyList, string propertyname)
        {
            try
            {
                if (UserObjectList[ObjectGuidHex.ToString()].ContainsKey(propertyname))
                {
                    if ((bool)UserObjectList[ObjectGuidHex.ToString()][propertyname] != (bool)propertyList[propertyname])
                    {
                       if ((bool)propertyList[propertyname] == true)
                            UserObjectList[ObjectGuidHex.ToString()][propertyname] = (bool)propertyList[propertyname];
                    }
                }
                else
                {
                    UserObjectList[ObjectGuidHex.ToString()].Add(propertyname, (bool)propertyList[propertyname]);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }
        /// <summary>
        /// Keeps the latest date seen. A null stored value is replaced by any non-null date, and a
        /// null new value never overwrites.
        /// </summary>
        static public void NonReplicatedDateTime(Dictionary<string, Dictionary<string, dynamic>> UserObjectList, Guid ObjectGuidHex, Dictionary<string, dynamic> propertyList, string propertyname)
        {
            try
            {
                if (UserObjectList[ObjectGuidHex.ToString()].ContainsKey(propertyname))
                {
                    DateTime? existing = UserObjectList[ObjectGuidHex.ToString()][propertyname];
                    DateTime? newValue = propertyList[propertyname];

                    if (existing == null && newValue != null)
                    {
                        UserObjectList[ObjectGuidHex.ToString()][propertyname] = (DateTime?)propertyList[propertyname];
                    }
                    else if (existing < newValue && newValue != null)
                    {
                        UserObjectList[ObjectGuidHex.ToString()][propertyname] = (DateTime?)propertyList[propertyname];
                    }
                }
                else
                {
                    UserObjectList[ObjectGuidHex.ToString()].Add(propertyname, (DateTime?)propertyList[propertyname]);
                }
                if (propertyname == "msds-userpasswordexpirytimecomputed")
                {
                    ADObjectTransformer.enumObject returnvalue = new ADObjectTransformer.enumObject();
                    returnvalue = ADObjectTransformer.enumPropertyUpdate((DateTime?)UserObjectList[ObjectGuidHex.ToString()][propertyname], propertyname);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

        }
        /// <summary>
        /// Unlike the merge methods, this overwrites any existing value, and it creates the
        /// object's entry if the GUID is new. Returns false when an error is logged.
        /// </summary>
        static public bool dayCountUpdate(string propertyname, Dictionary<string, Dictionary<string, dynamic>> UserObjectList, Guid ObjectGuidHex, dynamic value)
        {
            try
            {
                // Null becomes 0 days.
                if (value == null)
                    value = (int)0;
                // A boxed DateTime matches this test, so a date becomes a day count via
                // findNoOfDays. Any value that is neither an int nor a date fails the cast below,
                // and the method returns false.
                if (value is DateTime?)
                    value = ADObjectTransformer.findNoOfDays((DateTime)value, null, null);
                if (UserObjectList.ContainsKey(ObjectGuidHex.ToString()))
                {
                    if (UserObjectList[ObjectGuidHex.ToString()].ContainsKey(propertyname))
                    {
                        UserObjectList[ObjectGuidHex.ToString()][propertyname] = (int)value;
                    }
                    else
                    {
                        UserObjectList[ObjectGuidHex.ToString()].Add(propertyname, (int)value);
                    }
                }
                else
                {
                    Dictionary<string, dynamic> propertyList = new Dictionary<string, dynamic>() { { propertyname, (int)value } };
                    UserObjectList.Add(ObjectGuidHex.ToString(), propertyList);
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }

        /// <summary>
        /// Unlike the member-name merge, this produces a sorted set. "b,a" merged with "c,a" gives
        /// "a,b,c". A null stored or new value throws on ToString, is logged, and leaves the entry
        /// unchanged.
        /// </summary>
        public static void NonReplicatedString(Dictionary<string, Dictionary<string, dynamic>> UserObjectList, Guid ObjectGuidHex, Dictionary<string, dynamic> propertyList, string propertyname)
        {
            try
            {
                if (UserObjectList[ObjectGuidHex.ToString()].ContainsKey(propertyname))
                {
                    string[] existing = UserObjectList[ObjectGuidHex.ToString()][propertyname].ToString().Split(',');
                    string[] newValue = propertyList[propertyname].ToString().Split(',');

                    HashSet<string> mergedSet = new HashSet<string>(existing);
                    HashSet<string> newSet = new HashSet<string>(newValue);
                    mergedSet.UnionWith(newSet);

                    // OrderBy with the default string comparer sorts culture-sensitively, not
                    // ordinally.
                    string[] mergedArray = mergedSet.OrderBy(s => s).ToArray(); // Sort and convert back to an array
                    string mergedString = string.Join(",", mergedArray);

                    UserObjectList[ObjectGuidHex.ToString()][propertyname] = mergedString;
                }
                else
                {
                    UserObjectList[ObjectGuidHex.ToString()].Add(propertyname, (string)propertyList[propertyname]);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

        }
    }
}
