/*
 * Flattens one directory audit record into string columns and derived fields. Transform first runs
 * the base transform, rebuilds split extended properties when totalSplitRecord is positive, and
 * serializes the list properties into the T_ strings. It then scans extended and modified
 * properties to settle a target guid and display name, group type bits, device details and license
 * or plan changes. IsSplit fills the split fields that MergeSplitData reads. The two license
 * helpers diff old and new values into T_ strings and the licenseOperation bit mask, which
 * Transform reduces to isLicenseOrSubscriptionModified.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Configurations;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.Data;
using Zalmevan.Office365.Operations.Helper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace Zalmevan.Office365.Operations.Activity.Schema
{
    /// <summary>
    /// Record type whose list-valued properties arrive as parsed JSON; Transform copies them into
    /// the T_ string fields and then clears the lists.
    /// </summary>
    public class AzureActiveDirectory : AuditRecord, IAzureActiveDirectoryBase
    {
        public virtual int AzureActiveDirectoryEventType { get; set; }

        public virtual List<object> ExtendedProperties { get; set; }

        /// <summary>
        /// JSON text of ExtendedProperties, written by Transform before the list itself is set to
        /// null.
        /// </summary>
        public virtual string T_ExtendedProperties { get; set; }

        public virtual List<object> ModifiedProperties { get; set; }

        /// <summary>
        /// JSON text of ModifiedProperties with escaped line breaks removed.
        /// </summary>
        public virtual string T_ModifiedProperties { get; set; }

        public virtual List<object> Actor { get; set; }

        public virtual string T_Actor { get; set; }

        public virtual string ActorContextId { get; set; }

        public virtual string ActorIpAddress { get; set; }

        public virtual string InterSystemsId { get; set; }

        public virtual string IntraSystemId { get; set; }

        public virtual string SupportTicketId { get; set; }

        public virtual List<object> Target { get; set; }

        public virtual string T_Target { get; set; }

        public virtual string TargetContextId { get; set; }

        /// <summary>
        /// Target display name, taken in turn from targetName, additionalTargets, a DisplayName
        /// modified property and the target ID list; operation 7004 overrides it with part of
        /// ObjectId.
        /// </summary>
        public virtual string ExtractDetailsString { get; set; }

        /// <summary>
        /// Target guid, taken from ObjectId after an underscore, targetObjectId, additionalTargets
        /// or an ObjectID/TemplateId modified property.
        /// </summary>
        public virtual Guid? ExtractDetailsGuid { get; set; }

        /// <summary>
        /// Text before the first underscore of ObjectId, or else the extendedAuditEventCategory
        /// value; the value "Role" makes Transform read TemplateId instead of ObjectID.
        /// </summary>
        public virtual string extendedAuditEvent { get; set; }

        public virtual string auditEventCategory { get; set; }

        public virtual List<string> assignedLicenses { get; set; }

        public virtual string T_assignedLicenses { get; set; }

        public virtual string T_revokedLicenses { get; set; }

        public virtual string T_assignedPlans { get; set; }

        public virtual string T_revokedPlans { get; set; }

        public virtual string T_enabledPlans { get; set; }

        public virtual string T_disabledPlans { get; set; }

        public virtual bool isLicenseOrSubscriptionModified { get; set; }

        public virtual bool isUserGenerated { get; set; }

        /// <summary>
        /// Bit mask set by the license and plan helpers: 1 when something was assigned, 2 when
        /// something was revoked, so 3 means both.
        /// </summary>
        public virtual int licenseOperation { get; set; }

        /// <summary>
        /// Bits parsed from GroupType values, plus 4 when MailEnabled is true and 8 when
        /// SecurityEnabled is true; bits are only ever added.
        /// </summary>
        public virtual long groupType { get; set; }

        public virtual string groupPrivacy { get; set; }

        public virtual string strongAuthenticationUserDetails { get; set; }

        public virtual string updatedProperties { get; set; }

        public virtual string DeviceTrustType { get; set; }

        public virtual bool CloudCreated { get; set; }

        public virtual string DeviceOSType { get; set; }

        public virtual string DeviceOSVersion { get; set; }

        public virtual string targetType { get; set; }

        public virtual string actorType { get; set; }
        public virtual ArrayList AssociatedAdminUnits { get; set; }

        public virtual string T_associatedAdminUnits { get; set; }

        /// <summary>
        /// Two records are equal when both TenantId and Id match; every other field is ignored.
        /// </summary>
        public override bool Equals(Object obj)
        {
            if (obj is AzureActiveDirectory)
            {
                AzureActiveDirectory temp = (AzureActiveDirectory)obj;

                if (temp?.TenantId == this.TenantId && temp.Id == this.Id)
                {
                    return true;
                }
            }

            return false;
        }

        public override int GetHashCode()
        {
            // Hashes the same two fields that Equals compares, joined with "|", so equal records
            // hash alike; for example TenantId "t1" and Id "a" give "t1|a". A null item joins as
            // empty text.
            var indexItems = new List<object> { TenantId, Id };
            string joinedString = string.Join("|", indexItems);
            return joinedString.GetHashCode();
        }

        //Transform the Azure Active Directory Data
        public override void Transform()
        {
            try
            {
                // The base transform runs first; the code below reads OperationId, ObjectId and
                // UserType from the base record.
                base.Transform();

                // For a split record the additionalDetails value is swapped for the joined chunks
                // before any property is read.
                if (totalSplitRecord > 0)
                {
                    ExtendedProperties = MergeSplitData().DeserializeFromJson<List<object>>(true);
                }

                // Only UserType 0 sets the flag; other values leave it at its default of false.
                if (this.UserType == 0)
                    isUserGenerated = true;

                T_ExtendedProperties = ExtendedProperties.ToJsonString();
                // The pattern matches the two-character escape texts \r and \n inside the
                // serialized JSON, not real line breaks; the first alternative also takes one
                // trailing space.
                T_ModifiedProperties = Regex.Replace(ModifiedProperties.ToJsonString(), @"\\r\\n |\\r\\n|\\r|\\n", "");
                T_Actor = Actor.ToJsonString();
                T_Target = Target.ToJsonString();
                T_associatedAdminUnits = AssociatedAdminUnits.ToJsonString();

                // For operations 10001 and 10002 on a group object, ObjectId is rebuilt from the
                // serialized target before it is split below.
                if (OperationId is 10001 or 10002
                    && ObjectId.Contains("Group"))
                    ObjectId = AuditValueTransformer.IdType5Transformer(T_Target, null);

                try
                {
                    // An ObjectId such as "X_<guid>" gives extendedAuditEvent "X" and tries to
                    // parse the second part as a Guid; any further segments are ignored, and
                    // exceptions here are swallowed so the property scan still runs.
                    if (ObjectId.Contains('_'))
                    {
                        string[] objectData = ObjectId.ToString().Split('_');

                        ExtractDetailsGuid = ExceptionUtil.JustTry(() => new Guid(objectData[1]));
                        extendedAuditEvent = objectData[0];
                    }
                }
                catch (Exception)
                {
                    // ignored
                }

                // ExtendedProperties is round-tripped through JSON so each entry can be read as a
                // dictionary with "Name" and "Value" keys. In the first chain one property sets at
                // most one field; targetName always overwrites, while the category and guid only
                // fill when still empty.
                foreach (Dictionary<string, object> property in this.ExtendedProperties.ToJsonString()?.DeserializeFromJson<List<Dictionary<string, object>>>(true))
                {
                    if (extendedAuditEvent == null && property["Name"].ToString() == "extendedAuditEventCategory")
                        extendedAuditEvent = property["Value"].ToString();
                    else if (property["Name"].ToString() == "auditEventCategory")
                        auditEventCategory = property["Value"].ToString();
                    else if (!ExtractDetailsGuid.HasValue && property["Name"].ToString() == "targetObjectId")
                        ExtractDetailsGuid = ExceptionUtil.JustTry(() => new Guid(property["Value"].ToString()));
                    else if (property["Name"].ToString() == "targetName")
                        ExtractDetailsString = property["Value"].ToString();

                    // Runs only while no name is known. The value is reduced to text, its outer
                    // brackets dropped and split on commas, so each piece looks like
                    // "DisplayName":"Sales"; Split(':')[1] then gives "Sales" once quotes are
                    // trimmed. A later DisplayName piece overwrites an earlier one.
                    if (ExtractDetailsString == null && property["Name"].ToString() == "additionalTargets")
                    {
                        var jsonData = property["Value"].ToJsonString().DeserializeFromJson<JValue>(true);

                        var jsonArray = new JArray
                        {
                            jsonData
                        };

                        List<object> additionalTargetDetails = jsonArray[0].ToString().TrimStart("[{").TrimEnd("}]").Split(',').ToList<object>();

                        foreach (object additionalTargetDetail in additionalTargetDetails)
                        {
                            if (additionalTargetDetail.ToString().Contains("DisplayName"))
                                ExtractDetailsString = additionalTargetDetail.ToString().Split(':')[1].Trim('"');

                            if (!ExtractDetailsGuid.HasValue && additionalTargetDetail.ToString().Contains("ObjectID"))
                                ExtractDetailsGuid = ExceptionUtil.JustTry(() => new Guid(additionalTargetDetail.ToString().Split(':')[1].Trim('"')));
                        }
                    }

                    // For operation 7008 the additionalDetails value is itself JSON; its
                    // targetUpdatedProperties list holds license and plan changes in the same
                    // Name/OldValue/NewValue form as modified properties.
                    if (OperationId == 7008
                        && property["Name"].ToString().Equals("additionalDetails"))
                    {
                        var additionalDetails = property["Value"].ToString().DeserializeFromJson<Dictionary<string, object>>(true);

                        if (additionalDetails.ContainsKey("targetUpdatedProperties"))
                        {
                            var targetModifiedProperties = additionalDetails["targetUpdatedProperties"].ToString().DeserializeFromJson<List<Dictionary<string, object>>>(true);

                            foreach (var modifiedItem in targetModifiedProperties)
                            {
                                if (modifiedItem["Name"].ToString().Equals("AssignedLicense"))
                                    TransformAssignedLicense(modifiedItem);

                                if (modifiedItem["Name"].ToString().Equals("AssignedPlan"))
                                    TransformAssignedPlan(modifiedItem);
                            }
                        }
                    }
                }

                // Modified properties are read only when neither targetName nor additionalTargets
                // gave a name.
                if (ExtractDetailsString.IsNullOrEmpty())
                {
                    List<Dictionary<string, object>> modifiedProperties = ModifiedProperties?.ToJsonString().DeserializeFromJson<List<Dictionary<string, object>>>(true);
                    foreach (Dictionary<string, object> modifiedProperty in modifiedProperties)
                    {
                        // For Role Membership
                        if (extendedAuditEvent == "Role")
                        {
                            if (modifiedProperty["Name"].ToString().EndsWith("TemplateId"))
                                if (modifiedProperty.ContainsKey("NewValue") && !modifiedProperty["NewValue"].ToString().IsNullOrEmpty())
                                    ExtractDetailsGuid = new Guid(modifiedProperty["NewValue"].ToString());
                                else if (modifiedProperty.ContainsKey("OldValue") && !modifiedProperty["OldValue"].ToString().IsNullOrEmpty())
                                    ExtractDetailsGuid = new Guid(modifiedProperty["OldValue"].ToString());
                        }
                        else
                        {
                            if (modifiedProperty["Name"].ToString().EndsWith("ObjectID"))
                                if (modifiedProperty.ContainsKey("NewValue") && !modifiedProperty["NewValue"].ToString().IsNullOrEmpty())
                                    ExtractDetailsGuid = new Guid(modifiedProperty["NewValue"].ToString());
                                else if (modifiedProperty.ContainsKey("OldValue") && !modifiedProperty["OldValue"].ToString().IsNullOrEmpty())
                                    ExtractDetailsGuid = new Guid(modifiedProperty["OldValue"].ToString());
                        }

                        // NewValue counts as empty when only brackets, spaces or line breaks
                        // remain, so "[]" falls back to OldValue. A JSON array such as ["Sales"]
                        // is reduced to its first element, "Sales".
                        if (modifiedProperty["Name"].ToString().EndsWith("DisplayName"))
                        {
                            string nameData;
                            if (modifiedProperty.ContainsKey("NewValue") && !modifiedProperty["NewValue"].ToString().Trim('[', ']', ' ', '\r', '\n').IsNullOrEmpty())
                            {
                                nameData = modifiedProperty["NewValue"].ToString();
                            }
                            else
                            {
                                nameData = modifiedProperty["OldValue"].ToString();
                            }

                            ExtractDetailsString = nameData;

                            // for MemberRemoved/MemberAdded extracting target name
                            if ((nameData.StartsWith('[') && nameData.EndsWith(']')))
                                ExtractDetailsString = JsonConvert.DeserializeObject<List<object>>(nameData)?[0].ToString();
                        }

                        // Group Related Properties
                        if (modifiedProperty["Name"].ToString().Equals("GroupType"))
                        {
                            // NewValue is a JSON list of type names; each is parsed into
                            // GroupTypes, falling back to GroupTypes.Unknown for unrecognized
                            // text, and ORed into groupType.
                            var groupTypeLst = modifiedProperty["NewValue"].ToString()
                                .DeserializeFromJson<List<string>>(true);

                            foreach (string groupTypeStr in groupTypeLst)
                                groupType |= EnumUtil.longEnumParser<GroupTypes>(groupTypeStr, GroupTypes.Unknown);
                        }
                        // For operations 8001 and 8002 any NewValue containing "true" after
                        // trimming gives "Public"; everything else gives "Private".
                        if (OperationId.EqualsAnyOf(8001, 8002))
                        {
                            // For Director Sync Related Group
                            if (modifiedProperty["Name"].ToString().Equals("IsPublic"))
                                groupPrivacy = modifiedProperty["NewValue"].ToString().TrimStartEnd("[ ", "]").Contains("true") ? "Public" : "Private";
                        }

                        // Strong Authentication User Details
                        if (OperationId.EqualsAnyOf(7008))
                        {
                            // Only for operation 7008; the value is kept as text with its outer
                            // brackets removed.
                            if (modifiedProperty["Name"].ToString().Equals("StrongAuthenticationUserDetails"))
                                strongAuthenticationUserDetails = modifiedProperty["NewValue"].ToString().TrimStartEnd("[", "]");
                        }
                        
                        if (OperationId.EqualsAnyOf(18001, 18002))
                        {
                            // For operations 18001 and 18002 a plain name and a
                            // "TargetId."-prefixed name can both feed one field; whichever appears
                            // later in the list wins. Only the plain names get quotes and spaces
                            // trimmed.
                            if (modifiedProperty["Name"].ToString().Equals("DeviceTrustType"))
                                DeviceTrustType = modifiedProperty["NewValue"].ToString().TrimStartEnd("[", "]").Trim().Trim('"');
                            if (modifiedProperty["Name"].ToString().Equals("TargetId.DeviceTrustType"))
                                DeviceTrustType = modifiedProperty["NewValue"].ToString();
                            
                            // Convert.ToBoolean accepts only "True" or "False" text, ignoring
                            // case; anything else throws and ends the transform through the outer
                            // catch.
                            if (modifiedProperty["Name"].ToString().Equals("CloudCreated"))
                                CloudCreated = Convert.ToBoolean(modifiedProperty["NewValue"].ToString().TrimStartEnd("[", "]"));
                            
                            if (modifiedProperty["Name"].ToString().Equals("DeviceOSType"))
                                DeviceOSType = modifiedProperty["NewValue"].ToString().TrimStartEnd("[", "]").Trim().Trim('"');
                            if (modifiedProperty["Name"].ToString().Equals("TargetId.DeviceOSType"))
                                DeviceOSType = modifiedProperty["NewValue"].ToString().TrimStartEnd("[", "]");
                            
                            if (modifiedProperty["Name"].ToString().Equals("DeviceOSVersion"))
                                DeviceOSVersion = modifiedProperty["NewValue"].ToString().TrimStartEnd("[", "]").Trim().Trim('"');
                            if (modifiedProperty["Name"].ToString().Equals("TargetId.DeviceOSVersion"))
                                DeviceOSVersion = modifiedProperty["NewValue"].ToString().TrimStartEnd("[", "]");
                        }

                        if (modifiedProperty["Name"].ToString().Equals("Included Updated Properties"))
                            updatedProperties = modifiedProperty["NewValue"].ToString();

                        // for Adding Security Enabled Property to the Group Type
                        if (modifiedProperty["Name"].ToString().Equals("MailEnabled"))
                            groupType |= Convert.ToBoolean(modifiedProperty["NewValue"].ToString().TrimStartEnd("[", "]")) ? 4L : 0L;
                        if (modifiedProperty["Name"].ToString().Equals("SecurityEnabled"))
                            groupType |= Convert.ToBoolean(modifiedProperty["NewValue"].ToString().TrimStartEnd("[", "]")) ? 8L : 0L;


                        // License parse errors are logged here so the remaining modified
                        // properties are still scanned. GroupLicenseAssignment also makes the
                        // helper write the plan fields.
                        try
                        {
                            if (modifiedProperty["Name"].ToString().Equals("AssignedLicense") || modifiedProperty["Name"].ToString().Equals("GroupLicenseAssignment"))
                            {
                                TransformAssignedLicense(modifiedProperty, modifiedProperty["Name"].ToString().Equals("GroupLicenseAssignment"));
                            }

                            if (modifiedProperty["Name"].ToString().Equals("AssignedPlan"))
                            {
                                TransformAssignedPlan(modifiedProperty);
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Warn($"Exception Occured in AzureActiveDirectory in parsing the License Details : {ex.GetBaseException()}");
                        }
                    }
                }

                if (ExtractDetailsString.IsNullOrEmpty())
                {
                    // Last fallback for the name: the first target entry with Type 5, then Type 1,
                    // then Type 0. Because IdTypePair is a struct, a missed FirstOrDefault yields
                    // a default entry with a null ID, which lets ?? move on.
                    List<IdTypePair> deserializedTarget = T_Target.DeserializeFromJson<List<IdTypePair>>(true);
                    ExtractDetailsString = deserializedTarget?.FirstOrDefault(item => item.Type == 5).ID ??
                                           deserializedTarget?.FirstOrDefault(item => item.Type == 1).ID ??
                                           deserializedTarget?.FirstOrDefault(item => item.Type == 0).ID;
                }

                // After this point the T_ strings are the only form of these lists left on the
                // record.
                ExtendedProperties = null;
                ModifiedProperties = null;
                Actor = null;
                Target = null;

                if (OperationId == 7004)
                {
                    // Operation 7004 takes ObjectId from index 32 onward; an ObjectId of exactly
                    // 32 characters gives "", and a shorter one throws, which the outer catch
                    // handles.
                    ExtractDetailsString = this.ObjectId[32..];
                }

                // True when either license helper set bit 1 or 2.
                isLicenseOrSubscriptionModified = licenseOperation > 0;

                {
                    // The third target entry, when present, supplies targetType.
                    List<IdTypePair> deserializedTarget = T_Target.DeserializeFromJson<List<IdTypePair>>(true);
                    if (deserializedTarget != null && deserializedTarget.Count > 2)
                        this.targetType = deserializedTarget[2].ID;
                }

                {
                    // The last actor entry with Type 2 supplies actorType; with no match the
                    // default struct leaves it null.
                    List<IdTypePair> deserializedActor = T_Actor.DeserializeFromJson<List<IdTypePair>>(true);
                    if (deserializedActor != null)
                        this.actorType = deserializedActor.LastOrDefault(item => item.Type == 2).ID;
                }
            }
            catch (Exception ex)
            {
                // Any failure ends the transform here; fields already set keep their values and
                // the rest stay as they were.
                Log.Warn($"Exception occurred in Azure Active Directory : {ex.GetBaseException()}");
            }
        }

        /// <summary>
        /// Shape of one entry in the serialized target and actor lists; being a value type matters
        /// for the FirstOrDefault and LastOrDefault lookups above.
        /// </summary>
        struct IdTypePair
        {
            public string ID;
            public int Type;
        }

        /// <summary>
        /// Looks only at the first additionalDetails property. If its JSON has id, seq, b and c,
        /// chunk b is stored under seq and the group id and total count are recorded; for example
        /// seq 2 and c 3 mean this is chunk 2 of 3. Missing keys return false without checking
        /// later properties.
        /// </summary>
        public override bool IsSplit()
        {
            foreach (Dictionary<string, object> property in ExtendedProperties.ToJsonString()?.DeserializeFromJson<List<Dictionary<string, object>>>(true))
            {
                if (property["Name"].ToString().Equals("additionalDetails"))
                {
                    var splitDetails = property["Value"]?.ToString().DeserializeFromJson<Dictionary<string, object>>(true);
                    if (splitDetails.ContainsKey("id") && splitDetails.ContainsKey("seq") && splitDetails.ContainsKey("b") && splitDetails.ContainsKey("c"))
                    {
                        splitData = new Dictionary<int, string>();
                        splitData[Convert.ToInt32(splitDetails["seq"])] = splitDetails["b"].ToString();
                        splitId = new Guid(splitDetails["id"].ToString());
                        seqNumber = Convert.ToInt32(splitDetails["seq"]);
                        totalSplitRecord = Convert.ToInt32(splitDetails["c"]);
                        return true;
                    }
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Joins chunks 1 through totalSplitRecord in order, so c 3 gives
        /// splitData[1]+splitData[2]+splitData[3]; a missing sequence throws KeyNotFoundException,
        /// caught in Transform. The joined text replaces the first additionalDetails value and the
        /// list is returned as JSON.
        /// </summary>
        private string MergeSplitData()
        {
            string additionalDetails = "";
            for (int itr = 1; itr <= totalSplitRecord; itr++)
            {
                additionalDetails += splitData[itr];
            }

            List<Dictionary<string, object>> mergedExtendedProperties = ExtendedProperties.ToJsonString()?.DeserializeFromJson<List<Dictionary<string, object>>>(true);

            foreach (Dictionary<string, object> property in mergedExtendedProperties)
            {
                if (property["Name"].ToString().Equals("additionalDetails"))
                {
                    property["Value"] = additionalDetails;
                    break;
                }
            }

            return mergedExtendedProperties.ToJsonString();
        }

        /// <summary>
        /// Both values hold lists of key=value strings per license, keyed by friendly SKU name so a
        /// repeated SKU overwrites. Each call overwrites T_assignedLicenses and T_revokedLicenses,
        /// so the last license property processed wins.
        /// </summary>
        private void TransformAssignedLicense(Dictionary<string, object> assignedLicense, bool transformPlansFromLicense = false)
        {
            List<string> assignedLicenses = new List<string>();
            List<string> revokedLicenses = new List<string>();
            Dictionary<string, List<string>> newValue = new Dictionary<string, List<string>>();
            Dictionary<string, List<string>> oldValue = new Dictionary<string, List<string>>();

            if (assignedLicense.ContainsKey("NewValue"))
            {
                List<string> licenseJsonBaseData = assignedLicense["NewValue"].ToString().DeserializeFromJson<List<string>>(true);

                foreach (string licenseData in licenseJsonBaseData)
                {
                    // Rewrites the text into JSON: "[SkuName=S1, DisabledPlans=[]]" becomes
                    // {"SkuName":"S1"," DisabledPlans":[]}. The comma replacement keeps the space
                    // before the second key, which is why it is read as " DisabledPlans".
                    string licenseJsonString = licenseData.Trim().Replace("=[", "\":[\"").Replace("]]", "\"]}").Replace("=", "\":\"").Replace(",", "\",\"").Replace("[\"\"]", "[]").Remove(0, 1).Insert(0, "{\"").Trim();
                    Dictionary<string, object> licenseDataDict = licenseJsonString.DeserializeFromJson<Dictionary<string, object>>(true);
                    newValue[SubscriptionInfo.GetFriendlyName(licenseDataDict["SkuName"].ToString())] = licenseDataDict[" DisabledPlans"].ToString().DeserializeFromJson<List<string>>(true);
                }
            }

            if (assignedLicense.ContainsKey("OldValue"))
            {
                List<string> licenseJsonBaseData = assignedLicense["OldValue"].ToString().DeserializeFromJson<List<string>>(true);

                foreach (string licenseData in licenseJsonBaseData)
                {
                    string licenseJsonString = licenseData.Trim().Replace("=[", "\":[\"").Replace("]]", "\"]}").Replace("=", "\":\"").Replace(",", "\",\"").Replace("[\"\"]", "[]").Remove(0, 1).Insert(0, "{\"").Trim();
                    Dictionary<string, object> licenseDataDict = licenseJsonString.DeserializeFromJson<Dictionary<string, object>>(true);
                    oldValue[SubscriptionInfo.GetFriendlyName(licenseDataDict["SkuName"].ToString())] = licenseDataDict[" DisabledPlans"].ToString().DeserializeFromJson<List<string>>(true);
                }
            }

            List<string> assignedPlans = new List<string>();
            List<string> disabledPlans = new List<string>();

            // A SKU missing from the old value sets bit 1 and is listed with its disabled plans,
            // if any.
            foreach (string key in newValue.Keys)
            {
                if (!oldValue.ContainsKey(key) || (oldValue.ContainsKey(key) && newValue[key].Equals(oldValue[key])))
                {
                    // If license SKU doesn't exist in oldValue or newValue's Disabled plan is equal to oldValue then consider license is assinged
                    this.licenseOperation |= oldValue.ContainsKey(key) ? 0 : 1;

                    string licenseDetailItem = key ?? "";
                    if (!newValue[key].Count.Equals(0))
                        licenseDetailItem = $"{key} ({newValue[key].Count} Disabled {(newValue[key].Count == 1 ? "Plan" : "Plans")} ({string.Join(", ", newValue[key].Select(x => ServicePlansInfo.GetFriendlyName(x)))}))";

                    assignedLicenses.Add(licenseDetailItem);
                }
                else
                {
                    List<string> revokedPlans = new List<string>();
                    List<string> assignPlans = new List<string>();
                    List<string> disabledPlansLocal = new List<string>();

                    string licenseDetailItem = key ?? "";

                    // A plan disabled now but not before counts as revoked; one disabled in both
                    // stays disabled. In the next loop a plan disabled before but not now counts
                    // as assigned.
                    foreach (string item in newValue[key])
                    {
                        if (!oldValue[key].Contains(item))
                            revokedPlans.Add(ServicePlansInfo.GetFriendlyName(item));
                        else
                            disabledPlansLocal.Add(ServicePlansInfo.GetFriendlyName(item));
                    }

                    foreach (string item in oldValue[key])
                    {
                        if (!newValue[key].Contains(item))
                            assignPlans.Add(ServicePlansInfo.GetFriendlyName(item));
                    }

                    // With old disabled [a] and new disabled [b], the item reads "S1 (1 Assigned
                    // Plan (a)) (1 Revoked Plan (b))" using friendly names, and licenseOperation
                    // gains both bits.
                    if (assignPlans.Count > 0)
                    {
                        licenseDetailItem += $" ({assignPlans.Count} Assigned {(assignPlans.Count == 1 ? "Plan" : "Plans")} ({string.Join(", ", assignPlans.Select(x => ServicePlansInfo.GetFriendlyName(x)))}))";
                        assignedPlans.AddRange(assignPlans);

                        this.licenseOperation |= 1;
                    }

                    if (revokedPlans.Count > 0)
                    {
                        licenseDetailItem += $" ({revokedPlans.Count} Revoked {(revokedPlans.Count == 1 ? "Plan" : "Plans")} ({string.Join(", ", revokedPlans.Select(x => ServicePlansInfo.GetFriendlyName(x)))}))";
                        disabledPlans.AddRange(revokedPlans);

                        this.licenseOperation |= 2;
                    }

                    if (disabledPlansLocal.Count > 0)
                    {
                        licenseDetailItem += $" ({disabledPlansLocal.Count} Disabled {(disabledPlansLocal.Count == 1 ? "Plan" : "Plans")} ({string.Join(", ", disabledPlansLocal.Select(x => ServicePlansInfo.GetFriendlyName(x)))}))";
                    }

                    assignedLicenses.Add(licenseDetailItem);
                }
            }

            // SKUs present only in the old value are revoked licenses and set bit 2.
            foreach (string key in oldValue.Keys)
            {
                if (!newValue.ContainsKey(key))
                {
                    this.licenseOperation |= 2;

                    string licenseDetailItem = key ?? "";
                    if (!oldValue[key].Count.Equals(0))
                        licenseDetailItem = $"{key} ({oldValue[key].Count} Disabled {(oldValue[key].Count == 1 ? "Plan" : "Plans")} ({string.Join(", ", oldValue[key].Select(x => ServicePlansInfo.GetFriendlyName(x)))}))";

                    revokedLicenses.Add(licenseDetailItem);
                }
            }

            T_assignedLicenses = assignedLicenses.ToJsonString();
            T_revokedLicenses = revokedLicenses.ToJsonString();

            // Only GroupLicenseAssignment copies the plan diffs into the plan fields; the plan
            // lists are otherwise discarded.
            if (transformPlansFromLicense)
            {
                T_assignedPlans = assignedPlans.ToJsonString();
                T_revokedPlans = disabledPlans.ToJsonString();
            }
        }

        /// <summary>
        /// Requires both OldValue and NewValue; either missing throws KeyNotFoundException, and a
        /// repeated ServicePlanId makes ToDictionary throw.
        /// </summary>
        private void TransformAssignedPlan(Dictionary<string, object> assignedPlan)
        {
            var oldValues = assignedPlan["OldValue"].ToString()
                    .DeserializeFromJson<List<AssignedPlan>>(true)
                    .ToDictionary(x => x.ServicePlanId);

            var newValues = assignedPlan["NewValue"].ToString()
                .DeserializeFromJson<List<AssignedPlan>>(true)
                .ToDictionary(x => x.ServicePlanId);

            var assignedPlanDetails = new List<AssignedPlan>();
            var revokedPlanDetails = new List<AssignedPlan>();
            var enabledPlanDetails = new List<AssignedPlan>();
            var disabledPlanDetails = new List<AssignedPlan>();

            // Enabled now means enabled, and assigned if it was absent or Suspended before;
            // Suspended now means disabled, and revoked if it was absent or Enabled before. For
            // example, old {p Enabled} and new {p Suspended, q Enabled} give revoked [p] and
            // assigned [q].
            foreach (var key in newValues.Keys)
            {
                if (newValues[key].CapabilityStatus == AssignedPlan.CapabilityStatusType.Enabled)
                {
                    enabledPlanDetails.Add(newValues[key]);

                    if (!oldValues.ContainsKey(key) || (oldValues.ContainsKey(key) && oldValues[key].CapabilityStatus == AssignedPlan.CapabilityStatusType.Suspended))
                    {
                        assignedPlanDetails.Add(newValues[key]);
                    }
                }
                else if (newValues[key].CapabilityStatus == AssignedPlan.CapabilityStatusType.Suspended)
                {
                    disabledPlanDetails.Add(newValues[key]);

                    if (!oldValues.ContainsKey(key) || (oldValues.ContainsKey(key) && oldValues[key].CapabilityStatus == AssignedPlan.CapabilityStatusType.Enabled))
                    {
                        revokedPlanDetails.Add(newValues[key]);
                    }
                }
                else
                {
                    Log.Info($"This newService contains different CapabilityStatus {newValues[key].ToJsonString(true)}");
                }

                // Removing matched keys leaves oldValues holding only plans absent from the new
                // value, which the next block sorts by their old status.
                if (oldValues.ContainsKey(key))
                {
                    oldValues.Remove(key);
                }
            }

            if (oldValues.Count > 0)
            {
                Log.Info($"OldValue in assignedPlans contains extra service details... {oldValues.ToJsonString()}");
                foreach (var key in oldValues.Keys)
                {
                    if (oldValues[key].CapabilityStatus == AssignedPlan.CapabilityStatusType.Enabled)
                    {
                        enabledPlanDetails.Add(oldValues[key]);
                    }
                    else if (oldValues[key].CapabilityStatus == AssignedPlan.CapabilityStatusType.Suspended)
                    {
                        disabledPlanDetails.Add(oldValues[key]);
                    }
                    else
                    {
                        Log.Info($"This oldService contains different CapabilityStatus {oldValues[key].ToJsonString(true)}");
                    }
                }
            }

            // Empty lists become null rather than "[]", so a non-null T_assignedPlans or
            // T_revokedPlans means at least one change and sets bit 1 or 2 below.
            T_assignedPlans = assignedPlanDetails.Count > 0 ? assignedPlanDetails.Select(x => ServicePlansInfo.GetFriendlyName(x.ServicePlanId)).ToJsonString() : null;
            T_revokedPlans = revokedPlanDetails.Count > 0 ? revokedPlanDetails.Select(x => ServicePlansInfo.GetFriendlyName(x.ServicePlanId)).ToJsonString() : null;

            T_enabledPlans = enabledPlanDetails.Count > 0 ? enabledPlanDetails.Select(x => ServicePlansInfo.GetFriendlyName(x.ServicePlanId)).ToJsonString() : null;
            T_disabledPlans = disabledPlanDetails.Count > 0 ? disabledPlanDetails.Select(x => ServicePlansInfo.GetFriendlyName(x.ServicePlanId)).ToJsonString() : null;

            this.licenseOperation |= this.T_assignedPlans != null ? 1 : 0;
            this.licenseOperation |= this.T_revokedPlans != null ? 2 : 0;
        }
    }
}
