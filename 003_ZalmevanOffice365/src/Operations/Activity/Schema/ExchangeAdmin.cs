/*
 * Turns an Exchange admin audit record into storable columns. Transform serializes the raw
 * parameter and property lists to JSON, then walks the cmdlet parameters to pick out the affected
 * object, forwarding markers, sender allow and block lists, target members and mailbox rights.
 * Last, it swaps mailbox identities for UPNs looked up in ExchangeMailboxCache. Inbox-rule cmdlets
 * go to InboxRuleChanges instead of the parameter walk, but still get the UPN step.
 * ExchangeAdminMap stores the result as a joined-subclass table keyed by TenantId and Id, the same
 * pair that equality uses.
 */
using Zalmevan.Common;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Exchange;
using Zalmevan.Office365.Exchange.Data;
using Zalmevan.Office365.MicrosoftTeam.Extensions;
using Newtonsoft.Json;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.Office365.Operations.Activity.Schema
{
    /// <summary>
    /// Holds the Exchange-specific audit fields. Members are virtual so NHibernate can build
    /// proxies for the mapped entity.
    /// </summary>
    public class ExchangeAdmin : AuditRecord
    {
        public virtual string ModifiedObjectResolvedName { get; set; }
        /// <summary>
        /// Raw cmdlet parameters, read by Transform. Only their JSON text in T_Parameters is
        /// persisted.
        /// </summary>
        public virtual List<object> Parameters { get; set; }
        public virtual string T_Parameters { get; set; }
        /// <summary>
        /// Raw modified properties. Only their JSON text in T_ModifiedProperties is persisted.
        /// </summary>
        public virtual List<object> ModifiedProperties { get; set; }
        public virtual string T_ModifiedProperties { get; set; }
        public virtual bool ExternalAccess { get; set; }
        public virtual string OriginatingServer { get; set; }
        public virtual string OrganizationName { get; set; }
        public virtual string SessionId { get; set; }
        public virtual string AppId { get; set; }
        public virtual string ClientAppId { get; set; }
        /// <summary>
        /// Snapshot of ObjectId taken right after base.Transform, before the parameter walk or the
        /// UPN lookup can overwrite it.
        /// </summary>
        public virtual string originalObjectId { get; set; }
        public virtual string EventType { get; set; }
        public virtual bool? ExtractDetailsBoolean { get; set; }
        public virtual string BlockedSendersAndDomains { get; set; }
        public virtual string TrustedSendersAndDomains { get; set; }
        public virtual string TrustedRecipientsAndDomains { get; set; }
        public virtual string TargetMembers { get; set; }
        public virtual string T_TargetMembers { get; set; }
        /// <summary>
        /// Set only when the UPN lookup changed ObjectId. Holds the value ObjectId had just before
        /// that change.
        /// </summary>
        public virtual string T_ObjectId { get; set; }
        public virtual string AccessRights { get; set; }
        /// <summary>
        /// Running sum of MailboxRights values found in AccessRights entries, plus 128 for each
        /// GrantSendOnBehalfTo entry of operation 100906. Starts at 0.
        /// </summary>
        public virtual int AccessRightsEnum { get; set; }
        public virtual string GrantSendOnBehalfTo { get; set; }
        /// <summary>
        /// JSON array of the resolved UPNs from GrantSendOnBehalfTo, without the leading + or -
        /// markers.
        /// </summary>
        public virtual string GrantSendOnBehalfToUpn { get; set; }
        public virtual int sumCount { get; set; }
        public virtual Guid? DeviceId { get; set; }
        public virtual Guid? TokenObjectId { get; set; }
        public virtual Guid? TokenTenantId { get; set; }
        public virtual string AppPoolName { get; set; }
        public virtual Guid? CorrelationID { get; set; }
        public virtual Guid? RequestId { get; set; }
        public virtual string T_appAccessContext { get; set; }

        /// <summary>
        /// Identity is TenantId plus Id only, matching the composite key in ExchangeAdminMap. Every
        /// other field is ignored.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is ExchangeAdmin c && c?.TenantId == TenantId && c?.Id == Id;
        }
        public override int GetHashCode()
        {
            // Hashes the text "TenantId|Id", so records that are equal under Equals get the same
            // hash.
            return string.Join("|", new List<object> { TenantId, Id }).GetHashCode();
        }
        public override void Transform()
        {
            try
            {
                // Runs first, because everything below reads fields such as ObjectId and
                // OperationId as they stand after the base transform.
                base.Transform();
                T_Parameters = Parameters.ToJsonString(false);
                T_ModifiedProperties = ModifiedProperties.ToJsonString(false);
                originalObjectId = ObjectId;

                T_appAccessContext = AppAccessContext?.ToJsonString(false);
                
                // RecordType is reassigned to 10000 before the record is passed to
                // InboxRuleChanges. The parameter walk below is skipped for these two operations.
                if (OperationId.EqualsAnyOf(101097, 101099)) //New-InboxRule or Set-InboxRule cmdlets
                {
                    RecordType = 10000;
                    new InboxRuleChanges().Transform(this);
                }
                else
                {
                    // The JSON round trip turns each entry into a dictionary, which is then read
                    // through its "Name" and "Value" keys.
                    var parameters = Parameters?.ToJsonString(false).DeserializeFromJson<List<Dictionary<string, object>>>(true);
                    foreach (var property in parameters)
                    {
                        // Both Name and Identity set ObjectId. When several such entries appear,
                        // the last one in list order wins.
                        if (property["Name"].ToString() == "Name")
                            ObjectId = property["Value"].ToString();

                        else if (property["Name"].ToString() == "Identity")
                            ObjectId = property["Value"].ToString();

                        // EventType is overwritten by later matches, so if both a forwarding and a
                        // moderation entry appear, the later entry decides.
                        if (property["Name"].ToString() == "ForwardingSmtpAddress" || property["Name"].ToString() == "ForwardingAddress")
                        {
                            EventType = "Forwarding";
                        }
                        if (property["Name"].ToString() == "ModerateMessageByUser" || property["Name"].ToString() == "RedirectMessageTo")
                        {
                            EventType = "TransportRuleForwards";
                        }
                        if (OperationId.Equals(101354)) 
                        {
                            // A value that fails boolean conversion falls back to the false passed
                            // to JustTry.
                            if (property["Name"].Equals("UnifiedAuditLogIngestionEnabled"))
                                ExtractDetailsBoolean = ExceptionUtil.JustTry(() => { return Convert.ToBoolean(property["Value"].ToString()); }, false);
                        }
                        // Matching entries are joined with " , ". For example, BlockedSenders
                        // "a.com" followed by BlockedSenderDomains "b.com" gives "a.com , b.com".
                        if (OperationId.EqualsAnyOf(100321, 100253, 100255, 100323, 100324))
                        {
                            if (property["Name"].EqualsAnyOf("BlockedSendersAndDomains", "BlockedSenderDomains", "BlockedSenders"))
                                if (BlockedSendersAndDomains != null)
                                    BlockedSendersAndDomains = ExceptionUtil.JustTry(() => { return BlockedSendersAndDomains + " , " + property["Value"].ToString(); });
                                else
                                    BlockedSendersAndDomains = ExceptionUtil.JustTry(() => { return property["Value"].ToString(); });
                            if (property["Name"].EqualsAnyOf("TrustedSendersAndDomains", "AllowedSenderDomains", "AllowedSenders", "ExcludedSenders", "ExcludedDomains"))
                                if (TrustedSendersAndDomains != null)
                                    TrustedSendersAndDomains = ExceptionUtil.JustTry(() => { return TrustedSendersAndDomains + " , " + property["Value"].ToString(); });
                                else
                                    TrustedSendersAndDomains = ExceptionUtil.JustTry(() => { return property["Value"].ToString(); });
                            // Not accumulated: the last matching entry wins.
                            if (property["Name"].Equals("TrustedRecipientsAndDomains"))
                                TrustedRecipientsAndDomains = ExceptionUtil.JustTry(() => { return property["Value"].ToString(); });
                        }
                        // Users text is prepended and Domains text appended, so users come first
                        // whatever the entry order. Domains "d.com" then users "u1" gives " Users:
                        // u1 Domains: d.com".
                        if (OperationId.EqualsAnyOf(100323, 100324))
                        {
                            if (property["Name"].Equals("TargetedUsersToProtect"))
                                TargetMembers = ExceptionUtil.JustTry(() => { return " Users: " + property["Value"].ToString(); }) + TargetMembers;
                            if (property["Name"].Equals("TargetedDomainsToProtect"))
                                TargetMembers = ExceptionUtil.JustTry(() => { return TargetMembers + " Domains: " + property["Value"].ToString(); });
                        }
                        // Replaces TargetMembers outright, including any Users/Domains text built
                        // above, keeping only the text after the last '/'. "org/Users/alice"
                        // becomes "alice". With no '/', LastIndexOf gives -1, so the whole value
                        // is kept.
                        if (property["Name"].EqualsAnyOf("User", "Trustee", "Members", "Member", "Links", "Domains", "DomainNames"))
                            TargetMembers = ExceptionUtil.JustTry(() => { return property["Value"].ToString().Substring(property["Value"].ToString().LastIndexOf("/") + 1); });
                        if (OperationId.Equals(100906))
                        {
                            if (property["Name"].Equals("GrantSendOnBehalfTo"))
                            {
                                GrantSendOnBehalfTo = ExceptionUtil.JustTry(() => { return property["Value"].ToString(); });
                                if (GrantSendOnBehalfTo.IsNotNullOrNonEmpty())
                                {
                                    // Empty pieces are dropped, so "a;;b" is stored as ["a","b"].
                                    GrantSendOnBehalfTo = JsonConvert.SerializeObject(GrantSendOnBehalfTo.Split(';', 
                                        StringSplitOptions.RemoveEmptyEntries));
                                }

                                // Overwrites any AccessRights set by an earlier entry. The 128 is
                                // added once per GrantSendOnBehalfTo entry.
                                AccessRights = JsonConvert.SerializeObject(new string[] { "SendOnBehalfOf" });
                                AccessRightsEnum += 128;
                            }
                        }
                        // If this entry and a GrantSendOnBehalfTo entry both appear, the later one
                        // sets the AccessRights text, while AccessRightsEnum keeps both
                        // contributions.
                        if (property["Name"].Equals("AccessRights"))
                        {
                            AccessRights = ExceptionUtil.JustTry(() => { return property["Value"].ToString(); });
                            if (AccessRights.IsNotNullOrNonEmpty())
                            {
                                // Each recognised right adds its numeric value. A right listed
                                // twice is added twice.
                                foreach (var item in AccessRights.Split(';'))
                                {
                                    // This TryParse overload is case-sensitive, so an item must
                                    // match a MailboxRights member name exactly.
                                    Enum.TryParse(item, out MailboxRights status);
                                    if (status == MailboxRights.ChangeOwner)
                                    {
                                        AccessRightsEnum += (int)status;
                                    }
                                    else if (status == MailboxRights.ChangePermission)
                                    {
                                        AccessRightsEnum += (int)status;
                                    }
                                    else if (status == MailboxRights.DeleteItem)
                                    {
                                        AccessRightsEnum += (int)status;
                                    }
                                    else if (status == MailboxRights.ExternalAccount)
                                    {
                                        AccessRightsEnum += (int)status;
                                    }
                                    else if (status == MailboxRights.FullAccess)
                                    {
                                        AccessRightsEnum += (int)status;
                                    }
                                    else if (status == MailboxRights.ReadPermission)
                                    {
                                        AccessRightsEnum += (int)status;
                                    }
                                    else if (status == MailboxRights.SendAs)
                                    {
                                        AccessRightsEnum += (int)status;
                                    }
                                    else if (status == MailboxRights.SendOnBehalf)
                                    {
                                        AccessRightsEnum += (int)status;
                                    }
                                }

                                // Stores the raw pieces as a JSON array, without removing empty
                                // ones. "FullAccess;SendAs" becomes ["FullAccess","SendAs"].
                                AccessRights = JsonConvert.SerializeObject(AccessRights.Split(';'));
                            }
                        }
                    }
                }

				// Runs after both branches, so inbox-rule records are resolved too.
				if (ObjectId.IsNotNullOrNonEmpty())
				{
					// Backslash is checked before slash: "DOMAIN\alice" and "org/Users/alice" both
					// look up "alice".
					string id = ObjectId.Contains("\\") ? ObjectId.Split("\\").LastOrDefault() : ObjectId.Contains("/") ? ObjectId.Split('/').LastOrDefault() : ObjectId;
					var upn = ExchangeMailboxCache.GetUpn(TenantId, id);
					// When the cache returns the id unchanged, ObjectId is kept and T_ObjectId
					// stays unset. Otherwise ObjectId becomes the bare UPN, dropping any prefix.
					if (id != upn)
					{
						T_ObjectId = ObjectId;
						ObjectId = upn;
					}
				}
				if (TargetMembers.IsNotNullOrNonEmpty())
				{
					string upnMembers = TargetMembers;
					string members = TargetMembers;

					// Each trimmed member is replaced inside the original string, so separators
					// and spacing survive. "a; b" becomes "a@x; b@x" when the cache maps a and b.
					if (TargetMembers.Contains(';'))
					{
						foreach (var member in members.Split(';'))
						{
							var upnMember = ExchangeMailboxCache.GetUpn(TenantId, member.Trim());
							upnMembers = upnMembers.Replace(member.Trim(), upnMember);
						}
					}
					else
						upnMembers = ExchangeMailboxCache.GetUpn(TenantId, TargetMembers);

					if (TargetMembers != upnMembers)
					{
						T_TargetMembers = TargetMembers;
						TargetMembers = upnMembers;
					}
				}
				if (GrantSendOnBehalfTo.IsNotNullOrNonEmpty())
				{
					var upnSendOn = new List<string>();
					var upnSendOnLst = new List<string>();
					// Expects a JSON array of strings, the form written by the operation 100906
					// branch above.
					List<string> members = GrantSendOnBehalfTo.DeserializeFromJson<List<string>>(true);
					foreach (var member in members)
					{
						string trimmedMember = member;
						// The leading + or - is removed for the lookup and kept in the rewritten
						// entry. "+bob" looks up "bob"; if that gives "bob@x", "+bob@x" goes to
						// GrantSendOnBehalfTo and "bob@x" to GrantSendOnBehalfToUpn.
						if (trimmedMember.StartsWith("+") || trimmedMember.StartsWith("-"))
							trimmedMember = trimmedMember.Substring(1);
						var upnMember = ExchangeMailboxCache.GetUpn(TenantId, trimmedMember);
						upnSendOn.Add(member.Replace(trimmedMember, upnMember));

						upnSendOnLst.Add(upnMember);                        
					}

					GrantSendOnBehalfTo = (upnSendOn as List<string>).ToJsonString(false);
					GrantSendOnBehalfToUpn = (upnSendOnLst as List<string>).ToJsonString(false);
				}
			}
            catch (Exception e)
            {
                // Any exception is logged and Transform returns normally. Fields assigned before
                // the failure keep their new values.
                Log.Exception(e);
            }
        }
    }


    public class ExchangeAdminMap: JoinedSubclassMapping<ExchangeAdmin>
    {
        /// <summary>
        /// The table name is built once from the type name, with the "O365Audit_" prefix.
        /// </summary>
        public static string tableName = "O365Audit_" + StringUtil.CamelCaseToUnderscroreCase(typeof(ExchangeAdmin).Name);

        public ExchangeAdminMap()
        {
            Table(tableName);

            Key(k =>
            {
                // The same TenantId and Id pair that Equals uses serves as the joined-subclass key
                // to the base table.
                k.Columns(c1 => c1.Name("TenantId"), c2 => c2.Name("Id"));
                k.NotNullable(true);
                // The key is declared with cascade on delete, so deleting the base row also
                // removes this row.
                k.OnDelete(OnDeleteAction.Cascade);
                k.Unique(true);
                k.Update(true);
            });
            // Every string column in this mapping uses the same length of 4001.
            Property(x => x.ModifiedObjectResolvedName, mapping =>
            {mapping.Length(4001);});
            // The Parameters and ModifiedProperties lists are not mapped; only their JSON text
            // columns are.
            Property(x => x.T_Parameters, mapping =>
            {mapping.Length(4001);});
            Property(x => x.T_ModifiedProperties, mapping =>
            {mapping.Length(4001);});
            Property(x => x.ExternalAccess);
            Property(x => x.OriginatingServer, mapping =>
            {mapping.Length(4001);});
            Property(x => x.OrganizationName, mapping =>
            {mapping.Length(4001);});
            Property(x => x.SessionId, mapping =>
            {mapping.Length(4001);});
            Property(x => x.AppId, mapping =>
            {mapping.Length(4001);});
            Property(x => x.ClientAppId, mapping =>
            {mapping.Length(4001);});
            Property(x => x.originalObjectId, mapping =>
            {mapping.Length(4001);});
            Property(x => x.EventType, mapping =>
            {mapping.Length(4001);});
            Property(x => x.ExtractDetailsBoolean);
            Property(x => x.BlockedSendersAndDomains, mapping =>
            {mapping.Length(4001);});
            Property(x => x.TrustedSendersAndDomains, mapping =>
            {mapping.Length(4001);});
            Property(x => x.TrustedRecipientsAndDomains, mapping =>
            {mapping.Length(4001);});
            Property(x => x.T_ObjectId, mapping =>
            {mapping.Length(4001);});
            Property(x => x.T_TargetMembers, mapping =>
            {mapping.Length(4001);});
            Property(x => x.TargetMembers, mapping =>
            {mapping.Length(4001);});
            Property(x => x.AccessRights, mapping =>
            {mapping.Length(4001);});
            // Stored as a plain integer sum, not as the MailboxRights names.
            Property(x => x.AccessRightsEnum);
            Property(x => x.GrantSendOnBehalfTo, mapping =>
            {mapping.Length(4001);});
            Property(x => x.GrantSendOnBehalfToUpn, mapping =>
            {mapping.Length(4001);});
            Property(x => x.sumCount);
            Property(x => x.DeviceId);
            Property(x => x.TokenObjectId);
            Property(x => x.TokenTenantId);
            Property(x => x.AppPoolName, mapping =>
            {mapping.Length(4001);});
            Property(x => x.CorrelationID);
            Property(x => x.RequestId);
            // AppAccessContext is persisted only as this JSON text, written during Transform.
            Property(x => x.T_appAccessContext, mapping =>
            {mapping.Length(4001);});
        }

    }
}
