/*
 * Holds one audit record of a video-service activity and, in Transform, fills its typed columns
 * from the OperationDetails JSON. Transform resets the role lists, looks up a display name for the
 * client application, copies any top-level keys it finds, and parses the Added array into viewer
 * and owner principal lists stored as JSON text. base.Transform runs once on both paths: after the
 * detail fields when details parse, or alone when they are null. Two OperationId values then set
 * ResourceTitle or ExtraDetails and ExtraGuid. Record identity is the TenantId and Id pair, which
 * is also the key of the mapped table.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Configurations;
using Zalmevan.Office365.Operations.Activity.Schema;
using Zalmevan.Office365.Operations.Sync;

namespace Zalmevan.Office365.Operations.Activity.Schema
{
    public class MicrosoftStream : AuditRecord
    {
        public virtual System.Guid ClientApplicationId { get; set; }

        public virtual string EntityPath { get; set; }

        public virtual string OperationDetails { get; set; }

        public virtual string ResourceTitle { get; set; }

        public virtual string ResourceUrl { get; set; }

        public virtual string EmailAddresses { get; set; }

        // MemberAdded
        public virtual string Added { get; set; }
        public virtual string Role { get; set; }
        public virtual bool AllowEveryoneInOrganization { get; set; }

        // ChangeChannelVideoPermissionSettings
        public virtual string ResourceType { get; set; }
        public virtual string General { get; set; }
        public virtual string Notifications { get; set; }
        public virtual string Before { get; set; }
        public virtual string After { get; set; }
        public virtual string Description { get; set; }

        //UpdateGroupSettings
        public virtual string RoleAssignments { get; set; }
        public virtual string GroupLinks { get; set; }

        // ChannelSettings
        public virtual string PrivacyMode { get; set; }

        // ChannelMemberShip
        public virtual string MemberType { get; set; }
        
        public virtual string ClientApplication { get; set; }

        /// <summary>
        /// Working lists filled during Transform; only their JSON text in T_viewerRole and
        /// T_ownerRole is mapped for storage.
        /// </summary>
        public virtual List<object> viewerRole { get; set; }
        public virtual string T_viewerRole { get; set; }
        public virtual List<object> ownerRole { get; set; } 
        public virtual string T_ownerRole { get; set; }

        // Extra Details
        public virtual string ExtraDetails { get; set; }

        public virtual System.Guid ExtraGuid { get; set; }

             

        /// <summary>
        /// Identity is the pair TenantId and Id; an obj of another type is treated like a null obj,
        /// which compares as equal only when this record's TenantId is null.
        /// </summary>
        public override bool Equals(object obj)
        {
            MicrosoftStream other = obj as MicrosoftStream;
            if (other?.TenantId == this.TenantId && other.Id == this.Id)
                return true;
            return false;
        }

        /// <summary>
        /// Hashes the text "TenantId|Id", so two records equal under Equals produce the same string
        /// and the same hash.
        /// </summary>
        public override int GetHashCode()
        {
            var hashKeys = new List<object>() { TenantId, Id };
            return string.Join("|", hashKeys).GetHashCode();
        }

        public override void Transform()
        {
            try
            {
                // The lists are recreated on every call, so running Transform twice does not add
                // the same principals twice.
                viewerRole =  new List<object> ();
                ownerRole = new List<object> ();
                ClientApplication = ApplicationNameCollection.Get(ClientApplicationId);
                // Null or missing details leave every extracted field unset; base.Transform still
                // runs in that case.
                var data = OperationDetails?.DeserializeFromJson<Dictionary<string, object>>();
                if(data != null) {
                    if (data.ContainsKey("EmailAddresses")) EmailAddresses = data["EmailAddresses"].ToString();
                    if (data.ContainsKey("PrivacyMode")) PrivacyMode = data["PrivacyMode"].ToString();
                    if (data.ContainsKey("MemberType")) MemberType = data["MemberType"].ToString();

                    // Only the first entry of the Added array is examined. Its Role decides which
                    // list receives the principals.
                    ExceptionUtil.Try(() => {
                        if (data.ContainsKey("Added"))
                        {
                            // Added keeps the raw text, while the parsed copy below is used only
                            // to extract the role, the principals and the organization flag.
                            Added = data["Added"].ToString();
                            var addedList = data["Added"]?.ToString().DeserializeFromJson<List<Dictionary<string, object>>>();
                            if (addedList.Count != 0)
                            {
                                if (addedList[0].ContainsKey("Role"))
                                {
                                    Role = addedList[0]["Role"].ToString();
                                    // Roles other than Viewer or Owner set Role only, and both T_
                                    // fields keep their previous values. Example:
                                    // [{"Role":"Viewer","PrincipalIds":[g1,g2]}] gives Role
                                    // "Viewer", and T_viewerRole becomes a JSON array of two
                                    // entries. Each entry is a cached user name, or the GUID text
                                    // when no name is cached.
                                    if (addedList[0].ContainsKey("Role") && addedList[0].ContainsKey("PrincipalIds") && Role == "Viewer")
                                    {
                                        // PrincipalIds is turned back into text and parsed again
                                        // as a GUID list, so an entry that is not a GUID makes
                                        // this step throw.
                                        foreach (var principal in addedList[0]["PrincipalIds"].ToString().DeserializeFromJson<List<System.Guid>>())
                                        {
                                            // A principal with no cached user name is recorded as
                                            // its own id.
                                            var upn = UserIdCache.getUpn(this.TenantId, new System.Guid(principal.ToString()));
                                            if(upn != null)
                                                viewerRole.Add(upn);
                                            else
                                                viewerRole.Add(principal.ToString());
                                        }
                                        T_viewerRole = viewerRole.ToJsonString();
                                    }
                                    else if (addedList[0].ContainsKey("Role") && addedList[0].ContainsKey("PrincipalIds") && Role == "Owner")
                                    {
                                        foreach (var principal in addedList[0]["PrincipalIds"].ToString().DeserializeFromJson<List<System.Guid>>())
                                        {
                                            var upn = UserIdCache.getUpn(this.TenantId, new System.Guid(principal.ToString()));
                                            if(upn != null)
                                                ownerRole.Add(upn);
                                            else
                                                ownerRole.Add(principal.ToString());
                                        }
                                        T_ownerRole =ownerRole.ToJsonString();
                                    }
                                }
                                if (addedList[0].ContainsKey("AllowEveryoneInOrganization"))
                                {
                                    // Any value whose text is not exactly "true", including
                                    // "True", sets the flag to false.
                                    if (addedList[0]["AllowEveryoneInOrganization"].ToString() == "true")
                                        AllowEveryoneInOrganization = true;
                                    else
                                        AllowEveryoneInOrganization = false;
                                }
                            }
                        }
                    });
                    if (data.ContainsKey("ResourceType")) ResourceType = data["ResourceType"].ToString();
                    if (data.ContainsKey("General")) General = data["General"].ToString();
                    // Notifications sits inside the nested System object, which is parsed twice:
                    // once to check for the key and once to read it.
                    if (data.ContainsKey("System") && data["System"].ToString().DeserializeFromJson<Dictionary<string, object>>().ContainsKey("Notifications")) Notifications = data["System"].ToString().DeserializeFromJson<Dictionary<string, object>>()["Notifications"].ToString();
                    if (data.ContainsKey("Before")) Before = data["Before"].ToString();
                    if (data.ContainsKey("After")) After = data["After"].ToString();
                    if (data.ContainsKey("Description")) Description = data["Description"].ToString();
                    if (data.ContainsKey("RoleAssignments")) RoleAssignments = data["RoleAssignments"].ToString();
                    // Unlike the other fields, GroupLinks is stored as the value serialized back
                    // to JSON rather than as its ToString text.
                    if (data.ContainsKey("GroupLinks")) GroupLinks = data["GroupLinks"].ToJsonString();

                    base.Transform();
                    // These checks run after base.Transform, so the values set here replace
                    // whatever those fields hold at that point.
                    if (OperationId == 34006 && data.ContainsKey("Filename"))
                        this.ResourceTitle = data["Filename"].ToString();
                    // Extra details
                    if (OperationId == 33510 && data.ContainsKey("ResourceId"))
                    {
                        // ExtraDetails becomes a video page address built from ResourceId.
                        // ExtraGuid parses the same value, and a value that is not a GUID throws
                        // into the outer catch.
                        this.ExtraDetails = "https://www.microsoftstream.com/video/" + data["ResourceId"].ToString();
                        this.ExtraGuid = new System.Guid(data["ResourceId"].ToString());
                    }

                }
                else
                    base.Transform();
                
            }
            catch (Exception e)
            {
                // A failure is logged and Transform returns without rethrowing. Fields assigned
                // before the failure keep their values, and base.Transform is skipped if the throw
                // comes before it runs.
                Log.Info("Exception Occured in Streams Auditing");
                Log.Warn($"Exception Occured : {e.GetBaseException()}");
            }
        }
    }
}
