/*
 * Holds one logon audit record and prepares it for storage. Transform runs the base transform,
 * then serializes the four list properties into their T_ string twins and reads device, OS and
 * platform from user-agent data parsed out of the extended properties. Finally it drops the lists,
 * so only the string forms remain. Equals and GetHashCode both use only the TenantId and Id pair.
 * Any exception inside Transform is logged and swallowed.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.Operations.Activity.Schema
{
    /// <summary>
    /// AzureActiveDirectoryAccountLogon
    /// </summary>
    public class AzureActiveDirectoryAccountLogon : AuditRecord, IAzureActiveDirectoryBase
    {
        public virtual int AzureActiveDirectoryEventType { get; set; }
        public virtual List<object> ExtendedProperties { get; set; }
		public virtual string T_ExtendedProperties { get; set; }
		public virtual List<object> ModifiedProperties { get; set; }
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
        public virtual string Application { get; set; }
        public virtual string Client { get; set; }
        public virtual int LoginStatus { get; set; }
        public virtual string UserDomain { get; set; }
        /// <summary>
        /// Set only by Transform; Device, OS and DevicePlatform come from its Device, OS and
        /// Platform keys.
        /// </summary>
        public virtual Dictionary<string, string> UserAgentInfo { get; set; }
        public virtual string Device { get; set; }
        public virtual string OS { get; set; }
        public virtual string DevicePlatform { get; set; }
        /// <summary>
        /// Equality is by tenant and id only. A null argument or an argument of another type
        /// returns false.
        /// </summary>
        public override bool Equals(object obj)
        {
            var a = obj as AzureActiveDirectoryAccountLogon;
            return a?.TenantId == TenantId && a.Id == Id;
        }

        public override int GetHashCode()
        {
            // Hashes the joined text, e.g. TenantId "t1" and Id 42 give the hash of "t1|42", so
            // records equal under Equals hash alike.
            var unique = new List<object> { TenantId, Id };
            return string.Join("|", unique).GetHashCode();
        }

        public override void Transform()
        {
            try
            {
                base.Transform();
                // Serialization must come before the lists are set to null below, or the T_ fields
                // would lose their data.
                T_ExtendedProperties = ExtendedProperties.ToJsonString();
                T_ModifiedProperties = ModifiedProperties.ToJsonString();
                T_Actor = Actor.ToJsonString();
                T_Target = Target.ToJsonString();

                if (ExtendedProperties != null)
                {
                    // Works on the serialized JSON string, not on the list itself.
                    UserAgentInfo = HandleExtendedPropertiesAndUserAgent(T_ExtendedProperties);
                    if (UserAgentInfo != null)
                    {
                        // The indexer throws if a key is absent; the catch then skips the nulling
                        // below, so the lists stay set.
                        Device = UserAgentInfo["Device"];
                        OS = UserAgentInfo["OS"];
                        DevicePlatform = UserAgentInfo["Platform"];
                    }
                }

                // After this only the T_ strings carry the data, so later code must read those,
                // not the lists.
                ExtendedProperties = null;
                ModifiedProperties = null;
                Actor = null;
                Target = null;
            }
            catch (Exception e)
            {
                // Failures are not rethrown, so a caller cannot tell a partly transformed record
                // from a complete one.
                Log.Exception(e);
            }
        }
    }
}
