/*
 * Holds one Exchange mailbox audit record on top of the shared AuditRecord fields, and fills in
 * device details from its client string. Identity is the TenantId and Id pair, and both Equals and
 * GetHashCode use it, so records compare consistently in hashed collections. Transform runs the
 * base transform first, then parses ClientInfoString and writes Device, OS and DevicePlatform,
 * which ExchangeMailboxMap persists with the other fields.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Zalmevan.Common.Utils;

using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

using Zalmevan.Office365.Operations.Activity.Schema;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;

namespace Zalmevan.Office365.Operations.Activity.Schema
{
    public class ExchangeMailbox : AuditRecord
    {
        public virtual int LogonType {get; set; }
        public virtual int InternalLogonType {get; set; }
        public virtual string MailboxGuid {get; set; }
        public virtual string MailboxOwnerUPN {get; set; }
        public virtual string MailboxOwnerSid {get; set; }
        public virtual string MailboxOwnerMasterAccountSid {get; set; }
        public virtual string LogonUserSid {get; set; }
        public virtual string LogonUserDisplayName {get; set; }
        public virtual bool ExternalAccess {get; set; }
        public virtual string OriginatingServer {get; set; }
        public virtual string OrganizationName {get; set; }
        public virtual string ClientInfoString {get; set; }
        public virtual string ClientIPAddress {get; set; }
        public virtual string ClientMachineName {get; set; }
        public virtual string ClientProcessName {get; set; }
        public virtual string ClientVersion {get; set; }
        public virtual string Device {get; set; }
        public virtual string OS {get; set; }
        public virtual string DevicePlatform {get; set; }
        public virtual int sumCount {get; set; }

        public override bool Equals(object obj)
        {
            // A non-ExchangeMailbox argument returns false
            // as does a null argument.
            var record = obj as ExchangeMailbox;
            // Only the key pair is compared, so two instances with different field values but the
            // same TenantId and Id count as equal.
            if (record != null && record.TenantId == TenantId &&
                record.Id == Id
            )
                return true;
            return false;
        }

        public override int GetHashCode()
        {
            // Joins the key values with a separator. For example, TenantId 5 and Id 12 give
            // "5|12", so any two records that Equals accepts produce the same string and the same
            // hash.
            return string.Join("|",
                new List<object> {
                    TenantId,
                    Id,
                }
            ).GetHashCode();
        }

        public override void Transform()
        {
            try
            {
                base.Transform();
                // The pattern captures from the first "Mozilla" to the end of the line. For
                // example, "Client=OWA;Mozilla/5.0 (Windows NT 10.0);" yields "Mozilla/5.0
                // (Windows NT 10.0);", and Trim(';') then drops the trailing semicolon.
                var regMatch = new Regex("Mozilla.*?.$");
                if (ClientInfoString != null && ClientInfoString.Contains("Mozilla"))
                {
                    var ua = AuditRecord.HandleExtendedPropertiesAndUserAgent(regMatch.Match(ClientInfoString).ToString().Trim(';'), false);
                    // When parsing yields nothing, Device, OS and DevicePlatform keep their
                    // previous values.
                    if (ua != null)
                    {
                        Device = ua["Device"];
                        OS = ua["OS"]; 
                        DevicePlatform = ua["Platform"]; 
                    }                   
                }
            }
            catch (Exception ex)
            {
                // Any exception, whether from base.Transform or from the parsing, is logged and
                // swallowed, so the caller continues with whatever fields were set before the
                // failure.
                Log.Exception(ex);
            }
        }
    }
}
