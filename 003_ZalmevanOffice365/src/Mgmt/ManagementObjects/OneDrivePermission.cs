/*
 * Models drive item permissions and sharing links as local classes, mixed with IdentitySet,
 * SharingInvitation, ItemReference and Identity from Microsoft.Graph.Models. Permission combines
 * the identities it is granted to and any sharing link with invitation inputs such as recipients,
 * password and expiry. SharingLink, SharePointIdentitySet and DriveRecipient fill its nested
 * parts. PostReplyRequestBody pairs the local Message with a comment.
 */
using Microsoft.Graph.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Zalmevan.Office365.Mgmt.ManagementObjects
{
    public class Permission
    {
        public string Id { get; set; }
        public string DriveId { get; set; }
        public string ItemId { get; set; }
        /// <summary>
        /// GrantedTo and GrantedToV2, like the two identity lists, are separate fields; nothing
        /// copies values between them.
        /// </summary>
        public IdentitySet GrantedTo { get; set; }
        public List<IdentitySet> GrantedToIdentities { get; set; }
        public List<SharePointIdentitySet> GrantedToIdentitiesV2 { get; set; }
        public SharePointIdentitySet GrantedToV2 { get; set; }
        public SharingInvitation Invitation { get; set; }
        public ItemReference InheritedFrom { get; set; }
        public SharingLink Link { get; set; }
        /// <summary>
        /// Roles is a free list of strings with no check on its values.
        /// </summary>
        public List<String> Roles { get; set; }
        public bool? HasPassword { get; set; }
        public string ShareId { get; set; }
        /// <summary>
        /// Nullable here, whereas SharingLink.ExpirationDateTime is not, so a link without an
        /// expiry reads as DateTimeOffset.MinValue rather than null.
        /// </summary>
        public DateTimeOffset? ExpirationDateTime { get; set; }
        public List<DriveRecipient> Grantees { get; set; }
        public string Message { get; set; }
        public string Password { get; set; }
        public List<DriveRecipient> Recipients { get; set; }
        public bool? RequireSignIn { get; set; }
        public bool? RetainInheritedPermissions { get; set; }
        public bool? SendInvitation { get; set; }
    }
    public class SharingLink
    {
        public string Scope { get; set; }
        public string Type { get; set; }
        /// <summary>
        /// ExpireDay and ExpirationDateTime are independent; neither is computed from the other,
        /// and ExpireDay is 0 until set.
        /// </summary>
        public int ExpireDay { get; set; }
        public DateTimeOffset ExpirationDateTime { get; set; }
        public string Password { get; set; }
        public List<DriveRecipient> Recipients { get; set; }
        public bool RetainInheritedPermissions { get; set; }
        /// <summary>
        /// This lower-case name serializes as sendNotification, unlike its PascalCase neighbours.
        /// </summary>
        public bool sendNotification { get; set; }
        public Identity Application { get; set; }
        public string WebUrl { get; set; }
        public IDictionary<string, object> AdditionalData { get; set; }
    }

    public class SharePointIdentitySet
    {
        public Identity Group { get; set; }
        public SharePointIdentity SiteGroup { get; set; }
        public SharePointIdentity SiteUser { get; set; }
    }
    public class SharePointIdentity
    {
        public string LoginName { get; set; }
    }
    public class DriveRecipient
    {
        public string Alias { get; set; }
        public string Email { get; set; }
        public string ObjectId { get; set; }
        public IDictionary<string, object> AdditionalData { get; set; }
    }

    public class PostReplyRequestBody
    {
        public Message Message { get; set; }
        public string Comment { get; set; }
    }
}
