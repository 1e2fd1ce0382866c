/*
 * Keeps a static registry of reflected methods keyed by lowercased id and uses it to fill a
 * RunTimeUserDetails with the users a method returns. Add registers a DynamicUser. GetDynamicUsers
 * lowercases the details' selectedId, finds the entry through GetConfig, invokes its methodRef on
 * the details' classRef with no arguments and copies the result into SourceList. It sets
 * errorDetail when nothing comes back. RunTimeUserInfo is a plain data holder.
 */
using Zalmevan.Common.Utils;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Zalmevan.ProductCore.Essentials.Mgmt.Function.Configuration
{
    public class DynamicUser
    {
        /// <summary>
        /// Keys are lowercased globalRefId values; Dictionary.Add throws on a repeated key, so each
        /// id can be registered once.
        /// </summary>
        public static Dictionary<string, DynamicUser> dynamicUserConfig = new();
        public string globalRefId { set; get; }
        public string methodName { set; get; }
        public MethodInfo methodRef { set; get; }
        public bool isMultiValue { set; get; }
        public bool isUserObject { set; get; }

        public static void Add(DynamicUser config) => dynamicUserConfig.Add(config.globalRefId.ToLower(), config);

        /// <summary>
        /// The key is used as given, so callers pass it already lowercased; a missing key throws
        /// KeyNotFoundException, which is logged and turned into null.
        /// </summary>
        public static DynamicUser GetConfig(string key)
        {
            try
            {
                return dynamicUserConfig[key];
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return null;
            }
        }

        public static RunTimeUserDetails GetDynamicUsers(RunTimeUserDetails userDetails)
        {
            try
            {
                DynamicUser userConfig = GetConfig(userDetails.selectedId.ToLower());
                // An unknown id leaves the details untouched and still returns them; only a thrown
                // exception, such as from a null selectedId, gives null.
                if (userConfig != null)
                {
                    var users = userConfig.methodRef.Invoke(userDetails.classRef, null);
                    if (users == null)
                    {
                        userDetails.errorDetail = userDetails.displayText + " is not present";
                    }
                    else
                    {
                        // These are exact type checks: a List<object> or a List of Graph users is
                        // spread into SourceList, while anything else, other list types included,
                        // is added as one item. The empty check below also counts entries that
                        // were already in SourceList.
                        if (users.GetType() == typeof(List<object>) || users.GetType() == typeof(List<Microsoft.Graph.Models.User>))
                        {
                            if (users.GetType() == typeof(List<object>))
                                userDetails.SourceList.AddRange((List<object>)users);
                            else if (users.GetType() == typeof(List<Microsoft.Graph.Models.User>))
                                userDetails.SourceList.AddRange((List<Microsoft.Graph.Models.User>)users);

                            if (userDetails.SourceList.Count == 0)
                            {
                                userDetails.errorDetail = userDetails.displayText + " is not present";
                            }
                        }
                        else
                        {
                            userDetails.SourceList.Add(users);
                        }
                    }
                }
                return userDetails;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return null;
            }
        }

    }

    public class RunTimeUserInfo
    {
        public string id;
        public string nodeId;
        public string selectedGlobalId;
        public string className;
        public string contextColor;
        public string displayText;
        public Dictionary<string, object> idParams;
        public string itemIconClass;
    }

    public class RunTimeUserDetails
    {
        public string displayText;
        public string selectedId;
        public List<object> SourceList = new List<object>();
        public object classRef;
        public string errorDetail;
    }
}
