namespace Zalmevan.Office365.Operations.Auth
{
    using System;
    using Zalmevan.Office365.PersistentObjects;
    using Microsoft.Identity.Client;

    /// <summary>
    /// Deserialisation shape for a raw token endpoint response. The field names follow the OAuth
    /// JSON names.
    /// </summary>
    public class GraphAuthenticationResult
    {
        public virtual string token_type { get; set; }
        public virtual string scope { get; set; }
        public virtual int expires_in { get; set; }
        public virtual int ext_expires_in { get; set; }
        public virtual string access_token { get; set; }
        public virtual string refresh_token { get; set; }
        public virtual string id_token { get; set; }
        public virtual UserInfo1 UserInfo { get; set; }
        public virtual string UniqueId { get; set; }
        public virtual string tenantId { get; set; }
        /// <summary>
        /// Not virtual, unlike the other members.
        /// </summary>
        public DateTimeOffset expiresOn1 { get; set; }
    }
    public class UserInfo1
    {
        public virtual string sub { get; set; }
        public virtual string name { get; set; }
        public virtual string family_name { get; set; }
        public virtual string given_name { get; set; }
        public virtual string picture { get; set; }          
        public virtual string email { get; set; }
        public virtual Guid uniqueId1 { get; set; }
    }
}
