/*
 * Static helpers for management tasks against a tenant's Exchange and directory data. They turn
 * requested property values into the forms Exchange cmdlets and Graph calls take, resolve
 * recipient and user identities, and record old and new values and per-item sub-sequences in the
 * current ManagementTaskContext. UpdateExchangeProperties, ExistingExchangeProperties and
 * UpdateProperties walk a property dictionary: each looks up a key's attributes through
 * ManagementObjectManager, reads the old value from the management object's targetObject by
 * reflection, rewrites the entry and logs the change. Identity attributes listed in
 * IdentityToUpnHandler go through ApiHandler and ExchangeInputValueHandler, which run
 * Get-Recipient filters in batches of 50. When some identities do not resolve, UpdateUnhandledData
 * maps the results back in input order. Most lookups log failures and fall back to the input
 * rather than throwing.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Text.RegularExpressions;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Office365.Exchange;
using Zalmevan.Office365.Exchange.PersistentObjects;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Mgmt.Configuration;
using Zalmevan.ProductCore.Essentials.Mgmt.Enum;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.ProductCore.Essentials.Mgmt.Utils;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Office365.Office365Microservices.Data;
using Zalmevan.Office365.Operations.Auth;
using Zalmevan.Office365.Operations.Graph;
using Zalmevan.Office365.Operations.Outlook;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.Operations.Sync;
using Zalmevan.Office365.Util;
using Quartz;
using Zalmevan.Office365.PersistentObjects;
using NHibernate.Criterion;
using DotLiquid.Util;
using System.Linq;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NHibernate.Util;
using Microsoft.Identity.Client;
using System.Net.Http;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Management.Automation;
using Microsoft.SharePoint.Client;
using System.Text.Json;
using Microsoft.Graph;
using Microsoft.Online.SharePoint.TenantAdministration;
using NPOI.XSSF.Streaming;
using NPOI.SS.UserModel;
using Npgsql;
using NPOI.HPSF;
using Microsoft.AspNetCore.Mvc;
using Zalmevan.ProductCore;
using Microsoft.Graph.Groups.Item.Team;
using Nito.AsyncEx;
using RecipientTypeDetails = Zalmevan.Office365.Exchange.Data.RecipientTypeDetails;
using User = Microsoft.Graph.Models.User;
using Group = Microsoft.Graph.Models.Group;
using DirectoryObject = Microsoft.Graph.Models.DirectoryObject;
using ServicePrincipal = Microsoft.Graph.Models.ServicePrincipal;
using Device = Microsoft.Graph.Models.Device;
using OrgContact = Microsoft.Graph.Models.OrgContact;
using Application = Microsoft.Graph.Models.Application;
using AdministrativeUnit = Microsoft.Graph.Models.AdministrativeUnit;
using System.Data;

namespace Zalmevan.Office365.Mgmt.Utils
{
    /// <summary>
    /// Extends the shared management GeneralHelpers, so the FormActionSequenceIdLink calls made
    /// here go to the base type. Every member is static, and the only shared state is the
    /// IdentityToUpnHandler table and the current task context.
    /// </summary>
    public class GeneralHelpers : Zalmevan.ProductCore.Essentials.Mgmt.Utils.GeneralHelpers
    {
        /// <summary>
        /// Keys are Exchange attribute names whose values hold recipient identities. Each set lists
        /// the cmdlets for which that attribute carries a single identity, resolved with one
        /// Get-Recipient lookup. For any other cmdlet, and for every attribute with an empty set,
        /// the value is handled as a list of identities. For example, ManagedBy is single under
        /// Set-DynamicDistributionGroup but a list elsewhere. Being a key here is also what routes
        /// a property through ApiHandler and ExchangeInputValueHandler in the update methods.
        /// </summary>
        private static Hashtable IdentityToUpnHandler = new Hashtable()
        {
        {"GrantSendOnBehalfTo", new HashSet<string>() },
        {"AcceptMessagesOnlyFrom", new HashSet<string>() },
        {"AcceptMessagesOnlyFromSendersOrMembers", new HashSet<string>() },
        {"AcceptMessagesOnlyFromDLMembers", new HashSet<string>() },
        {"RejectMessagesFrom", new HashSet<string>() },
        {"RejectMessagesFromDLMembers", new HashSet<string>() },
        {"RejectMessagesFromSendersOrMembers", new HashSet<string>() },
        {"BypassModerationFromSendersOrMembers", new HashSet<string>() },
        {"ModeratedBy",new HashSet<string>() },
        {"ManagedBy", new HashSet<string> { "Set-DynamicDistributionGroup" } },
        {"ForwardingAddress", new HashSet<string> { "Set-Mailbox" } },
    };

        /// <summary>
        /// Doubles single quotes so a value can sit inside a quoted Exchange filter literal:
        /// O'Brien becomes Name -eq 'O''Brien'. A null value passes through as null.
        /// </summary>
        private static string EscapeFilterValue(string value)
        {
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Converts the current (old) value of an identity attribute into recipient Guids so it can
        /// be compared with the new value. In the single-identity case the value is looked up by
        /// Name through GetRecipient, which returns the input itself when nothing matches. In the
        /// list case the value is read as a JSON array of names and resolved in batches. Failures
        /// are logged and the value is returned as it was.
        /// </summary>
        private static object ApiHandler(object oldvalue, object mgmtclass, string propertyName)
        {
            // The cmdlet field is read by reflection from the management object. A property
            // missing from the table, or whose set lacks this cmdlet, compares unequal to true and
            // takes the list branch.
            if (((HashSet<string>)IdentityToUpnHandler[propertyName])?.Contains(mgmtclass.GetType().GetField("cmdlet").GetValue(mgmtclass)?.ToString()) == true)
            {
                if (oldvalue != null)
                {
                    try
                    {
                        // tenantId must be an int field on the management object. Otherwise the
                        // unboxing cast throws, the catch logs it, and the old value stays as
                        // given.
                        int tenantId = (int)mgmtclass.GetType().GetField("tenantId").GetValue(mgmtclass);
                        oldvalue = GetRecipient(tenantId, oldvalue.ToString()).Guid;
                    }
                    catch (Exception e) { Log.Error(e.Message); }
                }

            }
            else
            {
                // A null old value becomes the JSON literal null, which deserializes to null and
                // then to an empty set, so no Exchange call is made.
                HashSet<string> existingValueHashSet = JsonConvert.DeserializeObject<HashSet<string>>(oldvalue?.ToString() ?? "null") ?? new HashSet<string>();
                if (existingValueHashSet.Count > 0)
                {
                    try
                    {
                        int tenantId = (int)mgmtclass.GetType().GetField("tenantId").GetValue(mgmtclass);
                        HashSet<string> newDataInHashSet = new HashSet<string>();
                        List<Recipient> lst = GetRecipientInList(tenantId, existingValueHashSet);
                        // A count mismatch means some name did not resolve, or one name matched
                        // several recipients. The plain projection below would then lose
                        // positions. Instead each name is mapped in input order: names [a, b] with
                        // only a found give [guid-of-a, b].
                        if (lst.Count() != existingValueHashSet.Count())
                        {
                            List<string> finalData = new List<string>();
                            UpdateUnhandledData(lst, existingValueHashSet.ToList(), finalData);
                            return finalData.ToHashSet().ToJsonString();
                        }
                        // When the counts match, the set holds the Guids in the order Exchange
                        // returned them, stored back as JSON text.
                        newDataInHashSet.UnionWith(lst.Select(data => data.Guid));
                        oldvalue = newDataInHashSet.ToJsonString();
                    }
                    catch (Exception e) { Log.Error(e.Message); }
                }

            }
            return oldvalue;
        }
        /// <summary>
        /// Prepares a property dictionary for a Set-style Exchange cmdlet. For each key it fetches
        /// the attribute metadata, reads the old value from targetObject, converts the new value
        /// into the form the cmdlet takes, and records old and new values in the task context's
        /// change info. The dictionary is changed in place and returned. A failure on one property
        /// is logged, leaves that entry as far as it had been rewritten, and the loop moves on to
        /// the next key.
        /// </summary>
        public static Dictionary<string, object> UpdateExchangeProperties(Dictionary<string, object> properties, object mgmtclass)
        {
            foreach (var property in properties)
            {
                var attributes = ManagementObjectManager.GetInfo(property.Key);
                // The chained ?. means a management object without a targetObject yields a null
                // old value instead of throwing.
                object oldvalue = mgmtclass.GetPropertyValue("targetObject")
                    ?.GetPropertyValue(attributes.attributeName);
                // Identity attributes are normalized before the switch: the old value into Guids
                // through ApiHandler, the new value through ExchangeInputValueHandler. From here
                // on properties[property.Key] holds the rewritten value, while property.Value
                // still holds the value the loop started with.
                if (IdentityToUpnHandler.Contains(attributes.attributeName))
                {
                    oldvalue = ApiHandler(oldvalue, mgmtclass, attributes.attributeName);
                    properties[property.Key] = ExchangeInputValueHandler(property.Value, mgmtclass, attributes.attributeName);
                }

                try
                {
                    // The input type is compared lowercased. A null type matches no case label and
                    // falls to default.
                    switch (attributes.managementInputType?.ToLower())
                    {
                        case "ps-enums":
                            // getTypeString strips the Enum:/Flag prefix and the part after the
                            // comma before Type.GetType. The cmdlet receives the member name for
                            // the numeric value, while the change info keeps the number.
                            Type enumType = Type.GetType(getTypeString(attributes.managementClientTransformer));
                            properties[property.Key] = Enum.GetName(enumType, property.Value);
                            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(property.Key,
                                oldvalue, property.Value);
                            break;
                        case "storage-input":
                            // The value is cut at the first '.' and parsed as a whole number, so
                            // '1500.75' is read as 1500. A negative number means no limit and is
                            // sent as the string Unlimited.
                            if (long.Parse(property.Value?.ToString()?.Split('.')[0].ToString()) < 0)
                            {
                                properties[property.Key] = "Unlimited";
                                ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(property.Key,
                                    oldvalue, property.Value);
                            }
                            else
                            {
                                // Rounds up to a whole KB: 1500 becomes 2048, and 2048 stays 2048.
                                // The change info records the rounded figure rather than the raw
                                // input.
                                long value = CalculateRoundedBytes(long.Parse(property.Value?.ToString()?.Split('.')[0].ToString()));
                                properties[property.Key] = value;
                                ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(property.Key,
                                    oldvalue, value);
                            }

                            break;
                        case "flag-input":
                            Type flagEnumType = Type.GetType(getTypeString(attributes.managementClientTransformer));
                            HashSet<string> flags = new HashSet<string>();
                            // Each position reported by GetEnabledPosition is turned into the
                            // single-bit value 1L << position and named from the flag enum.
                            // Positions 0 and 2 give the names of values 1 and 4. The cmdlet gets
                            // the set of names.
                            foreach (var position in Convert.ToInt64(property.Value).GetEnabledPosition())
                            {
                                string flag = Enum.GetName(flagEnumType, 1L << position);
                                flags.Add(flag);
                            }

                            properties[property.Key] = flags;
                            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(property.Key,
                                oldvalue, property.Value);
                            break;
                        case "ps-ds-object-wrap":
                        case "ps-ds":
                            // The old value is turned from JSON text into a set of strings (empty
                            // when null), so both sides of the change info are collections.
                            oldvalue = JsonConvert.DeserializeObject<HashSet<string>>(oldvalue?.ToString() ?? "null") ?? new HashSet<string>();
                            if (IdentityToUpnHandler.Contains(attributes.attributeName))
                            {
                                // Identity lists are resolved again with NeedPrimarySmtpAddress
                                // set. The change info then carries readable addresses beside the
                                // raw values, and the cmdlet is sent those addresses, or the raw
                                // entries that did not resolve.
                                object newValue = ExchangeInputValueHandler(properties[property.Key], mgmtclass, attributes.attributeName, true);
                                ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(property.Key,
                                    oldvalue, properties[property.Key], ExchangeInputValueHandler(oldvalue, mgmtclass, attributes.attributeName, true)?.ToJsonString(), newValue?.ToJsonString());
                                properties[property.Key] = newValue;
                            }
                            else
                            {
                                ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(property.Key,
                                    oldvalue, properties[property.Key]);

                            }
                            break;
                        case "ps-ds-single-object":
                            // Same as the list case but for a single identity: the address form is
                            // both logged and sent, and an unmatched value is passed on as given.
                            if (IdentityToUpnHandler.Contains(attributes.attributeName))
                            {
                                object singleNewValue = ExchangeInputValueHandler(properties[property.Key], mgmtclass, attributes.attributeName, true);
                                ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(property.Key,
                                    oldvalue, properties[property.Key], ExchangeInputValueHandler(oldvalue, mgmtclass, attributes.attributeName, true), singleNewValue);
                                properties[property.Key] = singleNewValue;
                            }
                            else
                            {
                                ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(property.Key,
                                    oldvalue, properties[property.Key]);
                            }
                            break;
                        case "duration-selector":
                            // The number is a TimeSpan tick count: 36000000000 becomes one hour,
                            // and a negative value becomes Unlimited. Unlike storage-input, the
                            // whole text is parsed, so a decimal point makes long.Parse throw; the
                            // catch logs it and the entry keeps its current value.
                            if (long.Parse(property.Value.ToString()) < 0)
                            {
                                properties[property.Key] = "Unlimited";
                            }
                            else
                            {
                                properties[property.Key] = TimeSpan.FromTicks(long.Parse(property.Value.ToString()));
                            }
                            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(property.Key,
                                    oldvalue, property.Value);
                            break;
                        default:
                            // A nullable boolean shown as a button may come back as a number. Any
                            // value above zero counts as true, so an old 1 is logged as true to
                            // match the new boolean.
                            if (attributes.managementInputType?.ToLower() == "boolean-button" && attributes.dataTransformationTypeString.EqualsAnyOf(new[] { "Boolean?", "Bool?" })) oldvalue = Convert.ToInt32(oldvalue) > 0;
                            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(property.Key,
                                    oldvalue, properties[property.Key]);
                            break;
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e.Message);
                }
            }
            // After the loop, an empty list under any of these eight reject or bypass-moderation
            // keys is replaced by an empty Hashtable. The keys are lowercased, so they only match
            // keys stored in lowercase. The values are cast to List<string> outside any try, so
            // they must be in that form when present.
            if (properties.ContainsKey("O365.Mailbox:RejectMessagesFromSendersOrMembers".ToLower()) && ((List<string>)properties["O365.Mailbox:RejectMessagesFromSendersOrMembers".ToLower()]).Count() == 0)
            {
                properties["O365.Mailbox:RejectMessagesFromSendersOrMembers".ToLower()] = new Hashtable();
            }
            if (properties.ContainsKey("O365.DynamicDistributionGroup:RejectMessagesFromSendersOrMembers".ToLower()) && ((List<string>)properties["O365.DynamicDistributionGroup:RejectMessagesFromSendersOrMembers".ToLower()]).Count() == 0)
            {
                properties["O365.DynamicDistributionGroup:RejectMessagesFromSendersOrMembers".ToLower()] = new Hashtable();
            }
            if (properties.ContainsKey("O365.DistributionList:RejectMessagesFromSendersOrMembers".ToLower()) && ((List<string>)properties["O365.DistributionList:RejectMessagesFromSendersOrMembers".ToLower()]).Count() == 0)
            {
                properties["O365.DistributionList:RejectMessagesFromSendersOrMembers".ToLower()] = new Hashtable();
            }
            if (properties.ContainsKey("O365.MailEnabledSecurityGroup:RejectMessagesFromSendersOrMembers".ToLower()) && ((List<string>)properties["O365.MailEnabledSecurityGroup:RejectMessagesFromSendersOrMembers".ToLower()]).Count() == 0)
            {
                properties["O365.MailEnabledSecurityGroup:RejectMessagesFromSendersOrMembers".ToLower()] = new Hashtable();
            }
            if (properties.ContainsKey("O365.Mailbox:BypassModerationFromSendersOrMembers".ToLower()) && ((List<string>)properties["O365.Mailbox:BypassModerationFromSendersOrMembers".ToLower()]).Count() == 0)
            {
                properties["O365.Mailbox:BypassModerationFromSendersOrMembers".ToLower()] = new Hashtable();
            }
            if (properties.ContainsKey("O365.DynamicDistributionGroup:BypassModerationFromSendersOrMembers".ToLower()) && ((List<string>)properties["O365.DynamicDistributionGroup:BypassModerationFromSendersOrMembers".ToLower()]).Count() == 0)
            {
                properties["O365.DynamicDistributionGroup:BypassModerationFromSendersOrMembers".ToLower()] = new Hashtable();
            }
            if (properties.ContainsKey("O365.DistributionList:BypassModerationFromSendersOrMembers".ToLower()) && ((List<string>)properties["O365.DistributionList:BypassModerationFromSendersOrMembers".ToLower()]).Count() == 0)
            {
                properties["O365.DistributionList:BypassModerationFromSendersOrMembers".ToLower()] = new Hashtable();
            }
            if (properties.ContainsKey("O365.MailEnabledSecurityGroup:BypassModerationFromSendersOrMembers".ToLower()) && ((List<string>)properties["O365.MailEnabledSecurityGroup:BypassModerationFromSendersOrMembers".ToLower()]).Count() == 0)
            {
                properties["O365.MailEnabledSecurityGroup:BypassModerationFromSendersOrMembers".ToLower()] = new Hashtable();
            }
            return properties;
        }

        /// <summary>
        /// Builds add or remove updates for multivalued Exchange properties. Each flag or list
        /// value becomes a one-entry Hashtable mapping the action name to the values, the
        /// @{Add=...} / @{Remove=...} shape Exchange cmdlets accept for multivalued properties. Any
        /// action other than Add is treated as removal when computing the resulting value for the
        /// change info. Per-property failures are logged and the loop continues.
        /// </summary>
        public static Dictionary<string, object> ExistingExchangeProperties(Dictionary<string, object> properties, object mgmtclass, string action = "Add", bool CustomHandler = false)
        {
            foreach (var property in properties)
            {
                var attributes = ManagementObjectManager.GetInfo(property.Key);
                object oldvalue = mgmtclass.GetPropertyValue("targetObject")
                    ?.GetPropertyValue(attributes.attributeName);
                if (IdentityToUpnHandler.Contains(attributes.attributeName))
                {
                    oldvalue = ApiHandler(oldvalue, mgmtclass, attributes.attributeName);
                    properties[property.Key] = ExchangeInputValueHandler(property.Value, mgmtclass, attributes.attributeName);
                }
                try
                {
                    switch (attributes.managementInputType?.ToLower())
                    {
                        case "flag-input":
                            Type flagEnumType = Type.GetType(getTypeString(attributes.managementClientTransformer));
                            HashSet<string> flags = new HashSet<string>();
                            foreach (var position in Convert.ToInt64(property.Value).GetEnabledPosition())
                            {
                                string flag = Enum.GetName(flagEnumType, 1L << position);
                                flags.Add(flag);
                            }

                            // The cmdlet gets the flag names under the action key. The resulting
                            // numeric value is computed only for the change info.
                            properties[property.Key] = new Hashtable { { action, flags } };
                            if (action == "Add")
                            {
                                // For Add the result is old OR new. For removal it is (old OR new)
                                // XOR new, which clears the requested bits: old 5 and value 3 give
                                // 7 for Add and 4 for removal. Both values must unbox as long, or
                                // the cast throws after the entry was already rewritten.
                                ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(property.Key,
                                    oldvalue, ((long)oldvalue | (long)property.Value));
                            }
                            else
                            {
                                ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(property.Key,
                                    oldvalue, ((long)oldvalue | (long)property.Value) ^ (long)property.Value);
                            }

                            break;

                        case "ps-ds-object-wrap":
                        case "ps-ds":
                            // Existing values come from JSON text. Proposed values must be a
                            // List<string>; anything else counts as an empty set.
                            HashSet<string> existingValueHashSet = JsonConvert.DeserializeObject<HashSet<string>>(oldvalue?.ToString() ?? "null") ?? new HashSet<string>();
                            HashSet<string> proval = (properties[property.Key] as List<string>)?.ToHashSet() ?? new HashSet<string>();
                            if (IdentityToUpnHandler.Contains(attributes.attributeName))
                            {
                                // The value sent is built from proval.DeepCopy() before proval is
                                // altered below by UnionWith to compute the change info.
                                properties[property.Key] = new Hashtable { { action, ExchangeInputValueHandler(proval.DeepCopy(), mgmtclass, attributes.attributeName, true) } };
                            }
                            else
                            {

                                properties[property.Key] = new Hashtable { { action, proval.DeepCopy() } };
                            }
                            if (action == "Add")
                            {
                                // Add: the resulting set is proposed union existing, so existing
                                // {a} plus {b} gives {a, b}.
                                proval.UnionWith(existingValueHashSet);
                                if (IdentityToUpnHandler.Contains(attributes.attributeName))
                                {
                                    ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(property.Key,
                                                           existingValueHashSet, proval, ExchangeInputValueHandler(existingValueHashSet, mgmtclass, attributes.attributeName, true)?.ToJsonString(), ExchangeInputValueHandler(proval, mgmtclass, attributes.attributeName, true)?.ToJsonString());
                                }
                                else
                                {
                                    ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(property.Key,
                                                           existingValueHashSet, proval);
                                }
                            }
                            else
                            {
                                // Removal: originValue keeps the set as it was, and existing minus
                                // proposed is the result, so {a, b} minus {b} gives {a}.
                                HashSet<string> originValue = new HashSet<string>(existingValueHashSet);
                                existingValueHashSet.ExceptWith(proval);
                                if (IdentityToUpnHandler.Contains(attributes.attributeName))
                                {
                                    ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(property.Key,
                                        originValue, existingValueHashSet, ExchangeInputValueHandler(originValue, mgmtclass, attributes.attributeName, true)?.ToJsonString(), ExchangeInputValueHandler(existingValueHashSet, mgmtclass, attributes.attributeName, true)?.ToJsonString());
                                }
                                else
                                {
                                    ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(property.Key,
                                        originValue, existingValueHashSet);
                                }
                            }

                            break;
                        default:
                            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(property.Key,
                                    oldvalue, properties[property.Key]);
                            break;
                    }
                }
                catch (Exception e) { Log.Error(e.Message); }
            }
            return properties;
        }
        /// <summary>
        /// Records the message extracted from the exception against the given sequence ids. Without
        /// a current task context nothing is recorded.
        /// </summary>
        public static void UpdateExectutionError(Exception exception, List<string> sequenceId, string executionPlatform = "graphapi")
        {
            ManagementTaskContext tcontext = ManagementTaskContext.GetCurrentContext();
            if (tcontext != null)
            {
                object error = GetErrorMessage(exception, executionPlatform);
                tcontext.UpdateErrorMessage(sequenceId, error);
            }
        }

        /// <summary>
        /// Extracts a user-facing message from an exception in a way that depends on which platform
        /// raised it. A platform matching no branch returns the initial value. If extraction fails,
        /// for example because the exception lacks the expected members, the failure and the
        /// serialized exception are logged and the plain Message is returned.
        /// </summary>
        public static object GetErrorMessage(Exception exception, string executionPlatform = "graphapi")
        {
            try
            {
                object error = "";
                if (executionPlatform.ToLower() == "graphapi")
                {
                    // Graph errors are read reflectively: the exception's Error member, then that
                    // object's Message. A missing key throws and falls to the catch.
                    Dictionary<string, object> exceptionDict = GenericExtension.ObjectToDictionary(exception);
                    Dictionary<string, object> msgDict = GenericExtension.ObjectToDictionary(exceptionDict["Error"]);
                    error = msgDict["Message"];

                }
                else if (executionPlatform.ToLower() == "powershell")
                {
                    string message = exception.Message;
                    // Keeps the text after the first 'Error: ' marker, then its last '|'-separated
                    // segment: 'x Error: a|b|c' gives 'c'. Without the marker, the last segment of
                    // the whole message is used.
                    string[] parts = message.Split(new string[] { "Error: " }, StringSplitOptions.None);
                    if (parts.Length > 1)
                        error = parts[1].Split('|').Last();
                    else
                        error = parts[0].Split('|').Last();
                }
                else if (executionPlatform == "restApi")
                {
                    // The restApi name is compared as given, not lowercased. The last '|' segment
                    // of the first detail's message is preferred, then the inner exception
                    // message, then the top-level message. A different exception type makes the
                    // cast throw and falls to the catch.
                    OutlookClientException outlookClientException = (OutlookClientException)exception;
                    if (outlookClientException.details?.Count > 0 && !(outlookClientException.details[0].message.IsNullOrEmpty())) error += outlookClientException.details[0].message?.Split('|').Last();
                    else error = ((OutlookClientException)exception).innererror?.internalexception?.message ?? ((OutlookClientException)exception).message;
                }
                else if (executionPlatform.ToLower() == "csom")
                {
                    error = exception.Message;
                }
                else if (executionPlatform.ToLower() == "httprequest")
                {
                    error = exception.Message;
                }
                return error;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                Log.Error(exception.ToJsonString());
                return exception.Message;
            }

        }

        /// <summary>
        /// Reads every page of a Graph collection. After each page the endpoint is replaced by
        /// nextLink, and each page's value items are appended. Any failure is logged and returns
        /// null, so callers can tell a failed read from an empty list.
        /// </summary>
        public static List<T> GetData<T>(string endPoint, int tenantId) where T : class
        {
            List<T> result = new List<T>();
            Operations.Graph.GraphResponse<T> item = null;
            try
            {
                do
                {
                    if (item != null && item.nextLink != null) endPoint = item.nextLink;
                    item = GraphClient.GetGraphData<T>(tenantId, endPoint, appName: ServiceApplicationName.ZalmeVanServiceApplication);
                    if (item != null && item.value != null) result.AddRange(item.value);
                } while (item.nextLink != null);
                return result;
            }
            catch (Exception e)
            {
                Log.Error(e.Message);
                return null;
            }
        }

        /// <summary>
        /// Reduces a transformer string to a type name for Type.GetType: 'Enum:Ns.Type, Asm'
        /// becomes 'Ns.Type', and 'Flag32:Ns.Type' becomes 'Ns.Type'. A Flag prefix without a colon
        /// leaves the string whole, since IndexOf returns -1 and Substring(0) returns the input.
        /// Null or empty input throws.
        /// </summary>
        public static string getTypeString(string value)
        {
            if (value.IsNullOrEmpty())
            {
                throw new Exception("Client Transformer is unavailable. Please ensure the required configuration or data is provided.");
            }

            if (value.StartsWith("Enum:"))
            {
                int colonIndex = value.IndexOf(':');
                value = value.Substring(colonIndex + 1);
            }
            else if (value.StartsWith("Flag"))
            {
                int colonIndex = value.IndexOf(':');
                value = value.Substring(colonIndex + 1);
            }

            return value.Split(',')[0];
        }
        /// <summary>
        /// Rounds a byte count up to the next multiple of 1024: 1 gives 1024, 1025 gives 2048, and
        /// 0 stays 0.
        /// </summary>
        public static long CalculateRoundedBytes(long bytes)
        {
            return ((long)Math.Ceiling(bytes / 1024.0)) * 1024L;
        }
        /// <summary>
        /// Pulls the byte count out of a size string: '1.5 GB (1,610,612,736 bytes)' gives
        /// '1610612736'. Null, empty, or text without the bracketed pattern gives null.
        /// </summary>
        public static string getValueInsideBracket(string value)
        {
            string byteValue = null;
            if (!string.IsNullOrEmpty(value))
            {
                string pattern = @"\(([\d,]+) byte[s]?\)";
                Match match = Regex.Match(value, pattern);

                if (match.Success)
                {
                    string rawByteValue = match.Groups[1].Value;
                    byteValue = rawByteValue.Replace(",", "");
                }
            }
            return byteValue;

        }

        /// <summary>
        /// Prepares properties for a management update. Enum, flag, storage and list inputs are
        /// converted into the forms the target object takes, and old and new values are logged.
        /// Keys starting with any prefix in separateExecutionProperties are left untouched so they
        /// can run separately. The loop walks a ToList snapshot, so entries can be added or removed
        /// inside it; entries added during this pass are not visited.
        /// </summary>
        public static Dictionary<string, object> UpdateProperties(Dictionary<string, object> properties, object mgmtclass,
            List<string> separateExecutionProperties = null)

        {
            foreach (var property in properties.ToList())
            {
                try
                {
                    if (separateExecutionProperties == null || !separateExecutionProperties.Any(x => property.Key.StartsWith(x)))
                    {
                        var attributes = ManagementObjectManager.GetInfo(property.Key);
                        string key = attributes.managementAttributeName;

                        object targetObject = mgmtclass.GetPropertyValue("targetObject");
                        // The descriptors come from the type of objectToUpdate. Here they are only
                        // used to check whether the target property is a List<string>.
                        var propertyDescriptors =
                            PropertyDescriptorCollectionCache.Get(
                                mgmtclass.GetPropertyValue("objectToUpdate")?.GetType())!;

                        // The old value is read by managementAttributeName, not by attributeName
                        // as in the Exchange variants.
                        var oldvalue = targetObject != null ? targetObject.GetPropertyValue(key) : null;

                        if (attributes.managementInputType.ToLower() == "ps-enums")
                        {
                            Type enumTypes = Type.GetType(getTypeString(attributes.managementClientTransformer));
                            properties[property.Key] = property.Value != null ? Enum.GetName(enumTypes, property.Value) : null;
                            // The old enum name is parsed back to its integer, so both sides of
                            // the change info are numbers. A null old value is logged as null.
                            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(property.Key, oldvalue != null ? (object)(int)Enum.Parse(enumTypes, oldvalue.ToString() ?? Enum.GetName(enumTypes, 0).ToString()) : null, property.Value);

                        }
                        else if (attributes.managementInputType.ToLower() == "storage-input")
                        {
                            // Only the change info is computed here; the property value itself is
                            // sent as given. The old side is the byte count inside brackets from
                            // the current size text; the new side is the input rounded up to a
                            // whole KB, as text.
                            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(property.Key,
                                getValueInsideBracket(oldvalue != null ? oldvalue.ToString() : null), (CalculateRoundedBytes(long.Parse(property.Value?.ToString().Split('.')[0].ToString()))).ToString());
                        }
                        else if (attributes.managementInputType.ToLower() == "flag-input")
                        {
                            Type enumType = Type.GetType(getTypeString(attributes.managementClientTransformer));
                            var flags = new List<string>();
                            string final = null;
                            // A negative value is kept whole and passed to Enum.ToObject, whose
                            // ToString gives the member name or the number when no member matches.
                            if (Convert.ToInt32(property.Value) < 0)
                            {
                                var unlimited = Enum.ToObject(enumType, property.Value);
                                flags.Add(unlimited.ToString());
                                final = string.Join(",", flags);
                            }
                            else
                            {
                                // Otherwise each set bit is named and the names are joined with
                                // commas. A value with no bits set is named from the 0 member.
                                foreach (var position in Convert.ToInt64(property.Value).GetEnabledPosition())
                                {
                                    var enabledFlag = Enum.ToObject(enumType, 1L << position);
                                    flags.Add(enabledFlag.ToString());
                                }
                                final = string.Join(",", flags);
                                if (final.ToString().IsNullOrEmpty())
                                {
                                    var none = Enum.ToObject(enumType, 0);
                                    flags.Add(none.ToString());
                                    final = string.Join(",", flags);
                                }
                            }

                            properties[property.Key] = final;
                            long s = 0;
                            if (oldvalue != null)
                            {
                                // The old value is a name list such as 'A, B' or 'A B'. Each name
                                // is parsed and the results are summed, giving the old number to
                                // log beside the new one. Empty old text stands for the 0 member.
                                // Flag32 transformers parse to int, others to long.
                                string msg = oldvalue.ToString().IsNullOrEmpty() ? Enum.GetName(enumType, 0) : oldvalue.ToString();
                                var values = msg.Contains(',') ? msg.Split(',').ToList() : msg.Split(' ').ToList();
                                foreach (var Value in values)
                                {
                                    // Try to convert the current value to the enum type
                                    if (attributes.managementClientTransformer.StartsWith("Flag32"))
                                    {
                                        s += (int)Enum.Parse(enumType, Value);
                                    }
                                    else
                                    {
                                        s += (long)Enum.Parse(enumType, Value);
                                    }
                                }
                            }
                            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(property.Key,
                                s, property.Value);
                        }
                        else if (attributes.managementDataType == typeof(List<string>) && property.Value?.GetType() != typeof(List<string>))
                        {
                            // A scalar sent for a list property is split on spaces, so 'a b'
                            // becomes [a, b]. A null or empty value becomes null, and a value
                            // without spaces becomes a one-item list. The space check runs on the
                            // value's JSON form.
                            var a = new List<string>();
                            if ((property.Value?.ToString()).IsNullOrEmpty())
                            {
                                a = null;
                            }
                            else if ((property.Value.ToJsonString()).Contains(' '))
                            {
                                a = new List<string>(property.Value.ToString().Split(' '));
                            }
                            else
                            {
                                a.Add(property.Value.ToString());
                            }

                            properties[property.Key] = a;
                            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(property.Key,
                                oldvalue, properties[property.Key]);
                        }
                        else if (attributes.managementDataType == typeof(string) &&
                                 propertyDescriptors?[key].PropertyType == typeof(List<string>))
                        {
                            // The target holds a list but the metadata says string. A JArray is
                            // deserialized; the text [] becomes an empty list; other text becomes
                            // one item with brackets and quotes trimmed from both ends, so ["a"]
                            // becomes a.
                            if (property.Value.GetType() == typeof(JArray))
                                properties[property.Key] = JsonConvert.DeserializeObject<List<string>>(property.Value.ToString());
                            else if (property.Value is string)
                                properties[property.Key] = properties[property.Key].ToString() == "[]"
                                    ? new List<string>()
                                    : new List<string> { properties[property.Key]?.ToString().Trim('[', ']', '"') };
                            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(property.Key,
                                oldvalue, properties[property.Key]);
                        }
                        else
                        {
                            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(property.Key,
                                oldvalue, properties[property.Key]);
                        }

                        // An empty reject list is replaced by null values for two sibling keys,
                        // made by renaming the key's tail; the rename only matches lowercase keys.
                        // The original key is then removed, so it is not sent.
                        if (attributes.attributeName == "RejectMessagesFromSendersOrMembers" &&
                            property.Value.ToString().IsNullOrEmpty())
                        {

                            properties.Add(
                                new Dictionary<string, object>()
                                {
                            {
                                property.Key.Replace("rejectmessagesfromsendersormembers", "rejectmessagesfrom"),
                                null
                            },
                            {
                                property.Key.Replace("rejectmessagesfromsendersormembers",
                                    "rejectmessagesfromdlmembers"),
                                null
                            },
                                });
                            properties.Remove(property.Key);
                        }
                    } 
                }
                catch (Exception e)
                {
                    Log.Error(e.Message);
                }
            }

            return properties;
        }

        /// <summary>
        /// Returns whether the tenant's enabledModules include ManagementMode. If not, it writes an
        /// error for the given sequence ids, worded differently for super admins and others, and
        /// returns false. The context is dereferenced with !, so one must exist. A tenant missing
        /// from the cache gives a null status, and the cast then throws.
        /// </summary>
        public static bool IsManagementModeEnabled(int tenantId, List<string> actionSequenceIdLink)
        {
            long? status = ScopeInfoCache<TenantInfo>.Get(tenantId)?.enabledModules!;
            if (!((Office365ModuleType)status!).HasFlag(Office365ModuleType.ManagementMode))
            {
                bool isSuperAdmin = Account.IsSuperAdmin(0, null);
                if (!isSuperAdmin)
                    ManagementTaskContext.GetCurrentContext()!.UpdateErrorMessage(actionSequenceIdLink,
                       "Management functionality is currently disabled for this tenant. Please contact your Super Admin to enable it.");
                else
                    ManagementTaskContext.GetCurrentContext()!.UpdateErrorMessage(actionSequenceIdLink,
                          "Management functionality is currently disabled for this tenant. Please enable it in Tenant Settings.");
                return false;
            }
            return true;
        }
        /// <summary>
        /// Records change info for members added or removed by one action. Zero or one member gives
        /// a single entry under the current sequence. Several members each get their own
        /// sub-sequence, created before that member's link and change info. Display values come
        /// from GetUpn, through Exchange when Exchangeprop is set. Only the first key and first
        /// member list are used.
        /// </summary>
        public static Dictionary<string, List<string>> UpdateMemberSequenceId(string action,
            Dictionary<string, List<string>> members, string executionMsg,
            Dictionary<string, List<string>> actionSequenceIdLink, int tenantId = 0, bool Exchangeprop = false)
        {

            List<string> memberValues = members.Values.FirstOrDefault();
            // A members dictionary with no entries gives a null list here, so callers must pass at
            // least one key.
            if (memberValues!.Count <= 1)
            {
                GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
                ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(
                    members.Keys.FirstOrDefault(),
                    null, memberValues!.ToJsonString(), null, GetUpn(tenantId, memberValues, Exchangeprop).ToJsonString());
            }
            else
            {
                // The sequence ids are captured before NewSubSequence runs in the loop, so the
                // execution message below goes to the sequence the action started in.
                int? mainSequence = ManagementTaskContext.GetCurrentContext()?.sequenceId;
                int? subsequence = ManagementTaskContext.GetCurrentContext()?.subSequenceId;

                foreach (var member in memberValues!)
                {

                    ManagementTaskContext.GetCurrentContext().NewSubSequence(true, true);
                    GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
                    ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(
                        members.Keys
                            .FirstOrDefault(),
                        null,
                        new List<string> { member }, null, GetUpn(tenantId, new List<string> { member }, Exchangeprop).ToJsonString());
                }

                ManagementTaskContext.GetCurrentContext()?.UpdateExecutionMessageForExecutedAction
                    (Convert.ToInt32(mainSequence),
                        Convert.ToInt32(subsequence), executionMsg);
            }

            return actionSequenceIdLink;
        }

        /// <summary>
        /// Resolves names to recipients with Get-Recipient, soft-deleted ones included. The result
        /// holds whatever Exchange returned, so its length and order can differ from the input.
        /// Null or empty input, or any failure, gives an empty list.
        /// </summary>
        public static List<Recipient> GetRecipientInList(int tenantId, HashSet<string> dataInNameFormat)
        {
            try
            {
                if (!dataInNameFormat.IsNullOrEmpty())
                {
                    List<Recipient> recipients = new List<Recipient>();
                    ExchangeClient exchangeClient = new ExchangeClient(tenantId);
                    var param = new Dictionary<string, object>
                    {
                        { "IncludeSoftDeletedRecipients", true },
                    };
                    // Skip(i).Take(50) walks the set in enumeration order, so 120 names give
                    // filters of 50, 50 and 20 names.
                    for (int i = 0; i < dataInNameFormat.Count; i += 50)
                    {
                        var validData = dataInNameFormat.Skip(i).Take(50);
                        // Clauses are joined with -or, so one call returns recipients matching any
                        // name in the batch.
                        string filter = string.Join(" -or ", validData.Select(identityname => $"Name -eq '{EscapeFilterValue(identityname)}'"));
                        param["Filter"] = filter;
                        var exchangeData = exchangeClient.Execute("Get-Recipient", param);
                        recipients.AddRange(PowerShellDataParser.ProcessObjects<Recipient>(
                            PropertyDescriptorCollectionCache.Get(typeof(Recipient)), exchangeData));
                    }
                    exchangeClient.Dispose();
                    return recipients;
                }
                return new List<Recipient>();

            }
            catch (Exception e)
            {
                Log.Exception(e);
                return new List<Recipient>();
            }

        }
        /// <summary>
        /// Looks up one recipient by exact Name and uses the first match. If nothing matches, the
        /// input is empty, or the call fails, it returns a placeholder Recipient whose Guid and
        /// PrimarySmtpAddress are both the input. Callers therefore always get a non-null object.
        /// </summary>
        public static Recipient GetRecipient(int tenantId, string dataInNameFormat)
        {
            try
            {
                if (!dataInNameFormat.IsNullOrEmpty())
                {
                    ExchangeClient exchangeClient = new ExchangeClient(tenantId);
                    var param = new Dictionary<string, object>
            {
                { "IncludeSoftDeletedRecipients", true },
                { "Filter", "Name -eq '" + EscapeFilterValue(dataInNameFormat) + "'" }
            };
                    var exchangeData = exchangeClient.Execute("Get-Recipient", param);
                    exchangeClient.Dispose();
                    if (exchangeData.Count() == 0)
                        return new Recipient { Guid = dataInNameFormat, PrimarySmtpAddress = dataInNameFormat };
                    return PowerShellDataParser.ProcessObject<Recipient>(
                        PropertyDescriptorCollectionCache.Get(typeof(Recipient)), exchangeData[0]);
                }
                return new Recipient { Guid = dataInNameFormat, PrimarySmtpAddress = dataInNameFormat };
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return new Recipient { Guid = dataInNameFormat, PrimarySmtpAddress = dataInNameFormat };
            }

        }
        public static Recipient GetRecipientInputDataFilter(int tenantId, string dataInNameFormat)
        {
            try
            {
                if (!dataInNameFormat.IsNullOrEmpty())
                {
                    bool isGuid = Guid.TryParse(dataInNameFormat, out Guid parsedGuid);
                    bool isEmail = Regex.IsMatch(dataInNameFormat, @"^[^@\s]+@[^@\s]+\.[a-zA-Z]{2,}$");
                    string OrParameter = "";
                    if (isGuid)
                    {
                        // A string that parses as a Guid contains no quote, so it goes into the
                        // filter unescaped.
                        OrParameter = $"ExternalDirectoryObjectId -eq '{dataInNameFormat}' -or Guid -eq '{dataInNameFormat}'";
                    }
                    else if (isEmail)
                    {
                        OrParameter = "PrimarySmtpAddress -eq '" + EscapeFilterValue(dataInNameFormat) + "'";
                    }
                    else
                    {
                        OrParameter = "Name -eq '" + EscapeFilterValue(dataInNameFormat) + "'";
                    }
                    ExchangeClient exchangeClient = new ExchangeClient(tenantId);
                    var param = new Dictionary<string, object>
                    {
                        { "IncludeSoftDeletedRecipients", true },
                        { "Filter", OrParameter }
                    };
                    var exchangeData = exchangeClient.Execute("Get-Recipient", param);
                    exchangeClient.Dispose();
                    if (exchangeData.Count() == 0)
                        return null;
                    return PowerShellDataParser.ProcessObject<Recipient>(
                        PropertyDescriptorCollectionCache.Get(typeof(Recipient)), exchangeData[0]);
                }
                return new Recipient { Guid = dataInNameFormat, PrimarySmtpAddress = dataInNameFormat };
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return new Recipient { Guid = dataInNameFormat, PrimarySmtpAddress = dataInNameFormat };
            }

        }

        /// <summary>
        /// Adds the GroupMailbox or PublicFolder switch for those recipient types, so the
        /// Get-Mailbox call runs with the switch for that kind of mailbox. A key already present is
        /// left alone, and other types add nothing.
        /// </summary>
        public static void SetRecipient(Dictionary<string, object> param, long RecipientTypeDetail)
        {
            switch ((RecipientTypeDetails)RecipientTypeDetail)
            {
                case RecipientTypeDetails.GroupMailbox:
                    if (!param.ContainsKey("GroupMailbox"))
                        param.Add("GroupMailbox", true);
                    break;
                case RecipientTypeDetails.PublicFolderMailbox:
                    if (!param.ContainsKey("PublicFolder"))
                        param.Add("PublicFolder", true);
                    break;
            }
        }
        /// <summary>
        /// Fetches one mailbox by identity, inactive mailboxes included, with the type switch from
        /// SetRecipient. An empty result makes exchangeData[0] throw; like any failure, that is
        /// logged and yields an empty Mailbox, as does empty input.
        /// </summary>
        public static Mailbox GetMailbox(int tenantId, string User, long RecipientTypeDetail)
        {
            try
            {
                if (!User.IsNullOrEmpty())
                {
                    ExchangeClient exchangeClient = new ExchangeClient(tenantId);
                    var param = new Dictionary<string, object>
                {
                    { "Identity", User },
                    { "IncludeInactiveMailbox", true }
                };
                    SetRecipient(param, RecipientTypeDetail);
                    var exchangeData = exchangeClient.Execute("Get-Mailbox", param);
                    exchangeClient.Dispose();
                    return PowerShellDataParser.ProcessObject<Mailbox>(
                    PropertyDescriptorCollectionCache.Get(typeof(Mailbox)), exchangeData[0]);
                }
                return new Mailbox();
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return new Mailbox();
            }

        }
        /// <summary>
        /// Turns member ids into display names in input order. Without exchangeProp, each id is
        /// looked up in UserIdCache; when the cache gives back the id itself, the UserPrincipalName
        /// is fetched from Graph. With exchangeProp, each id is resolved through Get-Recipient to
        /// its PrimarySmtpAddress. Any id whose lookup fails is kept as given.
        /// </summary>
        public static List<string> GetUpn(int tenantid, List<string> membersList, bool exchangeProp = false)
        {
            if (!exchangeProp)
            {
                List<string> GetUpnList = new List<string>();
                var graphclient = MicrosoftGraphUtil.ConnectDirectory(tenantid);
                foreach (string members in membersList)
                {
                    try
                    {
                        // new Guid throws for non-Guid text, and the catch then keeps the raw
                        // value.
                        string str = UserIdCache.getUpn(tenantid, new Guid(members));
                        if (members.IsEqual(str, false))
                            str = AsyncContext.Run(() => graphclient.Users[members].GetAsync())?.UserPrincipalName;
                        GetUpnList.Add(str!);
                    }
                    catch
                    {
                        GetUpnList.Add(members);
                    }

                }
                return GetUpnList;
            }
            else
            {
                List<string> GetUpnList = new List<string>();
                foreach (string members in membersList)
                {
                    try
                    {
                        string str = GetRecipientForSubsequence(tenantid, members,true);
                        GetUpnList.Add(str!);
                    }
                    catch
                    {
                        GetUpnList.Add(members);
                    }

                }
                return GetUpnList;
            }


        }


        /// <summary>
        /// Labels each group id as 'id (name)', so g1 with name Sales gives 'g1 (Sales)'. The name
        /// comes from UserIdCache or, when the cache returns the id itself, from Graph's group
        /// DisplayName. A non-Guid or a failed lookup adds the bare id.
        /// </summary>
        public static List<string> GetGroupDisplayName(int tenantId, List<string> GroupsId)
        {
            var GetUpnList = new List<string>();
            var graphclient = MicrosoftGraphUtil.ConnectDirectory(tenantId);
            foreach (string groupId in GroupsId)
            {
                try
                {
                    string str = UserIdCache.getUpn(tenantId, new Guid(groupId));
                    if (groupId.IsEqual(str, false))
                        str = AsyncContext.Run(() => graphclient.Groups[groupId].GetAsync())?.DisplayName;
                    GetUpnList.Add(groupId + " (" + str + ")");
                }
                catch
                {
                    GetUpnList.Add(groupId);
                }
            }
            return GetUpnList;
        }


        /// <summary>
        /// Resolves one identity of any form (Guid, address or name, chosen as in
        /// GetRecipientInputDataFilter) to a recipient Guid, or to its PrimarySmtpAddress when
        /// asked. No match or empty input returns the input unchanged. Exceptions from Exchange are
        /// not caught here but pass to the caller.
        /// </summary>
        public static string GetRecipientForSubsequence(int tenantid, string DatainAnyFormat, bool NeedPrimarySmtpAddress = false)
        {
            if (!DatainAnyFormat.IsNullOrEmpty())
            {
                bool isGuid = Guid.TryParse(DatainAnyFormat, out Guid parsedGuid);
                bool isEmail = Regex.IsMatch(DatainAnyFormat, @"^[^@\s]+@[^@\s]+\.[a-zA-Z]{2,}$");
                string OrParameter = "";
                if (isGuid)
                {
                    OrParameter = $"ExternalDirectoryObjectId -eq '{DatainAnyFormat}' -or Guid -eq '{DatainAnyFormat}'";
                }
                else if (isEmail)
                {
                    OrParameter = "PrimarySmtpAddress -eq '" + EscapeFilterValue(DatainAnyFormat) + "'";
                }
                else
                {
                    OrParameter = "Name -eq '" + EscapeFilterValue(DatainAnyFormat) + "'";
                }
                ExchangeClient exchangeClient = new ExchangeClient(tenantid);
                var param = new Dictionary<string, object>
                    {
                        { "IncludeSoftDeletedRecipients", true },
                        { "Filter", OrParameter }
                    };
                var exchangeData = exchangeClient.Execute("Get-Recipient", param);
                exchangeClient.Dispose();

                // With several matches the first row decides the result.
                if (exchangeData.Count() == 0)
                    return DatainAnyFormat;
                else if (NeedPrimarySmtpAddress)
                {
                    return PowerShellDataParser.ProcessObject<Recipient>(PropertyDescriptorCollectionCache.Get(typeof(Recipient)), exchangeData[0]).PrimarySmtpAddress;
                }
                else
                {
                    return PowerShellDataParser.ProcessObject<Recipient>(PropertyDescriptorCollectionCache.Get(typeof(Recipient)), exchangeData[0]).Guid;
                }

            }
            return DatainAnyFormat;

        }
        /// <summary>
        /// Batch form of GetRecipientForSubsequence, building one -or filter per 50 identities with
        /// each clause chosen by the identity's form. When the counts match, the result is the
        /// Guids or addresses in Exchange's order. Otherwise UpdateUnhandledData maps each input in
        /// order and keeps unresolved ones. An empty list is returned as is.
        /// </summary>
        public static List<string> GetRecipientListforSeperateCmd(int tenantid, List<string> DatainAnyFormat, bool NeedPrimarySmtpAddress = false)
        {
            if (DatainAnyFormat.Count > 0)
            {
                List<Recipient> recipients = new List<Recipient>();
                ExchangeClient exchangeClient = new ExchangeClient(tenantid);
                var param = new Dictionary<string, object>
                    {
                        { "IncludeSoftDeletedRecipients", true },
                    };
                for (int i = 0; i < DatainAnyFormat.Count; i += 50)
                {
                    var validDataInNameFormat = DatainAnyFormat.Skip(i).Take(50);
                    string OrParameter = string.Join(" -or ", validDataInNameFormat.Select(identityname =>
                     {
                         bool isGuid = Guid.TryParse(identityname, out Guid parsedGuid);
                         bool isEmail = Regex.IsMatch(identityname, @"^[^@\s]+@[^@\s]+\.[a-zA-Z]{2,}$");
                         if (isGuid)
                         {
                             return $"ExternalDirectoryObjectId -eq '{identityname}' -or Guid -eq '{identityname}'";
                         }
                         else if (isEmail)
                         {
                             return "PrimarySmtpAddress -eq '" + EscapeFilterValue(identityname) + "'";
                         }
                         else
                         {
                             return "Name -eq '" + EscapeFilterValue(identityname) + "'";
                         }
                     }));
                    param["Filter"] = OrParameter;
                    var exchangeData = exchangeClient.Execute("Get-Recipient", param);
                    recipients.AddRange(PowerShellDataParser.ProcessObjects<Recipient>(
                        PropertyDescriptorCollectionCache.Get(typeof(Recipient)), exchangeData));

                }
                exchangeClient.Dispose();
                List<string> GuidInList = new List<string>();
                // Unequal counts mean some identity matched nothing or matched several recipients,
                // so positions are rebuilt from the input instead.
                if (recipients.Count() != DatainAnyFormat.Count())
                {
                    UpdateUnhandledData(recipients, DatainAnyFormat, GuidInList, NeedPrimarySmtpAddress);
                    return GuidInList;
                }
                else
                {
                   
                    if (NeedPrimarySmtpAddress) GuidInList = recipients.Select(data => data.PrimarySmtpAddress).ToList();
                    else GuidInList = recipients.Select(data => data.Guid).ToList();
                    return GuidInList;
                }

            }
            return DatainAnyFormat;

        }
        /// <summary>
        /// Builds a lookup from the recipients, then walks the inputs in order, adding the match or
        /// the input itself. Normally ExternalDirectoryObjectId, PrimarySmtpAddress and Name all
        /// map to Guid. With NeedPrimarySmtpAddress only Guid maps to PrimarySmtpAddress, so only
        /// Guid inputs resolve. Keys compare case-sensitively, and later recipients overwrite
        /// earlier ones. Inputs [alice, bob] with one recipient named alice, Guid g1, give [g1,
        /// bob].
        /// </summary>
        public static void UpdateUnhandledData(List<Recipient> RecipientList, List<string> DatainAnyFormat, List<string> GuidInList, bool NeedPrimarySmtpAddress = false)
        {
            Dictionary<string, string> recipientDict = new Dictionary<string, string>();

            foreach (var recipient in RecipientList)
            {
                if (NeedPrimarySmtpAddress)
                {
                    if (!string.IsNullOrEmpty(recipient.Guid))
                        recipientDict[recipient.Guid] = recipient.PrimarySmtpAddress;
                }
                else
                {
                    if (!string.IsNullOrEmpty(recipient.ExternalDirectoryObjectId))
                        recipientDict[recipient.ExternalDirectoryObjectId] = recipient.Guid;

                    if (!string.IsNullOrEmpty(recipient.PrimarySmtpAddress))
                        recipientDict[recipient.PrimarySmtpAddress] = recipient.Guid;

                    if (!string.IsNullOrEmpty(recipient.Name))
                        recipientDict[recipient.Name] = recipient.Guid;

                }
            }

            foreach (var element in DatainAnyFormat)
            {
                if (recipientDict.TryGetValue(element, out string guid))
                {
                    GuidInList.Add(guid);
                }
                else
                {
                    GuidInList.Add(element);
                }
            }
        }


        /// <summary>
        /// Resolves a new identity value to Guids, or to addresses when NeedPrimarySmtpAddress is
        /// set. It makes the same single-or-list choice as ApiHandler. A single value uses one
        /// Get-Recipient filter matched by its form; a list is batched by 50 and falls back to
        /// UpdateUnhandledData when counts differ. Unmatched or null single values and empty lists
        /// are returned as given. Exceptions reach the calling update methods.
        /// </summary>
        private static object ExchangeInputValueHandler(object newvalue, object mgmtclass, string propertyName, bool NeedPrimarySmtpAddress = false)
        {
            if (((HashSet<string>)IdentityToUpnHandler[propertyName])?.Contains(mgmtclass.GetType().GetField("cmdlet").GetValue(mgmtclass)?.ToString()) == true)
            {
                if (newvalue != null)
                {
                    bool isGuid = Guid.TryParse(newvalue.ToString(), out Guid parsedGuid);
                    bool isEmail = Regex.IsMatch(newvalue.ToString(), @"^[^@\s]+@[^@\s]+\.[a-zA-Z]{2,}$");
                    string OrParameter = "";
                    if (isGuid)
                    {
                        OrParameter = $"ExternalDirectoryObjectId -eq '{newvalue.ToString()}' -or Guid -eq '{newvalue.ToString()}'";
                    }
                    else if (isEmail)
                    {
                        OrParameter = "PrimarySmtpAddress -eq '" + EscapeFilterValue(newvalue.ToString()) + "'";
                    }
                    else
                    {
                        OrParameter = "Name -eq '" + EscapeFilterValue(newvalue.ToString()) + "'";
                    }

                    int tenantId = (int)mgmtclass.GetType().GetField("tenantId").GetValue(mgmtclass);
                    ExchangeClient exchangeClient = new ExchangeClient(tenantId);
                    var param = new Dictionary<string, object>
            {
                { "IncludeSoftDeletedRecipients", true },
                { "Filter", OrParameter }
            };
                    var exchangeData = exchangeClient.Execute("Get-Recipient", param);
                    exchangeClient.Dispose();

                    if (exchangeData.Count() == 0)
                        return newvalue;
                    else if (NeedPrimarySmtpAddress)
                    {
                        return PowerShellDataParser.ProcessObject<Recipient>(
                            PropertyDescriptorCollectionCache.Get(typeof(Recipient)), exchangeData[0]).PrimarySmtpAddress;
                    }
                    else
                    {
                        return PowerShellDataParser.ProcessObject<Recipient>(
                            PropertyDescriptorCollectionCache.Get(typeof(Recipient)), exchangeData[0]).Guid;
                    }

                }
                else
                {
                    return newvalue;
                }
            }
            else
            {
                // A List<string> or HashSet<string> is accepted. Any other type, such as a plain
                // string, becomes an empty list, and that empty list is what gets returned.
                List<string> newDataInList = newvalue as List<string> ?? (newvalue as HashSet<string>)?.ToList() ?? new List<string>();
                if (newDataInList.Count > 0)
                {
                    List<Recipient> recipients = new List<Recipient>();
                    int tenantId = (int)mgmtclass.GetType().GetField("tenantId").GetValue(mgmtclass);
                    ExchangeClient exchangeClient = new ExchangeClient(tenantId);
                    var param = new Dictionary<string, object>
                    {
                        { "IncludeSoftDeletedRecipients", true },
                    };
                    for (int i = 0; i < newDataInList.Count; i += 50)
                    {
                        var validDataInNameFormat = newDataInList.Skip(i).Take(50);
                        string OrParameter = string.Join(" -or ", validDataInNameFormat.Select(identityname =>
                        {
                            bool isGuid = Guid.TryParse(identityname, out Guid parsedGuid);
                            bool isEmail = Regex.IsMatch(identityname, @"^[^@\s]+@[^@\s]+\.[a-zA-Z]{2,}$");
                            if (isGuid)
                            {
                                return $"ExternalDirectoryObjectId -eq '{identityname}' -or Guid -eq '{identityname}'";
                            }
                            else if (isEmail)
                            {
                                return "PrimarySmtpAddress -eq '" + EscapeFilterValue(identityname) + "'";
                            }
                            else
                            {
                                return "Name -eq '" + EscapeFilterValue(identityname) + "'";
                            }
                        }));
                        param["Filter"] = OrParameter;
                        var exchangeData = exchangeClient.Execute("Get-Recipient", param);
                        recipients.AddRange(PowerShellDataParser.ProcessObjects<Recipient>(
                            PropertyDescriptorCollectionCache.Get(typeof(Recipient)), exchangeData));

                    }
                    exchangeClient.Dispose();
                    List<string> GuidInList = new List<string>();
                    // As in GetRecipientListforSeperateCmd, equal counts return values in
                    // Exchange's order, and unequal counts rebuild them in input order.
                    if (recipients.Count() != newDataInList.Count())
                    {
                        UpdateUnhandledData(recipients, newDataInList, GuidInList, NeedPrimarySmtpAddress);
                        return GuidInList;
                    }
                    else
                    {
                       
                        if (NeedPrimarySmtpAddress) GuidInList = recipients.Select(data => data.PrimarySmtpAddress).ToList();
                        else GuidInList = recipients.Select(data => data.Guid).ToList();
                        return GuidInList;
                    }


                }
                return newDataInList;
            }

        }

        /// <summary>
        /// Marks the current action as succeeded or failed under the key 'sequenceId|subSequenceId'
        /// of the current context, for example '3|1'. On failure the message comes from
        /// GetErrorMessage for the platform. Without a context nothing happens.
        /// </summary>
        public static void updateCurrentExecutionStatus(bool status, int actionId, Exception e = null, string executionPlatform = "graphapi")
        {
            ManagementTaskContext tcontext = ManagementTaskContext.GetCurrentContext();
            if (tcontext != null)
            {
                if (status)
                {
                    tcontext.UpdateSuccess($"{tcontext.sequenceId}|{tcontext.subSequenceId}", actionId);
                }
                else
                {
                    object error = GetErrorMessage(e, executionPlatform);
                    tcontext.UpdateErrorMessage($"{tcontext.sequenceId}|{tcontext.subSequenceId}", error, actionId);
                }
            }
        }

        /// <summary>
        /// Returns object ids for a user list in input order. Entries that parse as a Guid are
        /// kept; others are looked up in Graph by that key and replaced with the returned Id, which
        /// is null if Graph returns no user. Failed lookups keep the original text.
        /// </summary>
        public static List<string> PrepareUserIdList(List<string> userList, int tenantId)
        {
            List<string> results = new List<string>();
            var graphclient = MicrosoftGraphUtil.ConnectDirectory(tenantId);
            foreach (var item in userList)
            {
                try
                {
                    Guid guid = new Guid(item);
                    results.Add(item);
                }
                catch
                {
                    try
                    {
                        var Id = (AsyncContext.Run(() => graphclient.Users[item].GetAsync()))?.Id;
                        results.Add(Id);
                    }
                    catch
                    {
                        results.Add(item);
                    }

                }
            }
            return results;

        }

        /// <summary>
        /// Copies the stream to its end into memory and Base64-encodes it. A null stream gives the
        /// encoding of zero bytes.
        /// </summary>
        public static string ConvertStreamToBase64(Stream data)
        {
            using (var memoryStream = new MemoryStream())
            {
                data?.CopyTo(memoryStream);
                return Convert.ToBase64String(memoryStream.ToArray());
            }
        }

        /// <summary>
        /// Used when an action has nothing to change: it links the action to the current sequence,
        /// writes the message, and marks the action's status as none.
        /// </summary>
        public static Dictionary<string, List<string>> UpdateEmptyProperties(string action,
          string executionMsg, Dictionary<string, List<string>> actionSequenceIdLink)
        {
            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            ManagementTaskContext.GetCurrentContext()?.UpdateExecutionMessage(executionMsg);
            ManagementTaskContext.GetCurrentContext()?.UpdateActionExecutionStatus(ManagementTaskContext.GetCurrentContext()!.sequenceId, ManagementTaskContext.GetCurrentContext()!.subSequenceId, ActionExecutionStatus.none);
            return actionSequenceIdLink;
        }

        /// <summary>
        /// Resolves user identities through Get-User. With NeedDNName, the distinguished names of
        /// all found users are returned in Exchange's order, even if some inputs did not resolve.
        /// Otherwise equal counts give UserPrincipalName (with NeedPrimarySmtpAddress) or
        /// ExternalDirectoryObjectId, in Exchange's order. Unequal counts go through
        /// UpdateUnhandledDataforUser, which keeps input order and yields PrimarySmtpAddress rather
        /// than UserPrincipalName for the address form.
        /// </summary>
        public static List<string> UserListinExchange(int tenantId, List<string> DatainAnyFormat, bool NeedPrimarySmtpAddress = false, bool NeedExternalObjectIdforUser = false,bool NeedDNName=false)
        {
            if (DatainAnyFormat.Count > 0)
            {
                List<Recipient> recipients = ReturnUserinExchange(tenantId,DatainAnyFormat);
                List<string> GuidInList = new List<string>();
                if (NeedDNName)
                {
                    return GuidInList = recipients.Select(data => data.DistinguishedName).ToList();
                }
                
                else if (recipients.Count() != DatainAnyFormat.Count())
                {
                    UpdateUnhandledDataforUser(recipients, DatainAnyFormat, GuidInList, NeedPrimarySmtpAddress);
                    return GuidInList;
                }
                else
                {
                    
                    if (NeedPrimarySmtpAddress) GuidInList = recipients.Select(data => data.UserPrincipalName).ToList();
                    else GuidInList = recipients.Select(data => data.ExternalDirectoryObjectId).ToList();
                    return GuidInList;
                }

            }
            return DatainAnyFormat;

        }
        /// <summary>
        /// Runs Get-User with one -or filter per 50 identities: Guids against
        /// ExternalDirectoryObjectId or Guid, addresses against UserPrincipalName, other text
        /// against Name. Results are collected in returned order. Empty input returns an empty list
        /// without opening a client.
        /// </summary>
        public static List<Recipient> ReturnUserinExchange(int tenantId, List<string> DatainAnyFormat)
        {
            if (DatainAnyFormat.Count > 0)
            {
                List<Recipient> recipients = new List<Recipient>();
                ExchangeClient exchangeClient = new ExchangeClient(tenantId);
                var param = new Dictionary<string, object>();
                for (int i = 0; i < DatainAnyFormat.Count; i += 50)
                {
                    var validDataInNameFormat = DatainAnyFormat.Skip(i).Take(50);
                    string OrParameter = string.Join(" -or ", validDataInNameFormat.Select(identityname =>
                    {
                        bool isGuid = Guid.TryParse(identityname, out Guid parsedGuid);
                        bool isEmail = Regex.IsMatch(identityname, @"^[^@\s]+@[^@\s]+\.[a-zA-Z]{2,}$");
                        if (isGuid)
                        {
                            return $"ExternalDirectoryObjectId -eq '{identityname}' -or Guid -eq '{identityname}'";
                        }
                        else if (isEmail)
                        {
                            return "UserPrincipalName -eq '" + EscapeFilterValue(identityname) + "'";
                        }
                        else
                        {
                            return "Name -eq '" + EscapeFilterValue(identityname) + "'";
                        }
                    }));
                    param["Filter"] = OrParameter;
                    var exchangeData = exchangeClient.Execute("Get-User", param);
                    recipients.AddRange(PowerShellDataParser.ProcessObjects<Recipient>(
                        PropertyDescriptorCollectionCache.Get(typeof(Recipient)), exchangeData));

                }
                exchangeClient.Dispose();
                return recipients;
            }
            return new List<Recipient>();
        }

        /// <summary>
        /// User variant of UpdateUnhandledData. Without NeedPrimarySmtpAddress, PrimarySmtpAddress
        /// and Name map to ExternalDirectoryObjectId. With it, Guid maps to PrimarySmtpAddress for
        /// recipients that have an ExternalDirectoryObjectId. Inputs are then mapped in order, and
        /// unresolved ones are kept.
        /// </summary>
        public static void UpdateUnhandledDataforUser(List<Recipient> RecipientList, List<string> DatainAnyFormat, List<string> GuidInList, bool NeedPrimarySmtpAddress = false)
        {
            Dictionary<string, string> recipientDict = new Dictionary<string, string>();

            foreach (var recipient in RecipientList)
            {
                if (NeedPrimarySmtpAddress)
                {
                    if (!string.IsNullOrEmpty(recipient.ExternalDirectoryObjectId))
                        recipientDict[recipient.Guid] = recipient.PrimarySmtpAddress;
                }
                else
                {
                    if (!string.IsNullOrEmpty(recipient.PrimarySmtpAddress))
                        recipientDict[recipient.PrimarySmtpAddress] = recipient.ExternalDirectoryObjectId;

                    if (!string.IsNullOrEmpty(recipient.Name))
                        recipientDict[recipient.Name] = recipient.ExternalDirectoryObjectId;

                }
            }

            foreach (var element in DatainAnyFormat)
            {
                if (recipientDict.TryGetValue(element, out string guid))
                {
                    GuidInList.Add(guid);
                }
                else
                {
                    GuidInList.Add(element);
                }
            }
        }

        /// <summary>
        /// Finds objects whose ManagedBy matches any of the identities. It runs the given cmdlet
        /// with unlimited result size and one -or filter per 50 identities. An object matched in
        /// two batches appears once per batch. Empty input returns an empty list.
        /// </summary>
        public static List<Recipient> GetGroupManagedBy(int tenantId, List<string> DatainAnyFormat, string commandlet)
        {
            if (DatainAnyFormat.Count > 0)
            {
                List<Recipient> recipients = new List<Recipient>();
                ExchangeClient exchangeClient = new ExchangeClient(tenantId);
                var param = new Dictionary<string, object>
                    {
                        {"ResultSize","unlimited" }
                    };
                for (int i = 0; i < DatainAnyFormat.Count; i += 50)
                {
                    var validDataInNameFormat = DatainAnyFormat.Skip(i).Take(50);
                    string OrParameter = string.Join(" -or ", validDataInNameFormat.Select(identityname =>
                    {

                        return "ManagedBy -eq '" + EscapeFilterValue(identityname) + "'";

                    }));
                    param["Filter"] = OrParameter;
                    var exchangeData = exchangeClient.Execute(commandlet, param);
                    recipients.AddRange(PowerShellDataParser.ProcessObjects<Recipient>(
                        PropertyDescriptorCollectionCache.Get(typeof(Recipient)), exchangeData));

                }
                exchangeClient.Dispose();
                return recipients;
            }
            return new List<Recipient>();

        }
        /// <summary>
        /// Reads all users from the Graph v1.0 users endpoint, following next links. It returns
        /// null on failure, so an empty tenant and a failed call stay distinguishable.
        /// </summary>
        public static List<User> GetUsers(int tenantId)
        {
            try
            {
                string requestPath = MicrosoftEndpointUtil.GetMicrosoftGraphV10(tenantId) + "users";
                var result = GraphClient.GetWithNextLink<User>(tenantId, requestPath, scope: MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(tenantId), app: ServiceApplicationName.ZalmeVanServiceApplication);
                return result != null ? result.ToList() : null;
            }
            catch (Exception e)
            {
                Log.Error(e.Message);
                return null;
            }
        }

        /// <summary>
        /// Maps role template ids to the tenant's directory role object ids. One query reads every
        /// DirectoryRole row of the tenant as an (objectId, roleTemplateId) pair. Each requested id
        /// is then replaced by its object id, or kept when no row has it as template: rows (o1, t1)
        /// and request [t1, x] give {t1: o1, x: x}. If two rows share a template id, the later one
        /// wins.
        /// </summary>
        public static Dictionary<string, string> GetRoleId(List<string> rolesId, int tenantId)
        {
            Dictionary<string, string> roleIdReferenceInfo = new Dictionary<string, string>();
            Dictionary<string, string> roleObjids = new Dictionary<string, string>();
            var projection = Projections.ProjectionList()
            .Add(Projections.Property("objectId"))
            .Add(Projections.Property("roleTemplateId"));
            var tenantRestriction = Restrictions.Eq("tenantId", tenantId);
            using (var session = DBService.GetSession())
            {
                var roleReferenceList = session.CreateCriteria<DirectoryRole>()
                    .SetProjection(projection)
                    .Add(tenantRestriction)
                    .List<object[]>();
                
                    foreach (var list in roleReferenceList)
                    {
                        // Projected columns come back in projection order, so index 1 is
                        // roleTemplateId and index 0 is objectId.
                        roleObjids[list[1].ToString()] = list[0].ToString();
                    }
                    
            }
            foreach (var data in rolesId)
            {
                roleIdReferenceInfo[data] = roleObjids.ContainsKey(data) ? roleObjids[data] : data;
            }
            return roleIdReferenceInfo;
        }
        /// <summary>
        /// Records change info for role assignments, like UpdateMemberSequenceId: one entry for a
        /// single role, or a sub-sequence per role when there are several. It then appends the role
        /// ids to actionToExecute under the action. An existing entry must be a List&lt;string&gt;,
        /// which is extended; otherwise a new list is stored.
        /// </summary>
        public static void UpdateRolesSequenseId(string action, Dictionary<string, List<string>> actionSequenceIdLink, Dictionary<string, object> actionToExecute, string globalIdentifier,
            List<string> roleIds, string executionMsg)
        {
            if (roleIds.Count > 1)
            {
                int? mainSequence = ManagementTaskContext.GetCurrentContext()?.sequenceId;
                int? subsequence = ManagementTaskContext.GetCurrentContext()?.subSequenceId;

                foreach (var data in roleIds)
                {
                    ManagementTaskContext.GetCurrentContext().NewSubSequence(true, true);
                    GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
                    ManagementTaskContext.GetCurrentContext()?.AddChangeInfo((globalIdentifier ?? "").ToLower(), null, new List<string> { data });
                }

                ManagementTaskContext.GetCurrentContext()?.UpdateExecutionMessageForExecutedAction(
                    Convert.ToInt32(mainSequence),
                    Convert.ToInt32(subsequence), executionMsg);
            }
            else
            {
                GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
                ManagementTaskContext.GetCurrentContext()?.AddChangeInfo((globalIdentifier ?? "").ToLower(), null, roleIds);
            }
            if (actionToExecute.ContainsKey(action))
            {
                ((List<string>)actionToExecute[action]).AddRange(roleIds.Select(x => x.ToString()));
            }
            else
            {
                // ToList stores a copy, so later appends to this entry do not change the caller's
                // roleIds.
                actionToExecute[action] = roleIds.ToList();
            }

        }
        /// <summary>
        /// Set difference with LINQ Except, so the result is also distinct: [a, a, b] minus [b]
        /// gives [a].
        /// </summary>
        public static List<string> GetNonCommonItems(List<string> primary, List<string> secondary)
        {
            return primary.Except(secondary).ToList();
        }

        /// <summary>
        /// Flattens member ids from several pickers into one list, keeping duplicates. A null
        /// dictionary gives an empty list.
        /// </summary>
        public static List<string> ExtractMemberIds(Dictionary<string, object> typedMembersByPicker, int tenantId)
        {
            List<string> roleMemberIds = new();

            foreach (var item in typedMembersByPicker ?? new Dictionary<string, object>())
            {
                List<string> memberIds;
                try
                {
                    // A value may be null, a list, any string sequence, or JSON text. A string is
                    // not an IEnumerable<string>, so it goes through JSON parsing. A value that
                    // fails to parse is logged and skipped.
                    memberIds = item.Value switch
                        {
                        null => new List<string>(),
                        List<string> list => list,
                        IEnumerable<string> enumerable => enumerable.ToList(),
                        _ => JsonConvert.DeserializeObject<List<string>>(item.Value.ToString() ?? "[]") ?? new List<string>()
                        };
                }
                catch (Exception ex)
                {
                    Log.Error(ex.Message);
                    continue;
                }

                if (memberIds.Count == 0)
                    continue;

                // Ids under UserMFADetailedView are converted to object ids with PrepareUserIdList
                // before being added.
                if (item.Key == "UserMFADetailedView")
                    memberIds = PrepareUserIdList(memberIds, tenantId);

                roleMemberIds.AddRange(memberIds);
            }

            return roleMemberIds;
        }
        /// <summary>
        /// Like UpdateMemberSequenceId, but display names and object types come from one Graph
        /// getByIds lookup. That lookup runs before the split into single or per-member
        /// sub-sequences, so it happens once whatever the member count.
        /// </summary>
        public static Dictionary<string, List<string>> UpdateTypedMemberSequenceId(
            string action,
            Dictionary<string, List<string>> members,
            string typeGlobalId,
            string executionMsg,
            Dictionary<string, List<string>> actionSequenceIdLink,
            int tenantId)
        {
            var memberValues = members.Values.FirstOrDefault() ?? new List<string>();

            // Enrich once, before deciding between single-impact and per-impact subsequences.
            var memberInfoById = GetDirectoryObjectDisplayInfo(tenantId, memberValues);

            if (memberValues.Count <= 1)
            {
                GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
                AddTypedMemberChangeInfo(members.Keys.FirstOrDefault(), typeGlobalId, memberValues, memberValues.FirstOrDefault(), memberInfoById);
            }
            else
            {
                int? mainSequence = ManagementTaskContext.GetCurrentContext()?.sequenceId;
                int? subsequence = ManagementTaskContext.GetCurrentContext()?.subSequenceId;

                foreach (var member in memberValues)
                {
                    ManagementTaskContext.GetCurrentContext()!.NewSubSequence(true, true);
                    GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
                    AddTypedMemberChangeInfo(members.Keys.FirstOrDefault(), typeGlobalId, new List<string> { member }, member, memberInfoById);
                }

                ManagementTaskContext.GetCurrentContext()?.UpdateExecutionMessageForExecutedAction(
                    Convert.ToInt32(mainSequence),
                    Convert.ToInt32(subsequence),
                    executionMsg);
            }

            return actionSequenceIdLink;
        }

        /// <summary>
        /// Logs one member change under globalId, with the display name from memberInfoById or the
        /// raw id when it is unknown. A second entry under typeGlobalId is added only when the
        /// object type is known.
        /// </summary>
        private static void AddTypedMemberChangeInfo(
            string globalId,
            string typeGlobalId,
            List<string> memberValues,
            string member,
            Dictionary<string, Dictionary<string, string>> memberInfoById)
        {
            Dictionary<string, string> memberInfo = null;

            // A null member leaves memberInfo null, so the display value is null and no type entry
            // is written.
            if (member is not null)
                memberInfoById.TryGetValue(member, out memberInfo);

            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(
                globalId?.ToLower(),
                null,
                new Dictionary<string, object> { { "", memberValues } },
                null,
                memberInfo?["nameOrUpn"] ?? member);

            var memberType = memberInfo?["type"];
            if (!memberType.IsNullOrEmpty())
                ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(typeGlobalId.ToLower(), null, memberType);
        }

        /// <summary>
        /// Fetches display info for directory objects by id with Graph getByIds. Only Guid-shaped
        /// entries are sent, deduplicated ignoring case. A failed batch is logged and the remaining
        /// batches continue. The result is keyed case-insensitively, so a caller's id in different
        /// case still finds its entry; non-Guid or unknown ids are simply absent.
        /// </summary>
        public static Dictionary<string, Dictionary<string, string>> GetDirectoryObjectDisplayInfo(int tenantId, List<string> membersList)
        {
            var displayInfo = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

            var ids = membersList?
                .Where(member => Guid.TryParse(member, out _))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Null or Guid-free input returns the empty map without connecting to Graph.
            if (ids.IsNullOrEmpty())
                return displayInfo;

            try
            {
                var graphClient = MicrosoftGraphUtil.ConnectDirectory(tenantId);

                // Ids are sent 1000 per request, so 2500 ids make three requests of 1000, 1000 and
                // 500.
                for (int i = 0; i < ids.Count; i += 1000)
                {
                    try
                    {
                        var requestBody = new Microsoft.Graph.DirectoryObjects.GetByIds.GetByIdsPostRequestBody
                        {
                            Ids = ids.Skip(i).Take(1000).ToList()
                        };

                        var response = AsyncContext.Run(() =>
                            graphClient.DirectoryObjects.GetByIds.PostAsGetByIdsPostResponseAsync(requestBody));

                        foreach (var directoryObject in response?.Value ?? new List<DirectoryObject>())
                        {
                            // Objects without an Id are skipped, since they could not be matched
                            // back to a member.
                            if (!directoryObject.Id.IsNullOrEmpty())
                                displayInfo[directoryObject.Id] = GetDirectoryObjectInfo(directoryObject);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
            }

            return displayInfo;
        }

        /// <summary>
        /// Picks a display name and type label by Graph type: UserPrincipalName for users,
        /// DisplayName for the other listed types. Any other type uses displayName from
        /// AdditionalData and the last dot segment of OdataType, so #microsoft.graph.foo gives foo.
        /// A missing name falls back to the object's Id.
        /// </summary>
        private static Dictionary<string, string> GetDirectoryObjectInfo(DirectoryObject dirObj)
        {
            var (nameOrUpn, type) = dirObj switch
            {
                User user => (user.UserPrincipalName, "User"),
                Group group => (group.DisplayName, "Group"),
                ServicePrincipal sp => (sp.DisplayName, "ServicePrincipal"),
                Device device => (device.DisplayName, "Device"),
                OrgContact contact => (contact.DisplayName, "Contact"),
                Application app => (app.DisplayName, "Application"),
                AdministrativeUnit au => (au.DisplayName, "AdministrativeUnit"),
                _ => (
                    dirObj.AdditionalData is not null && dirObj.AdditionalData.ContainsKey("displayName")
                        ? dirObj.AdditionalData["displayName"]?.ToString()
                        : null,
                    dirObj.OdataType?.Split('.').Last()
                )
            };

            return new Dictionary<string, string>
            {
                { "nameOrUpn", nameOrUpn ?? dirObj.Id },
                { "type",      type }
            };
        }

    }

}
