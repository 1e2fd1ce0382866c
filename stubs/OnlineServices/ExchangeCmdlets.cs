// Stand-in for the Exchange Online cmdlets that the product runs through the admin API (Exchange.cs), and only
// those: the collection (DataCollectionConfig, ExchangeDataProcessor, FolderStatisticsSync, the OutlookClient domain
// probe), the audit set-up (AuditConfigManager, PsActivityClient) and management (003 Mgmt/Functions/Exchange,
// Mgmt/Utils/GeneralHelpers). Get-* read the tenant's recipient store, Set-* change it, New-* and Remove-* add and
// delete, Add-/Remove-/Update-… change its lists; an identity that names nothing ends in the not-found error.
using System.Text.Json.Nodes;

namespace OnlineServices
{
    public static partial class Exchange
    {
        private static readonly string[] RecipientCollections = { "mailboxes", "distributionGroups", "dynamicDistributionGroups", "mailContacts" };

        /// <summary>Parameters that steer a cmdlet and are no property of the object it changes.</summary>
        private static readonly HashSet<string> Steering = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Identity", "ErrorAction", "WarningAction", "Confirm", "Force", "InactiveMailbox", "GroupMailbox", "PublicFolder",
            "Mailbox", "IncludeSoftDeletedRecipients", "Verbose", "BypassSecurityGroupManagerCheck", "Shared", "Room", "Equipment",
            "Password", "Members", "Type", "RoomList", "Archive"
        };

        /// <summary>Parameters whose values name recipients: each must be one, and is kept by its name, as Exchange keeps them.</summary>
        private static readonly HashSet<string> RecipientValued = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "ManagedBy", "GrantSendOnBehalfTo", "ForwardingAddress", "ModeratedBy", "AcceptMessagesOnlyFromSendersOrMembers",
            "RejectMessagesFromSendersOrMembers", "BypassModerationFromSendersOrMembers"
        };

        public static readonly Dictionary<string, Func<Call, IEnumerable<JsonObject>>> Cmdlets = new Dictionary<string, Func<Call, IEnumerable<JsonObject>>>(StringComparer.OrdinalIgnoreCase)
        {
            // Recipients
            ["Get-Mailbox"] = GetMailbox,
            ["Set-Mailbox"] = c => Changed(c, Set(c, ConvertMailbox(c, Mailbox(c, c.Identity())))),
            ["New-Mailbox"] = NewMailbox,
            ["Remove-Mailbox"] = c => Changed(c, SoftDelete(Mailbox(c, c.Identity()), "IsSoftDeletedByRemove")),
            ["Enable-Mailbox"] = EnableMailbox,
            ["Disable-Mailbox"] = DisableMailbox,
            ["Get-Recipient"] = c => Select(c, Recipients(c.Tenant).Where(r => c.Switch("IncludeSoftDeletedRecipients") || !SoftDeleted(r))),
            ["Get-User"] = c => Select(c, Users(c.Tenant)),
            ["Get-Group"] = c => Select(c, Groups(c.Tenant)),
            ["Get-DistributionGroup"] = c => Select(c, Store(c.Tenant, "distributionGroups")),
            ["Set-DistributionGroup"] = c => Changed(c, Set(c, Find(c, "distributionGroups", c.Identity()))),
            ["New-DistributionGroup"] = NewDistributionGroup,
            ["Remove-DistributionGroup"] = c => Remove(c, "distributionGroups"),
            ["Get-DistributionGroupMember"] = c => Members(c, Find(c, "distributionGroups", c.Identity())).ToList(),
            ["Add-DistributionGroupMember"] = c => AddMember(c, Find(c, "distributionGroups", c.Identity())),
            ["Remove-DistributionGroupMember"] = c => RemoveMember(c, Find(c, "distributionGroups", c.Identity())),
            ["Update-DistributionGroupMember"] = UpdateMembers,
            ["Get-DynamicDistributionGroup"] = c => Select(c, Store(c.Tenant, "dynamicDistributionGroups")),
            ["Set-DynamicDistributionGroup"] = c => Changed(c, Set(c, Find(c, "dynamicDistributionGroups", c.Identity()))),
            ["New-DynamicDistributionGroup"] = c => New(c, "dynamicDistributionGroups", true),
            ["Remove-DynamicDistributionGroup"] = c => Remove(c, "dynamicDistributionGroups"),
            ["Get-MailContact"] = c => Select(c, Store(c.Tenant, "mailContacts")),
            ["Set-MailContact"] = c => Changed(c, Set(c, Find(c, "mailContacts", c.Identity()))),
            ["New-MailContact"] = NewMailContact,
            ["Remove-MailContact"] = c => Remove(c, "mailContacts"),
            ["Remove-UnifiedGroup"] = RemoveUnifiedGroup,
            ["Get-AcceptedDomain"] = c => Select(c, AcceptedDomains(c.Tenant)),
            ["Get-RoleGroup"] = c => Select(c, Store(c.Tenant, "roleGroups")),

            // What each mailbox holds
            ["Get-MailboxStatistics"] = MailboxStatistics,
            ["Get-MailboxFolderStatistics"] = c => Part(Mailbox(c, c.Identity(), true), "folders"),
            ["Get-CASMailbox"] = c => (c.Has("Identity") ? new List<JsonObject> { Mailbox(c, c.Identity()) } : Select(c, Mailboxes(c.Tenant).Where(Listed))).Select(Cas).ToList(),
            ["Set-CASMailbox"] = c => Changed(c, Set(c, Cas(Mailbox(c, c.Identity())))),
            ["Get-MailboxAutoReplyConfiguration"] = c => new[] { AutoReply(Mailbox(c, c.Identity())) },
            ["Set-MailboxAutoReplyConfiguration"] = c => Changed(c, Set(c, AutoReply(Mailbox(c, c.Identity())))),
            ["Get-MailboxMessageConfiguration"] = c => new[] { MessageConfiguration(Mailbox(c, c.Identity())) },
            ["Get-MailboxAuditBypassAssociation"] = c => new[] { AuditBypass(Mailbox(c, c.Identity())) },
            ["Set-MailboxAuditBypassAssociation"] = c => Changed(c, Set(c, AuditBypass(Mailbox(c, c.Identity())))),
            ["Get-MobileDevice"] = c => Part(Mailbox(c, c.Identity("Mailbox")), "mobileDevices"),
            ["Get-MobileDeviceStatistics"] = MobileDeviceStatistics,
            ["Get-InboxRule"] = GetInboxRule,
            ["New-InboxRule"] = NewInboxRule,
            ["Set-InboxRule"] = c => Changed(c, Set(c, InboxRule(c))),
            ["Remove-InboxRule"] = c => Changed(c, Unlink(Part(Mailbox(c, c.Str("Mailbox") ?? c.Identity().Split('\\')[0]), "inboxRules"), InboxRule(c))),
            ["Enable-InboxRule"] = c => Changed(c, Flag(InboxRule(c), "Enabled", true)),
            ["Disable-InboxRule"] = c => Changed(c, Flag(InboxRule(c), "Enabled", false)),
            ["Remove-CalendarEvents"] = c => Changed(c, Mailbox(c, c.Identity())),
            ["Enable-App"] = c => Changed(c, Flag(App(c), "Enabled", true)),
            ["Disable-App"] = c => Changed(c, Flag(App(c), "Enabled", false)),

            // Permissions
            ["Get-MailboxPermission"] = c => Permissions(c, Mailbox(c, c.Identity(), c.Switch("SoftDeletedMailbox")), "permissions", "User"),
            ["Add-MailboxPermission"] = c => Grant(c, Mailbox(c, c.Identity()), "permissions", "User"),
            ["Remove-MailboxPermission"] = c => Revoke(c, Mailbox(c, c.Identity()), "permissions", "User"),
            ["Get-RecipientPermission"] = c => Permissions(c, Recipient(c, c.Identity()), "recipientPermissions", "Trustee"),
            ["Add-RecipientPermission"] = c => Grant(c, Recipient(c, c.Identity()), "recipientPermissions", "Trustee"),
            ["Remove-RecipientPermission"] = c => Revoke(c, Recipient(c, c.Identity()), "recipientPermissions", "Trustee"),
            ["Add-MailboxFolderPermission"] = c => Grant(c, Folder(c), "permissions", "User"),
            ["Remove-MailboxFolderPermission"] = c => Revoke(c, Folder(c), "permissions", "User"),
            ["Add-PublicFolderClientPermission"] = c => Grant(c, Find(c, "publicFolders", c.Identity()), "permissions", "User"),
            ["Remove-PublicFolderClientPermission"] = c => Revoke(c, Find(c, "publicFolders", c.Identity()), "permissions", "User"),

            // Transport rules
            ["Get-TransportRule"] = c => Select(c, Store(c.Tenant, "transportRules")),
            ["New-TransportRule"] = c => New(c, "transportRules", false),
            ["Set-TransportRule"] = c => Changed(c, Set(c, Find(c, "transportRules", c.Identity()))),
            ["Remove-TransportRule"] = c => Remove(c, "transportRules"),
            ["Enable-TransportRule"] = c => Changed(c, Flag(Find(c, "transportRules", c.Identity()), "State", "Enabled")),
            ["Disable-TransportRule"] = c => Changed(c, Flag(Find(c, "transportRules", c.Identity()), "State", "Disabled")),

            // The organization and its audit
            ["Get-OrganizationConfig"] = c => new[] { OrganizationConfig(c.Tenant) },
            ["Set-OrganizationConfig"] = c => Changed(c, Set(c, OrganizationConfig(c.Tenant))),
            ["Enable-OrganizationCustomization"] = EnableOrganizationCustomization,
            ["Set-ExternalInOutlook"] = c => Changed(c, Set(c, Single(c.Tenant, "externalInOutlook", new JsonObject { ["Enabled"] = false, ["AllowList"] = new JsonArray() }))),
            ["Get-AdminAuditLogConfig"] = c => new[] { AuditConfig(c.Tenant) },
            ["Set-AdminAuditLogConfig"] = SetAdminAuditLogConfig,
            ["Search-UnifiedAuditLog"] = SearchUnifiedAuditLog
        };

        // ---- the store ----

        /// <summary>A collection of the tenant's recipient store, each object completed with what Exchange gives every object.</summary>
        private static List<JsonObject> Store(Tenant tenant, string collection)
        {
            var items = tenant[collection].OfType<JsonObject>().ToList();
            foreach (var item in items.Where(i => i["Identity"] == null))
            {
                Complete(tenant, collection, item);
            }
            return items;
        }

        private static void Complete(Tenant tenant, string collection, JsonObject item)
        {
            var recipient = RecipientCollections.Contains(collection);
            var name = (string)item["Name"] ?? (string)item["DisplayName"] ?? Guid.NewGuid().ToString();
            var alias = (string)item["Alias"] ?? new string(name.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
            var now = DateTime.UtcNow.ToString("o");
            var defaults = new JsonObject
            {
                ["Guid"] = Guid.NewGuid().ToString(), ["Name"] = name, ["Identity"] = name, ["Id"] = name, ["IsValid"] = true,
                ["DistinguishedName"] = "CN=" + name + ",OU=" + Initial(tenant), ["WhenCreated"] = now, ["WhenChanged"] = now, ["ObjectState"] = "Unchanged"
            };
            if (recipient)
            {
                defaults["DisplayName"] = name;
                defaults["Alias"] = alias;
                defaults["PrimarySmtpAddress"] = alias + "@" + tenant.DefaultDomain;
                defaults["HiddenFromAddressListsEnabled"] = false;
                defaults["ExternalDirectoryObjectId"] = "";
            }
            switch (collection)
            {
                case "mailboxes":
                    defaults["RecipientType"] = "UserMailbox";
                    defaults["RecipientTypeDetails"] = "UserMailbox";
                    defaults["ExchangeGuid"] = Guid.NewGuid().ToString();
                    defaults["IsInactiveMailbox"] = false;
                    defaults["IsSoftDeletedByRemove"] = false;
                    defaults["IsSoftDeletedByDisable"] = false;
                    defaults["InPlaceHolds"] = new JsonArray();
                    defaults["GrantSendOnBehalfTo"] = new JsonArray();
                    defaults["ArchiveStatus"] = "None";
                    defaults["LitigationHoldEnabled"] = false;
                    defaults["RetentionHoldEnabled"] = false;
                    defaults["DeliverToMailboxAndForward"] = false;
                    defaults["AuditEnabled"] = true;
                    defaults["ProhibitSendQuota"] = Size("99GB");
                    defaults["ProhibitSendReceiveQuota"] = Size("100GB");
                    defaults["IssueWarningQuota"] = Size("98GB");
                    defaults["WhenMailboxCreated"] = (string)item["WhenCreated"] ?? now;
                    break;
                case "distributionGroups":
                    defaults["RecipientType"] = "MailUniversalDistributionGroup";
                    defaults["RecipientTypeDetails"] = "MailUniversalDistributionGroup";
                    defaults["GroupType"] = "Universal";
                    defaults["ManagedBy"] = new JsonArray();
                    defaults["MemberJoinRestriction"] = "Closed";
                    defaults["MemberDepartRestriction"] = "Closed";
                    defaults["RequireSenderAuthenticationEnabled"] = true;
                    break;
                case "dynamicDistributionGroups":
                    defaults["RecipientType"] = "DynamicDistributionGroup";
                    defaults["RecipientTypeDetails"] = "DynamicDistributionGroup";
                    defaults["ManagedBy"] = new JsonArray();
                    break;
                case "mailContacts":
                    defaults["RecipientType"] = "MailContact";
                    defaults["RecipientTypeDetails"] = "MailContact";
                    break;
                case "transportRules":
                    defaults["State"] = "Enabled";
                    defaults["Mode"] = "Enforce";
                    defaults["Priority"] = tenant["transportRules"].IndexOf(item);
                    break;
            }
            foreach (var (key, value) in defaults)
            {
                if (item[key] == null)
                {
                    item[key] = value?.DeepClone();
                }
            }
            item["ExchangeObjectId"] ??= (string)item["Guid"];
            if (recipient && item["EmailAddresses"] == null)
            {
                item["EmailAddresses"] = new JsonArray("SMTP:" + (string)item["PrimarySmtpAddress"]);
            }
            if (collection == "mailboxes")
            {
                item["UserPrincipalName"] ??= (string)item["PrimarySmtpAddress"];
                item["WindowsEmailAddress"] ??= (string)item["PrimarySmtpAddress"];
                item["MicrosoftOnlineServicesID"] ??= (string)item["UserPrincipalName"];
            }
        }

        private static string Initial(Tenant tenant)
        {
            return tenant["domains"].Select(d => (string)d["id"]).FirstOrDefault(d => d.EndsWith(".onmicrosoft.com")) ?? tenant.DefaultDomain;
        }

        /// <summary>A one-object setting of the tenant, made from its defaults the first time.</summary>
        private static JsonObject Single(Tenant tenant, string key, JsonObject defaults)
        {
            if (tenant.Data[key] is not JsonObject item)
            {
                item = defaults;
                tenant.Data[key] = item;
            }
            foreach (var (name, value) in defaults.ToList())
            {
                if (item[name] == null && value != null)
                {
                    item[name] = value.DeepClone();
                }
            }
            return item;
        }

        private static IEnumerable<JsonObject> Recipients(Tenant tenant) => RecipientCollections.SelectMany(c => Store(tenant, c));

        private static IEnumerable<JsonObject> Mailboxes(Tenant tenant) => Store(tenant, "mailboxes");

        private static bool SoftDeleted(JsonObject item) => (bool?)item["IsSoftDeletedByRemove"] == true || (bool?)item["IsSoftDeletedByDisable"] == true;

        /// <summary>A mailbox that Get-Mailbox lists without a switch: neither soft-deleted, inactive, a group's nor a public folder's.</summary>
        private static bool Listed(JsonObject mailbox) => !SoftDeleted(mailbox) && (bool?)mailbox["IsInactiveMailbox"] != true
            && (string)mailbox["RecipientTypeDetails"] is not ("GroupMailbox" or "PublicFolderMailbox");

        /// <summary>The objects that a Get-* with Identity, Filter, RecipientTypeDetails and ResultSize names.</summary>
        private static List<JsonObject> Select(Call call, IEnumerable<JsonObject> items)
        {
            var list = items.ToList();
            if (call.Has("Identity"))
            {
                var identity = call.Str("Identity");
                var found = list.Where(i => Is(i, identity)).ToList();
                return found.Count > 0 ? found : throw CmdletError.NotFound(call, identity);
            }
            var types = call.List("RecipientTypeDetails");
            var selected = list.Where(i => Matches(i, call.Str("Filter")) && (types.Count == 0 || types.Contains((string)i["RecipientTypeDetails"], StringComparer.OrdinalIgnoreCase)));
            return int.TryParse(call.Str("ResultSize"), out var size) ? selected.Take(size).ToList() : selected.ToList();
        }

        private static JsonObject Find(Call call, string collection, string identity)
        {
            return Store(call.Tenant, collection).FirstOrDefault(i => Is(i, identity)) ?? throw CmdletError.NotFound(call, identity);
        }

        private static JsonObject Recipient(Call call, string identity)
        {
            return Recipients(call.Tenant).FirstOrDefault(r => !SoftDeleted(r) && Is(r, identity)) ?? throw CmdletError.NotFound(call, identity);
        }

        /// <summary>The mailbox an identity names; soft-deleted ones only when asked for.</summary>
        private static JsonObject Mailbox(Call call, string identity, bool softDeleted = false)
        {
            return Mailboxes(call.Tenant).FirstOrDefault(m => (softDeleted || !SoftDeleted(m)) && Is(m, identity)) ?? throw CmdletError.NotFound(call, identity);
        }

        /// <summary>A list kept on an object (its folders, rules, devices, …), made empty when it has none.</summary>
        private static List<JsonObject> Part(JsonObject owner, string key)
        {
            if (owner[key] is not JsonArray items)
            {
                items = new JsonArray();
                owner[key] = items;
            }
            return items.OfType<JsonObject>().ToList();
        }

        private static JsonObject Part(JsonObject owner, string key, JsonObject defaults)
        {
            if (owner[key] is not JsonObject item)
            {
                item = defaults;
                owner[key] = item;
            }
            item["Identity"] = (string)owner["Name"];
            return item;
        }

        /// <summary>Sets the properties a Set-* cmdlet was given; a hashtable of Add and Remove changes a multi-valued one.</summary>
        private static JsonObject Set(Call call, JsonObject item)
        {
            foreach (var (key, value) in call.Parameters)
            {
                if (Steering.Contains(key))
                {
                    continue;
                }
                var name = item.Select(p => p.Key).FirstOrDefault(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase)) ?? key;
                Func<string, string> named = v => RecipientValued.Contains(key) ? (string)Member(call, v)["Name"] : v;
                if (value is JsonObject change && (change["Add"] != null || change["Remove"] != null))
                {
                    var list = item[name] as JsonArray ?? new JsonArray();
                    var current = list.Select(v => v?.ToString()).ToList();
                    current.AddRange(Strings(change["Add"]).Select(named).Where(v => !current.Contains(v, StringComparer.OrdinalIgnoreCase)));
                    current.RemoveAll(v => Strings(change["Remove"]).Select(named).Contains(v, StringComparer.OrdinalIgnoreCase));
                    item[name] = new JsonArray(current.Select(v => (JsonNode)v).ToArray());
                }
                else if (RecipientValued.Contains(key) && value != null)
                {
                    item[name] = value is JsonArray values ? new JsonArray(Strings(values).Select(v => (JsonNode)named(v)).ToArray()) : named(value.ToString());
                }
                else
                {
                    item[name] = name.EndsWith("Quota") || name.EndsWith("Size") ? Size(value?.ToString()) : value?.DeepClone();
                }
            }
            if (call.Has("EmailAddresses") && item["EmailAddresses"] is JsonArray addresses)
            {
                var primary = addresses.Select(a => a?.ToString()).FirstOrDefault(a => a != null && a.StartsWith("SMTP:"));
                if (primary != null)
                {
                    item["PrimarySmtpAddress"] = primary.Substring(5);
                }
            }
            else if (call.Has("PrimarySmtpAddress") && item["EmailAddresses"] is JsonArray current)
            {
                var primary = call.Str("PrimarySmtpAddress");
                var rest = current.Select(a => a?.ToString()).Where(a => a != null && !a.EndsWith(":" + primary, StringComparison.OrdinalIgnoreCase))
                    .Select(a => a.StartsWith("SMTP:") ? "smtp:" + a.Substring(5) : a);
                item["EmailAddresses"] = new JsonArray(rest.Prepend("SMTP:" + primary).Select(a => (JsonNode)a).ToArray());
            }
            item["WhenChanged"] = DateTime.UtcNow.ToString("o");
            return item;
        }

        /// <summary>Set-Mailbox -Type converts a mailbox to a user (Regular), shared, room or equipment mailbox.</summary>
        private static JsonObject ConvertMailbox(Call call, JsonObject mailbox)
        {
            var type = call.Str("Type");
            if (type != null)
            {
                if (!new[] { "Regular", "Shared", "Room", "Equipment" }.Contains(type, StringComparer.OrdinalIgnoreCase))
                {
                    throw new CmdletError("System.Management.Automation.ParameterBindingException", "Cannot process argument transformation on parameter 'Type'. Cannot convert value \"" + type
                        + "\" to type \"Microsoft.Exchange.Management.RecipientTasks.ConvertibleMailboxSubType\".");
                }
                mailbox["RecipientTypeDetails"] = type.Equals("Regular", StringComparison.OrdinalIgnoreCase) ? "UserMailbox" : char.ToUpperInvariant(type[0]) + type.Substring(1).ToLowerInvariant() + "Mailbox";
            }
            return mailbox;
        }

        private static List<string> Strings(JsonNode node) => node switch
        {
            JsonArray a => a.Select(v => v?.ToString()).Where(v => v != null).ToList(),
            JsonValue v => new List<string> { v.ToString() },
            _ => new List<string>()
        };

        private static JsonObject Flag(JsonObject item, string name, JsonNode value)
        {
            item[name] = value;
            return item;
        }

        /// <summary>A change cmdlet answers nothing.</summary>
        private static IEnumerable<JsonObject> Changed(Call call, object changed) => Enumerable.Empty<JsonObject>();

        /// <summary>New-* of a recipient or a rule: the object from the cmdlet's parameters, refused when its name or address is taken.</summary>
        private static IEnumerable<JsonObject> New(Call call, string collection, bool recipient)
        {
            var name = call.Identity("Name");
            var taken = recipient ? Recipients(call.Tenant) : Store(call.Tenant, collection);
            var address = call.Str("PrimarySmtpAddress");
            if (taken.Any(r => Is(r, name) || (address != null && Is(r, address))))
            {
                throw new CmdletError("Microsoft.Exchange.Data.Directory.ADObjectAlreadyExistsException",
                    "The name \"" + (taken.Any(r => Is(r, name)) ? name : address) + "\" is already being used. Please try another name.");
            }
            var item = Set(call, new JsonObject());
            item["Name"] = name;
            call.Tenant[collection].Add(item);
            Complete(call.Tenant, collection, item);
            return new[] { item };
        }

        private static IEnumerable<JsonObject> Remove(Call call, string collection)
        {
            var item = Find(call, collection, call.Identity());
            call.Tenant[collection].Remove(item);
            return Enumerable.Empty<JsonObject>();
        }

        private static IEnumerable<JsonObject> Unlink(List<JsonObject> list, JsonObject item)
        {
            list.Remove(item);
            return Enumerable.Empty<JsonObject>();
        }

        // ---- recipients ----

        private static IEnumerable<JsonObject> GetMailbox(Call call)
        {
            var mailboxes = Mailboxes(call.Tenant).Where(m =>
            {
                var type = (string)m["RecipientTypeDetails"];
                if (call.Switch("GroupMailbox") != (type == "GroupMailbox") || call.Switch("PublicFolder") != (type == "PublicFolderMailbox")
                    || call.Switch("Migration") || call.Switch("SoftDeletedMailbox") != SoftDeleted(m))
                {
                    return false;
                }
                return call.Switch("IncludeInactiveMailbox") || call.Switch("SoftDeletedMailbox") || (bool?)m["IsInactiveMailbox"] != true;
            });
            return Select(call, mailboxes);
        }

        private static IEnumerable<JsonObject> NewMailbox(Call call)
        {
            var type = call.Switch("Shared") ? "SharedMailbox" : call.Switch("Room") ? "RoomMailbox" : call.Switch("Equipment") ? "EquipmentMailbox" : call.Switch("PublicFolder") ? "PublicFolderMailbox" : "UserMailbox";
            var address = call.Str("PrimarySmtpAddress") ?? call.Str("MicrosoftOnlineServicesID");
            if (address != null && !call.Has("PrimarySmtpAddress"))
            {
                call.Parameters["PrimarySmtpAddress"] = address;
            }
            var created = New(call, "mailboxes", true).Single();
            created["RecipientTypeDetails"] = type;
            created["UserPrincipalName"] = address ?? (string)created["PrimarySmtpAddress"];
            return new[] { created };
        }

        private static JsonObject SoftDelete(JsonObject mailbox, string how)
        {
            mailbox[how] = true;
            mailbox["WhenSoftDeleted"] = DateTime.UtcNow.ToString("o");
            return mailbox;
        }

        private static IEnumerable<JsonObject> EnableMailbox(Call call)
        {
            var mailbox = Mailboxes(call.Tenant).FirstOrDefault(m => Is(m, call.Identity())) ?? throw CmdletError.NotFound(call, call.Identity());
            if (call.Switch("Archive"))
            {
                if ((string)mailbox["ArchiveStatus"] == "Active")
                {
                    throw new CmdletError("Microsoft.Exchange.Management.Tasks.RecipientTaskException", "The mailbox " + mailbox["Name"] + " is already enabled for archive.");
                }
                mailbox["ArchiveStatus"] = "Active";
                mailbox["ArchiveGuid"] = Guid.NewGuid().ToString();
                mailbox["ArchiveName"] = new JsonArray("In-Place Archive -" + mailbox["DisplayName"]);
                mailbox["ArchiveQuota"] = Size("100GB");
                mailbox["ArchiveWarningQuota"] = Size("90GB");
            }
            else
            {
                mailbox["IsSoftDeletedByDisable"] = false;
                mailbox.Remove("WhenSoftDeleted");
            }
            return new[] { mailbox };
        }

        private static IEnumerable<JsonObject> DisableMailbox(Call call)
        {
            var mailbox = Mailbox(call, call.Identity());
            if (call.Switch("Archive"))
            {
                mailbox["ArchiveStatus"] = "None";
                mailbox["ArchiveGuid"] = Guid.Empty.ToString();
                mailbox.Remove("archiveStatistics");
            }
            else
            {
                SoftDelete(mailbox, "IsSoftDeletedByDisable");
            }
            return Enumerable.Empty<JsonObject>();
        }

        /// <summary>The directory's users as Exchange shows them (Get-User), with the name of their mailbox when they have one.</summary>
        private static IEnumerable<JsonObject> Users(Tenant tenant)
        {
            var mailboxes = Mailboxes(tenant).ToList();
            foreach (var user in tenant["users"].OfType<JsonObject>())
            {
                var id = (string)user["id"];
                var mailbox = mailboxes.FirstOrDefault(m => string.Equals((string)m["ExternalDirectoryObjectId"], id, StringComparison.OrdinalIgnoreCase));
                var upn = (string)user["userPrincipalName"];
                yield return new JsonObject
                {
                    ["Name"] = (string)mailbox?["Name"] ?? upn.Split('@')[0], ["DisplayName"] = (string)user["displayName"], ["UserPrincipalName"] = upn,
                    ["Guid"] = id, ["ExternalDirectoryObjectId"] = id, ["Identity"] = (string)mailbox?["Name"] ?? id, ["Sid"] = Sid(id),
                    ["WindowsEmailAddress"] = (string)user["mail"], ["PrimarySmtpAddress"] = (string)mailbox?["PrimarySmtpAddress"] ?? (string)user["mail"],
                    ["FirstName"] = (string)user["givenName"], ["LastName"] = (string)user["surname"], ["Department"] = (string)user["department"],
                    ["Title"] = (string)user["jobTitle"], ["AccountDisabled"] = (bool?)user["accountEnabled"] == false,
                    ["RecipientType"] = mailbox == null ? "User" : "UserMailbox", ["RecipientTypeDetails"] = (string)mailbox?["RecipientTypeDetails"] ?? "User",
                    ["DistinguishedName"] = (string)mailbox?["DistinguishedName"] ?? "CN=" + id + ",OU=" + Initial(tenant)
                };
            }
        }

        /// <summary>The directory's groups as Exchange shows them (Get-Group).</summary>
        private static IEnumerable<JsonObject> Groups(Tenant tenant)
        {
            foreach (var group in tenant["groups"].OfType<JsonObject>())
            {
                var id = (string)group["id"];
                var unified = group["groupTypes"] is JsonArray types && types.Any(t => (string)t == "Unified");
                yield return new JsonObject
                {
                    ["Name"] = (string)group["mailNickname"] ?? id, ["DisplayName"] = (string)group["displayName"], ["Guid"] = id, ["ExternalDirectoryObjectId"] = id,
                    ["Identity"] = (string)group["mailNickname"] ?? id, ["Sid"] = Sid(id), ["WindowsEmailAddress"] = (string)group["mail"],
                    ["RecipientTypeDetails"] = unified ? "GroupMailbox" : (bool?)group["mailEnabled"] == true ? "MailUniversalSecurityGroup" : "UniversalSecurityGroup"
                };
            }
        }

        /// <summary>A security identifier of a directory object, made from its id.</summary>
        private static string Sid(string id)
        {
            var bytes = Guid.Parse(id).ToByteArray();
            return "S-1-5-21-" + string.Join("-", Enumerable.Range(0, 4).Select(i => BitConverter.ToUInt32(bytes, i * 4)));
        }

        private static IEnumerable<JsonObject> AcceptedDomains(Tenant tenant)
        {
            return tenant["domains"].OfType<JsonObject>().Where(d => (bool?)d["isVerified"] != false).Select(d => new JsonObject
            {
                ["Name"] = (string)d["id"], ["Identity"] = (string)d["id"], ["DomainName"] = (string)d["id"], ["DomainType"] = "Authoritative",
                ["Default"] = (bool?)d["isDefault"] == true, ["InitialDomain"] = (bool?)d["isInitial"] == true, ["IsValid"] = true,
                ["Guid"] = new Guid(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(tenant.Id + (string)d["id"]))).ToString()
            });
        }

        private static IEnumerable<JsonObject> NewDistributionGroup(Call call)
        {
            // A member must be a recipient of the organization before the group is made.
            var members = call.List("Members").Select(m => (string)Member(call, m)["Guid"]).ToList();
            var managers = call.List("ManagedBy").Select(m => (string)Member(call, m)["Name"]).ToList();
            var created = New(call, "distributionGroups", true).Single();
            var type = call.Switch("RoomList") ? "RoomList" : string.Equals(call.Str("Type"), "Security", StringComparison.OrdinalIgnoreCase) ? "MailUniversalSecurityGroup" : "MailUniversalDistributionGroup";
            created["RecipientType"] = type == "MailUniversalSecurityGroup" ? type : "MailUniversalDistributionGroup";
            created["RecipientTypeDetails"] = type;
            created["ManagedBy"] = new JsonArray(managers.Select(m => (JsonNode)m).ToArray());
            created["members"] = new JsonArray(members.Select(m => (JsonNode)m).ToArray());
            return new[] { created };
        }

        private static IEnumerable<JsonObject> NewMailContact(Call call)
        {
            var external = call.Identity("ExternalEmailAddress");
            var address = external.Substring(external.IndexOf(':') + 1);
            call.Parameters["PrimarySmtpAddress"] = address;
            var created = New(call, "mailContacts", true).Single();
            created["EmailAddresses"] = new JsonArray("SMTP:" + address);
            return new[] { created };
        }

        /// <summary>A recipient that can be a member or manager: a mail recipient, or a directory user by name, address or id.</summary>
        private static JsonObject Member(Call call, string identity)
        {
            return Recipients(call.Tenant).FirstOrDefault(r => !SoftDeleted(r) && Is(r, identity))
                ?? Users(call.Tenant).FirstOrDefault(u => Is(u, identity))
                ?? throw new CmdletError("Microsoft.Exchange.Configuration.Tasks.ManagementObjectNotFoundException",
                    "Couldn't find object \"" + identity + "\". Please make sure that it was spelled correctly or specify a different object.");
        }

        private static IEnumerable<JsonObject> Members(Call call, JsonObject group)
        {
            var candidates = Recipients(call.Tenant).Concat(Users(call.Tenant)).ToList();
            return (group["members"] as JsonArray ?? new JsonArray()).Select(id => candidates.FirstOrDefault(r => Is(r, (string)id))).Where(r => r != null);
        }

        private static IEnumerable<JsonObject> AddMember(Call call, JsonObject group)
        {
            var member = Member(call, call.Identity("Member"));
            var ids = group["members"] as JsonArray ?? new JsonArray();
            if (ids.Any(id => Is(member, (string)id)))
            {
                throw new CmdletError("Microsoft.Exchange.Management.Tasks.MemberAlreadyExistsException",
                    "The recipient \"" + call.Str("Member") + "\" is already a member of the group \"" + group["Name"] + "\".");
            }
            ids.Add((string)member["Guid"]);
            group["members"] = ids;
            return Enumerable.Empty<JsonObject>();
        }

        private static IEnumerable<JsonObject> RemoveMember(Call call, JsonObject group)
        {
            var member = Member(call, call.Identity("Member"));
            var ids = group["members"] as JsonArray ?? new JsonArray();
            var present = ids.FirstOrDefault(id => Is(member, (string)id));
            if (present == null)
            {
                throw new CmdletError("Microsoft.Exchange.Management.Tasks.MemberNotFoundException",
                    "The recipient \"" + call.Str("Member") + "\" isn't a member of the group \"" + group["Name"] + "\".");
            }
            ids.Remove(present);
            return Enumerable.Empty<JsonObject>();
        }

        private static IEnumerable<JsonObject> UpdateMembers(Call call)
        {
            var group = Find(call, "distributionGroups", call.Identity());
            var members = call.List("Members").Select(m => (JsonNode)(string)Member(call, m)["Guid"]).ToArray();
            group["members"] = new JsonArray(members);
            return Enumerable.Empty<JsonObject>();
        }

        private static IEnumerable<JsonObject> RemoveUnifiedGroup(Call call)
        {
            var identity = call.Identity();
            var group = call.Tenant["groups"].OfType<JsonObject>().FirstOrDefault(g => g["groupTypes"] is JsonArray t && t.Any(x => (string)x == "Unified")
                && new[] { "id", "mail", "mailNickname", "displayName" }.Any(k => string.Equals((string)g[k], identity, StringComparison.OrdinalIgnoreCase)))
                ?? throw CmdletError.NotFound(call, identity);
            call.Tenant["groups"].Remove(group);
            foreach (var mailbox in Mailboxes(call.Tenant).Where(m => (string)m["ExternalDirectoryObjectId"] == (string)group["id"]).ToList())
            {
                call.Tenant["mailboxes"].Remove(mailbox);
            }
            return Enumerable.Empty<JsonObject>();
        }

        // ---- what a mailbox holds ----

        private static IEnumerable<JsonObject> MailboxStatistics(Call call)
        {
            var identity = call.Identity();
            var mailbox = Mailboxes(call.Tenant).FirstOrDefault(m => (call.Switch("IncludeSoftDeletedRecipients") || !SoftDeleted(m)) && (Is(m, identity) || string.Equals((string)m["ExchangeGuid"], identity, StringComparison.OrdinalIgnoreCase)))
                ?? throw CmdletError.NotFound(call, identity);
            var archive = call.Switch("Archive");
            if (archive && (string)mailbox["ArchiveStatus"] != "Active")
            {
                throw new CmdletError("Microsoft.Exchange.Management.Tasks.RecipientTaskException", "The mailbox " + mailbox["Name"] + " doesn't have an archive.");
            }
            var statistics = Part(mailbox, archive ? "archiveStatistics" : "statistics", new JsonObject { ["ItemCount"] = 0, ["DeletedItemCount"] = 0, ["AssociatedItemCount"] = 0 });
            var answer = (JsonObject)statistics.DeepClone();
            answer["DisplayName"] = archive ? "In-Place Archive -" + mailbox["DisplayName"] : (string)mailbox["DisplayName"];
            answer["MailboxGuid"] = archive ? (string)mailbox["ArchiveGuid"] : (string)mailbox["ExchangeGuid"];
            answer["OwnerADGuid"] = (string)mailbox["Guid"];
            answer["ExternalDirectoryOrganizationId"] = call.Tenant.Id;
            answer["IsArchiveMailbox"] = archive;
            answer["MailboxTypeDetail"] = (string)mailbox["RecipientTypeDetails"];
            answer["TotalItemSize"] = Size((string)statistics["TotalItemSize"] ?? "0");
            answer["TotalDeletedItemSize"] = Size((string)statistics["TotalDeletedItemSize"] ?? "0");
            return new[] { answer };
        }

        private static JsonObject Cas(JsonObject mailbox)
        {
            var cas = Part(mailbox, "casMailbox", new JsonObject
            {
                ["OWAEnabled"] = true, ["ActiveSyncEnabled"] = true, ["PopEnabled"] = true, ["ImapEnabled"] = true, ["MAPIEnabled"] = true,
                ["EwsEnabled"] = true, ["OutlookMobileEnabled"] = true, ["UniversalOutlookEnabled"] = true, ["SmtpClientAuthenticationDisabled"] = null
            });
            foreach (var key in new[] { "Guid", "Name", "DisplayName", "PrimarySmtpAddress", "ExternalDirectoryObjectId", "DistinguishedName" })
            {
                cas[key] = mailbox[key]?.DeepClone();
            }
            return cas;
        }

        private static JsonObject AutoReply(JsonObject mailbox)
        {
            var reply = Part(mailbox, "autoReplyConfiguration", new JsonObject
            {
                ["AutoReplyState"] = "Disabled", ["ExternalAudience"] = "All", ["InternalMessage"] = "", ["ExternalMessage"] = "", ["DeclineEventsForScheduledOOF"] = false
            });
            reply["MailboxOwnerId"] = (string)mailbox["Name"];
            return reply;
        }

        private static JsonObject MessageConfiguration(JsonObject mailbox)
        {
            var configuration = Part(mailbox, "messageConfiguration", new JsonObject
            {
                ["SignatureText"] = "", ["SignatureHtml"] = "", ["AutoAddSignature"] = false, ["IsReplyAllTheDefaultResponse"] = true, ["DefaultFormat"] = "Html"
            });
            configuration["MailboxOwnerId"] = (string)mailbox["Name"];
            return configuration;
        }

        private static JsonObject AuditBypass(JsonObject mailbox)
        {
            var bypass = Part(mailbox, "auditBypass", new JsonObject { ["AuditBypassEnabled"] = false });
            bypass["Name"] = (string)mailbox["Name"];
            bypass["ObjectId"] = (string)mailbox["DistinguishedName"];
            return bypass;
        }

        private static IEnumerable<JsonObject> MobileDeviceStatistics(Call call)
        {
            if (call.Has("Mailbox"))
            {
                return Part(Mailbox(call, call.Str("Mailbox")), "mobileDevices");
            }
            var identity = call.Identity();
            var device = Mailboxes(call.Tenant).SelectMany(m => Part(m, "mobileDevices")).FirstOrDefault(d => Is(d, identity) || string.Equals((string)d["DeviceId"], identity, StringComparison.OrdinalIgnoreCase));
            return new[] { device ?? throw CmdletError.NotFound(call, identity) };
        }

        private static IEnumerable<JsonObject> GetInboxRule(Call call)
        {
            if (call.Has("Identity") && !call.Has("Mailbox") && !call.Str("Identity").Contains('\\'))
            {
                return Part(Mailbox(call, call.Str("Identity")), "inboxRules");
            }
            return call.Has("Identity") ? new[] { InboxRule(call) } : Part(Mailbox(call, call.Identity("Mailbox")), "inboxRules");
        }

        /// <summary>The inbox rule an identity names: "mailbox\rule" or a rule of the mailbox given, by name or rule identity.</summary>
        private static JsonObject InboxRule(Call call)
        {
            var identity = call.Identity();
            var mailbox = call.Str("Mailbox") ?? (identity.Contains('\\') ? identity.Split('\\')[0] : null);
            var rule = identity.Contains('\\') ? identity.Substring(identity.IndexOf('\\') + 1) : identity;
            var rules = mailbox != null ? Part(Mailbox(call, mailbox), "inboxRules") : Mailboxes(call.Tenant).SelectMany(m => Part(m, "inboxRules")).ToList();
            return rules.FirstOrDefault(r => Is(r, rule) || string.Equals(r["RuleIdentity"]?.ToString(), rule, StringComparison.OrdinalIgnoreCase) || Is(r, identity))
                ?? throw CmdletError.NotFound(call, identity);
        }

        private static IEnumerable<JsonObject> NewInboxRule(Call call)
        {
            var mailbox = Mailbox(call, call.Identity("Mailbox"));
            var rules = Part(mailbox, "inboxRules");
            var name = call.Identity("Name");
            if (rules.Any(r => Is(r, name)))
            {
                throw new CmdletError("Microsoft.Exchange.Management.StoreTasks.InboxRuleOperationException", "An Inbox rule with the name \"" + name + "\" already exists.");
            }
            var rule = Set(call, new JsonObject());
            var number = rules.Select(r => (long?)r["RuleIdentity"] ?? 0).DefaultIfEmpty(0).Max() + 1;
            rule["Name"] = name;
            rule["RuleIdentity"] = number;
            rule["Identity"] = mailbox["Name"] + "\\" + number;
            rule["MailboxOwnerId"] = (string)mailbox["Name"];
            rule["Enabled"] ??= true;
            rule["Priority"] ??= rules.Count + 1;
            ((JsonArray)mailbox["inboxRules"]).Add(rule);
            return new[] { rule };
        }

        private static JsonObject App(Call call)
        {
            var mailbox = call.Has("Mailbox") ? Mailbox(call, call.Str("Mailbox")) : null;
            var apps = mailbox != null ? Part(mailbox, "apps") : Mailboxes(call.Tenant).SelectMany(m => Part(m, "apps")).ToList();
            return apps.FirstOrDefault(a => Is(a, call.Identity()) || string.Equals((string)a["AppId"], call.Identity(), StringComparison.OrdinalIgnoreCase))
                ?? throw CmdletError.NotFound(call, call.Identity());
        }

        /// <summary>A mailbox folder that "mailbox:\Folder" names.</summary>
        private static JsonObject Folder(Call call)
        {
            var identity = call.Identity();
            var separator = identity.IndexOf(':');
            var mailbox = Mailbox(call, separator < 0 ? identity : identity.Substring(0, separator));
            var path = separator < 0 ? "\\" : identity.Substring(separator + 1);
            return Part(mailbox, "folders").FirstOrDefault(f => string.Equals(((string)f["FolderPath"])?.Replace('/', '\\'), path.TrimEnd('\\') is "" ? "\\" : path.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
                    || string.Equals((string)f["Name"], path.Trim('\\'), StringComparison.OrdinalIgnoreCase))
                ?? throw CmdletError.NotFound(call, identity);
        }

        // ---- permissions ----

        private static IEnumerable<JsonObject> Permissions(Call call, JsonObject owner, string key, string holder)
        {
            return Part(owner, key).Where(p => !call.Has(holder) || string.Equals((string)p[holder], Member(call, call.Str(holder))["Name"]?.ToString(), StringComparison.OrdinalIgnoreCase))
                .Select(p =>
                {
                    var answer = (JsonObject)p.DeepClone();
                    answer["Identity"] = (string)owner["Name"];
                    answer["IsValid"] = true;
                    return answer;
                }).ToList();
        }

        /// <summary>Gives the holder (User or Trustee, a recipient or user of the organization) the access rights named.</summary>
        private static IEnumerable<JsonObject> Grant(Call call, JsonObject owner, string key, string holder)
        {
            var who = (string)Member(call, call.Identity(holder))["Name"];
            var rights = call.List("AccessRights");
            var entry = Part(owner, key).FirstOrDefault(p => string.Equals((string)p[holder], who, StringComparison.OrdinalIgnoreCase));
            if (entry == null)
            {
                entry = new JsonObject { [holder] = who, ["AccessRights"] = new JsonArray(), ["IsInherited"] = false, ["Deny"] = false, ["AccessControlType"] = "Allow", ["InheritanceType"] = "All" };
                ((JsonArray)owner[key]).Add(entry);
            }
            var current = (JsonArray)entry["AccessRights"];
            foreach (var right in rights.Where(r => !current.Any(c => string.Equals((string)c, r, StringComparison.OrdinalIgnoreCase))))
            {
                current.Add(right);
            }
            var answer = (JsonObject)entry.DeepClone();
            answer["Identity"] = (string)owner["Name"];
            return new[] { answer };
        }

        private static IEnumerable<JsonObject> Revoke(Call call, JsonObject owner, string key, string holder)
        {
            var who = (string)Member(call, call.Identity(holder))["Name"];
            var rights = call.List("AccessRights");
            var entry = Part(owner, key).FirstOrDefault(p => string.Equals((string)p[holder], who, StringComparison.OrdinalIgnoreCase)
                && (rights.Count == 0 || ((JsonArray)p["AccessRights"]).Any(r => rights.Contains((string)r, StringComparer.OrdinalIgnoreCase))));
            if (entry == null)
            {
                throw new CmdletError("Microsoft.Exchange.Management.Tasks.RecipientTaskException",
                    "Can't remove the access control entry on the object \"" + owner["Name"] + "\" for account \"" + call.Str(holder) + "\" because the ACE isn't present on the object.");
            }
            var current = (JsonArray)entry["AccessRights"];
            foreach (var right in current.Where(r => rights.Count == 0 || rights.Contains((string)r, StringComparer.OrdinalIgnoreCase)).ToList())
            {
                current.Remove(right);
            }
            if (current.Count == 0)
            {
                ((JsonArray)owner[key]).Remove(entry);
            }
            return Enumerable.Empty<JsonObject>();
        }

        // ---- the organization and its audit ----

        private static JsonObject OrganizationConfig(Tenant tenant)
        {
            return Single(tenant, "organizationConfig", new JsonObject
            {
                ["Name"] = Initial(tenant), ["DisplayName"] = (string)tenant.Data["displayName"], ["Identity"] = Initial(tenant), ["IsDehydrated"] = false,
                ["Guid"] = tenant.Id, ["AuditDisabled"] = false
            });
        }

        private static JsonObject AuditConfig(Tenant tenant)
        {
            return Single(tenant, "adminAuditLogConfig", new JsonObject
            {
                ["Name"] = "Admin Audit Log Settings", ["Identity"] = "Admin Audit Log Settings", ["AdminAuditLogEnabled"] = true,
                ["UnifiedAuditLogIngestionEnabled"] = false, ["UnifiedAuditLogFirstOptInDate"] = null, ["AdminAuditLogAgeLimit"] = "90.00:00:00"
            });
        }

        private static IEnumerable<JsonObject> EnableOrganizationCustomization(Call call)
        {
            var organization = OrganizationConfig(call.Tenant);
            if ((bool?)organization["IsDehydrated"] != true)
            {
                throw new CmdletError("Microsoft.Exchange.Management.Tasks.InvalidOperationInDehydratedContextException",
                    "This operation is not required. Organization is already enabled for customization.");
            }
            organization["IsDehydrated"] = false;
            return Enumerable.Empty<JsonObject>();
        }

        private static IEnumerable<JsonObject> SetAdminAuditLogConfig(Call call)
        {
            if ((bool?)OrganizationConfig(call.Tenant)["IsDehydrated"] == true)
            {
                throw new CmdletError("Microsoft.Exchange.Management.Tasks.InvalidOperationInDehydratedContextException",
                    "The command you tried to run isn't currently allowed in your organization. To run this command, you first need to run the command: Enable-OrganizationCustomization.");
            }
            var config = AuditConfig(call.Tenant);
            Set(call, config);
            if (call.Switch("UnifiedAuditLogIngestionEnabled") && config["UnifiedAuditLogFirstOptInDate"] == null)
            {
                config["UnifiedAuditLogFirstOptInDate"] = DateTime.UtcNow.ToString("o");
            }
            return Enumerable.Empty<JsonObject>();
        }

        /// <summary>
        /// The organization's audit records of one record type created from StartDate to EndDate (UTC), oldest first, each
        /// with its place (ResultIndex) and the count of all records found (ResultCount); ResultSize caps the answer.
        /// </summary>
        private static IEnumerable<JsonObject> SearchUnifiedAuditLog(Call call)
        {
            var styles = System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal;
            var start = DateTime.Parse(call.Identity("StartDate"), System.Globalization.CultureInfo.InvariantCulture, styles);
            var end = DateTime.Parse(call.Identity("EndDate"), System.Globalization.CultureInfo.InvariantCulture, styles);
            var type = call.Str("RecordType");
            var found = call.Tenant["unifiedAuditLog"].OfType<JsonObject>().Where(r =>
            {
                var created = DateTime.Parse((string)r["CreationDate"], System.Globalization.CultureInfo.InvariantCulture, styles);
                return created >= start && created <= end && (type == null || string.Equals((string)r["RecordType"], type, StringComparison.OrdinalIgnoreCase));
            }).ToList();
            var size = int.TryParse(call.Str("ResultSize"), out var n) ? n : 100;
            return found.Take(size).Select((r, i) =>
            {
                var answer = (JsonObject)r.DeepClone();
                answer["ResultIndex"] = i + 1;
                answer["ResultCount"] = found.Count;
                return answer;
            }).ToList();
        }
    }
}
