/*
 * Handles sync changes for selected User attributes that need more than a plain copy. A handler
 * either derives extra fields on the new directory object or rewrites related database rows. A
 * static two-level table maps an object type id and an attribute id to a handler. Callers test a
 * pair with HasHandling and run it with Handle, passing the old object, the new object and a
 * changes dictionary keyed by property name. Handlers write fields through the reflection setters
 * in DirectoryObjectType.User.properties, and most of them catch and log their own exceptions
 * instead of throwing.
 */
using Newtonsoft.Json;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.Office365.DataContracts;
using Newtonsoft.Json.Linq;
using Zalmevan.Common.Utils;
using ThisPropId = Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.User;
using Zalmevan.Office365.Constants;
using static Zalmevan.Office365.Constants.DirectoryObjectType;
using System.Reflection;
using System.Text.RegularExpressions;
using Zalmevan.Common.Extensions;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.Data;
using NHibernate;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;

namespace Zalmevan.Office365.Operations.Sync
{
    /// <summary>
    /// All members are static, so the handler table and every handler are shared across all callers
    /// and tenants.
    /// </summary>
    public class SpecialCaseProperties
    {
        /// <summary>
        /// The outer key is the object type id and the inner key is the attribute id. The handler
        /// receives the old object, the new object and the changes dictionary, and returns a bool
        /// that Handle passes straight back to its caller.
        /// </summary>
        static Dictionary<int, Dictionary<int, Func<DirectoryObject, DirectoryObject, Dictionary<string, object>, bool>>> specialAttributeHandler;
        /// <summary>
        /// The attribute ids are resolved from AttributesCache when the type is first used, so
        /// every attribute name here must be known to that cache. An exception thrown in a static
        /// constructor makes the whole class unusable, surfacing as TypeInitializationException.
        /// Only User entries are registered; DeviceOwner_Handler and DeviceUser_Handler are not
        /// entered in the table.
        /// </summary>
        static SpecialCaseProperties()
        {
            specialAttributeHandler = new Dictionary<int, Dictionary<int, Func<DirectoryObject, DirectoryObject, Dictionary<string, object>, bool>>>();
            specialAttributeHandler[DirectoryObjectType.User.id] = new Dictionary<int, Func<Office365.Operations.Reporter.Azure.DirectoryObject.DirectoryObject, Office365.Operations.Reporter.Azure.DirectoryObject.DirectoryObject, Dictionary<string, object>, bool>>();
            specialAttributeHandler[DirectoryObjectType.User.id][AttributesCache.GetAttributeInfo(DirectoryObjectType.User.classType.FullName, nameof(ThisPropId.assignedPlans), false).attributeId] = AssignedPlans_Handler;
            specialAttributeHandler[DirectoryObjectType.User.id][AttributesCache.GetAttributeInfo(DirectoryObjectType.User.classType.FullName, nameof(ThisPropId.assignedLicenses), false).attributeId] = AssignedLicenses_Handler;
            specialAttributeHandler[DirectoryObjectType.User.id][AttributesCache.GetAttributeInfo(DirectoryObjectType.User.classType.FullName, nameof(ThisPropId.passwordPolicies), false).attributeId] = PasswordPolicies_Handler;
            specialAttributeHandler[DirectoryObjectType.User.id][AttributesCache.GetAttributeInfo(DirectoryObjectType.User.classType.FullName, nameof(ThisPropId.thumbnailPhoto), false).attributeId] = ThumbnailPhoto_Handler;
            specialAttributeHandler[DirectoryObjectType.User.id][AttributesCache.GetAttributeInfo(DirectoryObjectType.User.classType.FullName, nameof(ThisPropId.userPrincipalName), false).attributeId] = UserPrincipalName_Handler;

            // Both attributes share ErrorType_Handler. That handler also reads
            // onPremisesProvisioningErrors from changes, so a change to either attribute
            // recomputes every error field on the user.
            specialAttributeHandler[DirectoryObjectType.User.id][AttributesCache.GetAttributeInfo(DirectoryObjectType.User.classType.FullName, "serviceProvisioningErrors", false).attributeId] = ErrorType_Handler;
            specialAttributeHandler[DirectoryObjectType.User.id][AttributesCache.GetAttributeInfo(DirectoryObjectType.User.classType.FullName, "licenseAssignmentStates", false).attributeId] = ErrorType_Handler;

            // One delegate instance serves five attributes. The generic handler writes all five
            // enum fields in every call, so whichever of these attributes triggers it, all five
            // are refreshed together.
            var dirObjPropertiesHandlerFunc = new Func<Office365.Operations.Reporter.Azure.DirectoryObject.DirectoryObject, Office365.Operations.Reporter.Azure.DirectoryObject.DirectoryObject, Dictionary<string, object>, bool>(DirObjProps_GerenricHandler);
            specialAttributeHandler[DirectoryObjectType.User.id][AttributesCache.GetAttributeInfo(DirectoryObjectType.User.classType.FullName, "userType", false).attributeId] = dirObjPropertiesHandlerFunc;
            specialAttributeHandler[DirectoryObjectType.User.id][AttributesCache.GetAttributeInfo(DirectoryObjectType.User.classType.FullName, "consentProvidedForMinor", false).attributeId] = dirObjPropertiesHandlerFunc;
            specialAttributeHandler[DirectoryObjectType.User.id][AttributesCache.GetAttributeInfo(DirectoryObjectType.User.classType.FullName, nameof(ThisPropId.ageGroup), false).attributeId] = dirObjPropertiesHandlerFunc;
            specialAttributeHandler[DirectoryObjectType.User.id][AttributesCache.GetAttributeInfo(DirectoryObjectType.User.classType.FullName, nameof(ThisPropId.creationType), false).attributeId] = dirObjPropertiesHandlerFunc;
            specialAttributeHandler[DirectoryObjectType.User.id][AttributesCache.GetAttributeInfo(DirectoryObjectType.User.classType.FullName, nameof(ThisPropId.legalAgeGroupClassification), false).attributeId] = dirObjPropertiesHandlerFunc;
        }
        /// <summary>
        /// Derives the guest and external flags from other keys in changes, not from the stored
        /// principal name. It always returns false.
        /// </summary>
        public static bool UserPrincipalName_Handler(Office365.Operations.Reporter.Azure.DirectoryObject.DirectoryObject oldObject, Office365.Operations.Reporter.Azure.DirectoryObject.DirectoryObject newObject, Dictionary<string, object> changes)
        {
            // Only the exact values Guest and Member change isGuestUser; any other userType, or a
            // missing or null one, leaves the flag as it was.
            if (changes.ContainsKey("userType") && changes["userType"] != null)
            {
                if (changes["userType"].ToString() == "Guest")
                {
                    DirectoryObjectType.User.properties["isGuestUser"].SetValue(newObject, true);
                }
                else if (changes["userType"].ToString() == "Member")
                {
                    DirectoryObjectType.User.properties["isGuestUser"].SetValue(newObject, false);
                }
            }

            // Any non-null externalUserState marks the user as external. Inside this branch,
            // changes must also contain userPrincipalName, because the dictionary indexer throws
            // KeyNotFoundException and this method has no catch.
            if (changes.ContainsKey("externalUserState") && changes["externalUserState"] != null)
            {
                DirectoryObjectType.User.properties["isExternalUser"].SetValue(newObject, true);
                if (changes[nameof(ThisPropId.userPrincipalName)].ToString().Contains("#EXT#"))
                {
                    // The domain is taken only from principal names containing the #EXT# marker;
                    // for other external users externalDomain is left unset.
                    string domain = Office365.Operations.Reporter.Azure.DirectoryObject.User.GetDomainName(changes[nameof(ThisPropId.userPrincipalName)].ToString());
                    DirectoryObjectType.User.properties["externalDomain"].SetValue(newObject, domain);
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true only when both the type id and the attribute id are registered. With the
        /// table built above, any type other than User yields false.
        /// </summary>
        public static bool HasHandling(DirectoryObjectType objectType, int attributeId)
        {
            if (specialAttributeHandler.ContainsKey(objectType.id) && specialAttributeHandler[objectType.id].ContainsKey(attributeId))
                return true;
            return false;
        }

        // Returns to continue execution of remaining properties.
        public static bool Handle(DirectoryObjectType objectType, int attributeId, Office365.Operations.Reporter.Azure.DirectoryObject.DirectoryObject oldObject, Office365.Operations.Reporter.Azure.DirectoryObject.DirectoryObject newObject, Dictionary<string, object> changes)
        {
            // Repeats the HasHandling check, so calling Handle for an unregistered pair is
            // harmless: it logs an error and returns false.
            if (specialAttributeHandler.ContainsKey(objectType.id) && specialAttributeHandler[objectType.id].ContainsKey(attributeId))
            {
                return specialAttributeHandler[objectType.id][attributeId](oldObject, newObject, changes);
            }
            else
            {
                Log.Error($"No splCaseHandling for objectType {objectType} attributeId {attributeId}");
                return false;
            }
        }

        /// <summary>
        /// Deserializes the registeredOwners@delta array and stamps each owner with the tenant, the
        /// device GUID and the device object id before saving it. changes["deviceId"] must be a
        /// GUID string, because both the cast and the Guid constructor throw otherwise. Each owner
        /// is saved by its own call, so an exception partway through keeps the owners already
        /// written and skips the rest. The exception is only logged, and the method always returns
        /// false.
        /// </summary>
        public static bool DeviceOwner_Handler(Office365.Operations.Reporter.Azure.DirectoryObject.DirectoryObject oldObject, Office365.Operations.Reporter.Azure.DirectoryObject.DirectoryObject newObject, Dictionary<string, object> changes)
        {
            try
            {
                List<AADDeviceOwner> aadDevOwners = JsonConvert.DeserializeObject<List<AADDeviceOwner>>(changes["registeredOwners@delta"].ToString());
                foreach (AADDeviceOwner owner in aadDevOwners)
                {
                    owner.TenantId = newObject.tenantId;
                    owner.deviceId = new Guid((string)changes["deviceId"]);
                    owner.deviceObjectId = newObject.id;

                    // A non-null removed object marks an owner dropped in this delta. Its raw JSON
                    // is kept in t_removed, the reason field is copied out, and the row is flagged
                    // as deleted rather than removed.
                    if (owner.removed != null)
                    {
                        owner.t_removed = owner.removed.ToJsonString();
                        owner.reason = (string)owner.removed["reason"];
                        owner.isDeletedOwner = true;
                    }

                    DBService.InsertIfUpdateFails(owner);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return false;
        }

        /// <summary>
        /// Same flow as DeviceOwner_Handler, but for the registeredUsers@delta array and the
        /// AADDeviceUser rows, whose removal flag is isDeletedUser.
        /// </summary>
        public static bool DeviceUser_Handler(Office365.Operations.Reporter.Azure.DirectoryObject.DirectoryObject oldObject, Office365.Operations.Reporter.Azure.DirectoryObject.DirectoryObject newObject, Dictionary<string, object> changes)
        {
            try
            {
                List<AADDeviceUser> aadDevUsers = JsonConvert.DeserializeObject<List<AADDeviceUser>>(changes["registeredUsers@delta"].ToString());
                foreach (AADDeviceUser user in aadDevUsers)
                {
                    user.TenantId = newObject.tenantId;
                    user.deviceId = new Guid((string)changes["deviceId"]);
                    user.deviceObjectId = newObject.id;
                    if (user.removed != null)
                    {
                        user.t_removed = user.removed.ToJsonString();
                        user.reason = (string)user.removed["reason"];
                        user.isDeletedUser = true;
                    }

                    DBService.InsertIfUpdateFails(user);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return false;
        }

        /// <summary>
        /// Recomputes the license bit masks from the assignedPlans JSON and replaces the user's
        /// LicenseAssigned rows with one row per plan in the new collection.
        /// </summary>
        static bool AssignedPlans_Handler(Office365.Operations.Reporter.Azure.DirectoryObject.DirectoryObject oldObject, Office365.Operations.Reporter.Azure.DirectoryObject.DirectoryObject newObject, Dictionary<string, object> changes)
        {
            try
            {
                object[] assignedPlans = JsonConvert.DeserializeObject<object[]>(changes["assignedPlans"].ToString());
                AssignedPlanCollectionInfo newCollection = new AssignedPlanCollectionInfo(newObject.tenantId, assignedPlans);
                object[] oldAssignedPlans = null;

                // The masks are set before any database work. If the delete or an insert later
                // fails, newObject still carries the new masks while the stored rows may be only
                // partly replaced.
                Office365.Constants.DirectoryObjectType.User.properties["licenseMask"].SetValue(newObject, newCollection.licenseValueMask);
                Office365.Constants.DirectoryObjectType.User.properties["disabledLicenseMask"].SetValue(newObject, newCollection.disabledLicenses);
                Office365.Constants.DirectoryObjectType.User.properties["suspendedLicenseMask"].SetValue(newObject, newCollection.suspendedLicenses);

                // Rows are keyed by objectId, not id, and the loop below overwrites each entry's
                // userId with this value.
                Guid guid = newObject.objectId;
                // A non-null oldObject means the user was seen before, so its stale rows are
                // deleted first. For a first-seen user the rows are inserted directly.
                if (oldObject != null)
                {
                    using (ISession session = DBService.GetSession(false))
                    {
                        // This is an HQL bulk delete with bound tenant and user parameters, run in
                        // its own session and completed before any new rows are inserted.
                        var DELETE_OLD_PLANS_QUERY = "delete from LicenseAssigned where tenantId=:tenantId and userId=:userId";
                        IQuery q = session.CreateQuery(DELETE_OLD_PLANS_QUERY)
                                          .SetParameter("tenantId", newObject.tenantId)
                                          .SetParameter("userId", guid);
                        var r = q.ExecuteUpdate();
                    }
                    oldAssignedPlans = JsonConvert.DeserializeObject<object[]>(changes["assignedPlans"].ToString());
                }

                // Entries are inserted one at a time, so a failing insert leaves the earlier plans
                // stored and skips the later ones.
                foreach (var p in newCollection.assignedPlans.Keys)
                {
                    var entry = newCollection.assignedPlans[p];
                    entry.userId = guid; // update correct userId of assigned licenses
                    DBService.Insert(entry, false);
                    if (oldAssignedPlans != null)
                    {
                        var x = new AssignedPlanCollectionInfo(oldObject.tenantId, oldAssignedPlans);
                    }
                }
            }
            catch (System.Exception ex)
            {
                Log.Exception(ex);
            }

            return false;
        }

        /// <summary>
        /// Sets licenseCount and isLicensed from the assignedLicenses array and rebuilds the
        /// SubscriptionToUser rows, one per skuId. A null value becomes an empty list: count 0,
        /// isLicensed false, and an existing user loses all its rows with none inserted. For
        /// example, two entries give licenseCount 2, isLicensed true and two rows.
        /// </summary>
        private static bool AssignedLicenses_Handler(Office365.Operations.Reporter.Azure.DirectoryObject.DirectoryObject oldObject, Office365.Operations.Reporter.Azure.DirectoryObject.DirectoryObject newObject, Dictionary<string, object> changes)
        {
            try
            {
                List<Dictionary<string, object>> assignedLicenseInfo = (changes["assignedLicenses"] == null) ? new List<Dictionary<string, object>>() :
                                                                       JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(changes["assignedLicenses"].ToJsonString());

                Office365.Constants.DirectoryObjectType.User.properties["licenseCount"].SetValue(newObject, assignedLicenseInfo.Count);
                Office365.Constants.DirectoryObjectType.User.properties["isLicensed"].SetValue(newObject, assignedLicenseInfo.Count > 0);

                var guid = newObject.objectId;
                // Every entry must carry a skuId that parses as a GUID. Otherwise the exception is
                // caught after the counts are already set but before any row is deleted.
                var assignedSkus = assignedLicenseInfo.Select(item => new Guid(item["skuId"].ToString())).ToList();
                if (oldObject != null)
                {
                    using (ISession session = DBService.GetSession(false))
                    {
                        var DELETE_OLD_PLANS_QUERY = "delete from SubscriptionToUser where tenantId=:tenantId and userId=:userId";
                        IQuery q = session.CreateQuery(DELETE_OLD_PLANS_QUERY)
                                          .SetParameter("tenantId", newObject.tenantId)
                                          .SetParameter("userId", guid);
                        var r = q.ExecuteUpdate();
                    }
                }

                // Each skuId in the list gets its own row, repeats included, and the rows are
                // inserted in array order.
                foreach (Guid skuId in assignedSkus)
                {
                    var entry = new SubscriptionToUser(newObject.tenantId, guid, skuId);
                    DBService.Insert(entry, false);
                }
            }
            catch (System.Exception ex)
            {
                Log.Exception(ex);
            }
            return false;
        }

        /// <summary>
        /// Maps the passwordPolicies string onto noPasswordExpiry, weakPassword and
        /// StrongPasswordRequired. It returns true when the mapping succeeds and false after a
        /// logged exception.
        /// </summary>
        private static bool PasswordPolicies_Handler(Office365.Operations.Reporter.Azure.DirectoryObject.DirectoryObject oldObject, Office365.Operations.Reporter.Azure.DirectoryObject.DirectoryObject newObject, Dictionary<string, object> changes)
        {
            string PasswordPolicies = null;
            try
            {
                PasswordPolicies = changes["passwordPolicies"]?.ToString();

                if (PasswordPolicies != null)
                {
                    // None clears both flags and sets StrongPasswordRequired to 1.
                    if (PasswordPolicies == "None")
                    {
                        DirectoryObjectType.User.properties["noPasswordExpiry"].SetValue(newObject, false);
                        DirectoryObjectType.User.properties["weakPassword"].SetValue(newObject, false);
                        DirectoryObjectType.User.properties["StrongPasswordRequired"].SetValue(newObject, 1);
                    }
                    else
                    {
                        // The value is split on a comma followed by a space. More than two parts
                        // are logged but still processed. Order matters: for
                        // "DisablePasswordExpiration, DisableStrongPassword", the first part sets
                        // StrongPasswordRequired to 1 and the second sets it to 0, so it ends at 0
                        // with both flags true.
                        string[] constituentPolicies = PasswordPolicies.Split(new string[] { ", " }, StringSplitOptions.None);
                        if (constituentPolicies.Length > 2)
                            Log.Error($"Unhandled PasswordPolicy : {PasswordPolicies}");

                        foreach (string constituentPolicy in constituentPolicies)
                        {
                            if (constituentPolicy == "DisablePasswordExpiration")
                            {
                                DirectoryObjectType.User.properties["noPasswordExpiry"].SetValue(newObject, true);
                                DirectoryObjectType.User.properties["StrongPasswordRequired"].SetValue(newObject, 1);
                            }
                            else if (constituentPolicy == "DisableStrongPassword")
                            {
                                DirectoryObjectType.User.properties["weakPassword"].SetValue(newObject, true);
                                DirectoryObjectType.User.properties["StrongPasswordRequired"].SetValue(newObject, 0);
                            }
                            else
                                DirectoryObjectType.User.properties["passwordPolicies"].SetValue(newObject, constituentPolicy);
                        }
                    }
                    // The full original string is stored last. This overwrites any single unknown
                    // part written inside the loop.
                    DirectoryObjectType.User.properties["passwordPolicies"].SetValue(newObject, PasswordPolicies);
                }
                else
                {
                    // A missing or null policy sets StrongPasswordRequired to -1 and leaves
                    // noPasswordExpiry and weakPassword untouched.
                    DirectoryObjectType.User.properties["StrongPasswordRequired"].SetValue(newObject, -1);
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, PasswordPolicies);
            }
            return false;
        }

        /// <summary>
        /// Reads the photo's media content type, not the image data, and uses it both as the stored
        /// thumbnailPhoto value and as the test for hasPhoto. If changes lacks the key, the indexer
        /// throws, the exception is caught, hasPhoto is not written and the method returns false.
        /// </summary>
        private static bool ThumbnailPhoto_Handler(Office365.Operations.Reporter.Azure.DirectoryObject.DirectoryObject oldObject, Office365.Operations.Reporter.Azure.DirectoryObject.DirectoryObject newObject, Dictionary<string, object> changes)
        {
            string thumbnailPhoto = null;
            try
            {
                thumbnailPhoto = changes["thumbnailPhoto@odata.mediaContentType"]?.ToString();

                if (thumbnailPhoto != null)
                {
                    // A non-null oldObject must be a User, because the cast throws for any other
                    // type. An unchanged value is not written again.
                    if (oldObject == null || thumbnailPhoto != ((Office365.Operations.Reporter.Azure.DirectoryObject.User)oldObject)?.thumbnailPhoto)
                    {
                        DirectoryObjectType.User.properties["thumbnailPhoto"].SetValue(newObject, thumbnailPhoto);
                    }
                }

                // hasPhoto is written on every successful call, so a null content type clears it
                // even though thumbnailPhoto keeps its old value.
                DirectoryObjectType.User.properties["hasPhoto"].SetValue(newObject, thumbnailPhoto != null);
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, thumbnailPhoto);
            }
            return false;
        }

        /// <summary>
        /// Rebuilds the error fields from the three provisioning and license keys in changes. It
        /// starts from the ErrorTypes value already on newObject and only ORs bits into it, so bits
        /// already set are never cleared here.
        /// </summary>
        private static bool ErrorType_Handler(Office365.Operations.Reporter.Azure.DirectoryObject.DirectoryObject oldObject, Office365.Operations.Reporter.Azure.DirectoryObject.DirectoryObject newObject, Dictionary<string, object> changes)
        {
            try
            {
                // ErrorTypes is read by reflection and unboxed to int, so the property must hold a
                // boxed int or this cast throws and the whole handler returns false.
                PropertyInfo propInfo = typeof(Office365.Operations.Reporter.Azure.DirectoryObject.User).GetProperty("ErrorTypes");
                int errorType = (int)propInfo.GetValue(newObject);
                Dictionary<string, object> errorDetails = new Dictionary<string, object>();
                bool isErrorPresent = false;

                if (changes.ContainsKey("serviceProvisioningErrors"))
                {
                    JArray serviceProvisioningErrors = JsonConvert.DeserializeObject<JArray>(changes["serviceProvisioningErrors"].ToString());
                    // Only the first error in the array is summarized, into its local-time
                    // creation date and its description. The regex takes the first non-greedy
                    // match, so "<ErrorDescription>Quota exceeded</ErrorDescription>" yields
                    // "Quota exceeded". Because the dot does not match newlines, a description
                    // spanning lines falls back to the not-found text.
                    if (serviceProvisioningErrors.Count > 0)
                    {
                        isErrorPresent = true;
                        errorType = errorType | (int)UserErrorTypes.serviceProvisioningErrors;
                        errorDetails["Error created datetime"] = ((DateTime)serviceProvisioningErrors[0]["createdDateTime"]).ToLocalTime().ToString();
                        var str = serviceProvisioningErrors[0]["errorDetail"].ToString();
                        string objectPattern = @"<ErrorDescription>(.*?)</ErrorDescription>";
                        Match objectMatcher = Regex.Match(str, objectPattern);
                        var data = objectMatcher.Success ? objectMatcher.Groups[1].Value : "Error description not found.";
                        errorDetails["Error description"] = data;
                        DirectoryObjectType.User.properties["serviceProvisioningErrors"].SetValue(newObject, errorDetails.ToJsonString());
                    }
                }

                // On-premises errors are not summarized; the raw value is stored as JSON, and the
                // array only sets the flag and the error bit.
                if (changes.ContainsKey("onPremisesProvisioningErrors"))
                {
                    JArray onPremisesProvisioningErrors = JsonConvert.DeserializeObject<JArray>(changes["onPremisesProvisioningErrors"].ToString());
                    if (onPremisesProvisioningErrors.Count > 0)
                    {
                        isErrorPresent = true;
                        errorType = errorType | (int)UserErrorTypes.onPremisesProvisioningErrors;
                        DirectoryObjectType.User.properties["onPremisesProvisioningErrors"].SetValue(newObject, changes["onPremisesProvisioningErrors"].ToJsonString());
                    }
                }

                // licenseAssignmentStates - properties specifies the status of the license assignment for individual service(or plan) of the license
                string inheritedLicenseErrorJson = "";
                // Groups inherited license errors first by subscription friendly name and then by
                // error text. Each entry lists the groups the license came through.
                Dictionary<string, List<Dictionary<string, string>>> indirectLicenseErrors = new Dictionary<string, List<Dictionary<string, string>>>();
                if (changes.ContainsKey("licenseAssignmentStates"))
                {
                    List<Dictionary<string, object>> licenseAssignmentStates = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(changes["licenseAssignmentStates"].ToJsonString());
                    // Any non-empty licenseAssignmentStates marks an error as present, even when
                    // every entry reports None. That makes ValidationStatus 2 below.
                    if (licenseAssignmentStates.Count > 0)
                    {
                        try
                        {
                            isErrorPresent = true;
                            foreach (Dictionary<string, object> licAssignment in licenseAssignmentStates)
                            {
                                Guid subscriptionSkuId = new Guid(licAssignment["skuId"].ToString());
                                string subscriptionName = Office365.Operations.Reporter.Azure.DirectoryObject.LocalCache.SubscriptionCache.GetSubscriptionFromSkuId(newObject.tenantId, subscriptionSkuId)?.SubscriptionFriendlyName;

                                // A missing error key or the text None is skipped. A null error
                                // still counts, because null differs from the string None.
                                if (licAssignment.ContainsKey("error") && licAssignment["error"]?.ToString() != "None")
                                {

                                    errorType = errorType | (int)UserErrorTypes.IndirectLicenseError;

                                    if (!indirectLicenseErrors.ContainsKey(subscriptionName))
                                    {
                                        indirectLicenseErrors[subscriptionName] = new List<Dictionary<string, string>>();
                                    }

                                    string error = licAssignment["error"]?.ToString();
                                    string inheritedVia = licAssignment["assignedByGroup"]?.ToString();
                                    // Repeats of the same error under one subscription are merged.
                                    // Two assignments failing with CountViolation through groups
                                    // G1 and G2 give one entry whose InheritedVia is "G1, G2".
                                    var exstError = indirectLicenseErrors[subscriptionName].FirstOrDefault(e => e["Error"] == error);
                                    if (exstError != null)
                                    {
                                        exstError["InheritedVia"] += ", " + inheritedVia;
                                    }
                                    else
                                    {
                                        var errEntry = new Dictionary<string, string>
                                        {
                                            { "Error", error },
                                            { "InheritedVia", inheritedVia }
                                        };
                                        indirectLicenseErrors[subscriptionName].Add(errEntry);
                                    }
                                }
                            }
                            // No inherited errors gives null. If the inner loop throws first, the
                            // value stays the empty string set above, and that empty string is
                            // what gets stored.
                            inheritedLicenseErrorJson = indirectLicenseErrors.Count > 0 ? indirectLicenseErrors.ToJsonString() : null;
                        }
                        catch (Exception ex)
                        {
                            Log.Exception(ex);
                        }

                        // The raw states are stored for any non-empty array, even when the inner
                        // loop failed.
                        DirectoryObjectType.User.properties["licenseAssignmentStates"].SetValue(newObject, changes["licenseAssignmentStates"].ToJsonString());
                    }
                }

                // 2 means at least one error source was non-empty and 1 means none. Both values
                // are written on every successful call.
                var validationStatus = isErrorPresent ? 2 : 1;
                DirectoryObjectType.User.properties["IndirectLicenseErrors"].SetValue(newObject, inheritedLicenseErrorJson);
                DirectoryObjectType.User.properties["ErrorTypes"].SetValue(newObject, errorType);
                DirectoryObjectType.User.properties["ValidationStatus"].SetValue(newObject, validationStatus);
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return false;
        }

        /// <summary>
        /// Parses five string properties into their enum types and stores the integer values. A
        /// missing or null key stores 0.
        /// </summary>
        private static bool DirObjProps_GerenricHandler(Office365.Operations.Reporter.Azure.DirectoryObject.DirectoryObject oldObject, Office365.Operations.Reporter.Azure.DirectoryObject.DirectoryObject newObject, Dictionary<string, object> changes)
        {
            try
            {
                Dictionary<string, Type> directoryObjProperties = new Dictionary<string, Type>()
                {
                    { "userType", typeof(AzureADUserType) },
                    { "consentProvidedForMinor", typeof(ConsentProvidedForMinor) },
                    { nameof(ThisPropId.ageGroup), typeof(AgeGroup) },
                    { nameof(ThisPropId.creationType), typeof(CreationType) },
                    { nameof(ThisPropId.legalAgeGroupClassification), typeof(LegalAgeGroupClassification) },
                };

                Dictionary<string, int> enumValue = new Dictionary<string, int>();
                foreach (KeyValuePair<string, Type> item in directoryObjProperties)
                {
                    // Enum.Parse is case-sensitive and throws ArgumentException for a name the
                    // enum does not define. It also accepts numeric strings.
                    var value = (changes.ContainsKey(item.Key) && changes[item.Key] != null) ? (int)Enum.Parse(item.Value, changes[item.Key].ToString()) : 0;
                    enumValue[item.Key] = value;
                }

                // Writing happens only after all five values have parsed, so one bad value leaves
                // all five fields unchanged and the method returns false.
                foreach (KeyValuePair<string, int> item in enumValue)
                {
                    DirectoryObjectType.User.properties[item.Key].SetValue(newObject, item.Value);
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return false;
        }
    }
}
