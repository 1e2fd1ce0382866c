using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Zalmevan.Common.Utils;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Helper
{
    /// <summary>
    /// Turns the raw values of Windows security events (hex numbers, SIDs, "%%nnnn" message-table
    /// references, flag masks, SDDL) into the values the audit tables store. Blank and "-" values
    /// give null throughout. The message table starts with the Windows texts below and is extended
    /// from the spreadsheet in Initialize.
    /// </summary>
    public partial class ActiveDirectoryAuditValueTransformer
    {
        private static readonly Regex messageReference = new Regex(@"%%\d+", RegexOptions.Compiled);
        private static readonly Regex sidInList = new Regex(@"S-\d-\d+(-\d+)*", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        private static readonly ConcurrentDictionary<string, string> resolvedSids = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static readonly ConcurrentDictionary<string, string> messageTable = new ConcurrentDictionary<string, string>(new Dictionary<string, string>
        {
            { "%%1537", "DELETE" }, { "%%1538", "READ_CONTROL" }, { "%%1539", "WRITE_DAC" }, { "%%1540", "WRITE_OWNER" },
            { "%%1541", "SYNCHRONIZE" }, { "%%1542", "ACCESS_SYS_SEC" },
            { "%%1793", "<value not set>" }, { "%%1794", "<never>" },
            { "%%1801", "Granted by" }, { "%%1802", "Denied by" }, { "%%1803", "Denied by Integrity Policy check" },
            { "%%1804", "Granted by Ownership" }, { "%%1805", "Not granted" },
            { "%%1832", "Identification" }, { "%%1833", "Impersonation" }, { "%%1840", "Delegation" },
            { "%%1841", "Denied by Process Trust Label ACE" }, { "%%1842", "Yes" }, { "%%1843", "No" },
            { "%%1844", "System" }, { "%%1845", "Not Available" }, { "%%1846", "Default" },
            { "%%1847", "DisallowMmConfig" }, { "%%1848", "Off" }, { "%%1849", "Auto" },
            { "%%1936", "Type 1 is a full token with no privileges removed or groups disabled." },
            { "%%1937", "Type 2 is an elevated token with no privileges removed or groups disabled." },
            { "%%1938", "Type 3 is a limited token with administrative privileges removed and administrative groups disabled." },
            { "%%4416", "ReadData (or ListDirectory)" }, { "%%4417", "WriteData (or AddFile)" },
            { "%%4418", "AppendData (or AddSubdirectory or CreatePipeInstance)" }, { "%%4419", "ReadEA" },
            { "%%4420", "WriteEA" }, { "%%4421", "Execute/Traverse" }, { "%%4422", "DeleteChild" },
            { "%%4423", "ReadAttributes" }, { "%%4424", "WriteAttributes" },
            { "%%7680", "Create Child" }, { "%%7681", "Delete Child" }, { "%%7682", "List Contents" },
            { "%%7683", "Write Self" }, { "%%7684", "Read Property" }, { "%%7685", "Write Property" },
            { "%%7686", "Delete Tree" }, { "%%7687", "List Object" }, { "%%7688", "Control Access" },
            { "%%8448", "Success removed" }, { "%%8449", "Success added" }, { "%%8450", "Failure removed" },
            { "%%8451", "Failure added" },
            { "%%14674", "Value Added" }, { "%%14675", "Value Deleted" }, { "%%14676", "Active Directory Domain Services" },
        });

        /// <summary>
        /// SAM account-control bits in bit order; event 4738 names bit i "%%(2048+i)" when it is
        /// cleared and "%%(2080+i)" when it is set.
        /// </summary>
        private static readonly string[] samAccountControlBits =
        {
            "Account Disabled", "Home Directory Required", "Password Not Required", "Temp Duplicate Account",
            "Normal Account", "MNS Logon Account", "Interdomain Trust Account", "Workstation Trust Account",
            "Server Trust Account", "Don't Expire Password", "Account Locked", "Encrypted Text Password Allowed",
            "Smartcard Required", "Trusted For Delegation", "Not Delegated", "Use DES Key Only",
            "Don't Require Preauth", "Password Expired", "Trusted To Authenticate For Delegation",
            "Exclude Authorization Information", "Undefined UserAccountControl Bit 20",
            "Protect Kerberos Service Tickets with AES Keys"
        };

        private static readonly Dictionary<int, string> directoryAccountControlBits = new Dictionary<int, string>
        {
            { 0x2, "ACCOUNTDISABLE" }, { 0x8, "HOMEDIR_REQUIRED" }, { 0x10, "LOCKOUT" }, { 0x20, "PASSWD_NOTREQD" },
            { 0x40, "PASSWD_CANT_CHANGE" }, { 0x80, "ENCRYPTED_TEXT_PWD_ALLOWED" }, { 0x100, "TEMP_DUPLICATE_ACCOUNT" },
            { 0x200, "NORMAL_ACCOUNT" }, { 0x800, "INTERDOMAIN_TRUST_ACCOUNT" }, { 0x1000, "WORKSTATION_TRUST_ACCOUNT" },
            { 0x2000, "SERVER_TRUST_ACCOUNT" }, { 0x10000, "DONT_EXPIRE_PASSWORD" }, { 0x20000, "MNS_LOGON_ACCOUNT" },
            { 0x40000, "SMARTCARD_REQUIRED" }, { 0x80000, "TRUSTED_FOR_DELEGATION" }, { 0x100000, "NOT_DELEGATED" },
            { 0x200000, "USE_DES_KEY_ONLY" }, { 0x400000, "DONT_REQ_PREAUTH" }, { 0x800000, "PASSWORD_EXPIRED" },
            { 0x1000000, "TRUSTED_TO_AUTH_FOR_DELEGATION" }, { 0x4000000, "PARTIAL_SECRETS_ACCOUNT" }
        };

        private static readonly Dictionary<string, string> wellKnownSids = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "S-1-0-0", "NULL SID" }, { "S-1-1-0", "Everyone" }, { "S-1-2-0", "LOCAL" }, { "S-1-3-0", "CREATOR OWNER" },
            { "S-1-3-1", "CREATOR GROUP" }, { "S-1-5-2", "NT AUTHORITY\\NETWORK" }, { "S-1-5-4", "NT AUTHORITY\\INTERACTIVE" },
            { "S-1-5-6", "NT AUTHORITY\\SERVICE" }, { "S-1-5-7", "NT AUTHORITY\\ANONYMOUS LOGON" },
            { "S-1-5-9", "NT AUTHORITY\\ENTERPRISE DOMAIN CONTROLLERS" }, { "S-1-5-10", "NT AUTHORITY\\SELF" },
            { "S-1-5-11", "NT AUTHORITY\\Authenticated Users" }, { "S-1-5-18", "NT AUTHORITY\\SYSTEM" },
            { "S-1-5-19", "NT AUTHORITY\\LOCAL SERVICE" }, { "S-1-5-20", "NT AUTHORITY\\NETWORK SERVICE" },
            { "S-1-5-32-544", "BUILTIN\\Administrators" }, { "S-1-5-32-545", "BUILTIN\\Users" },
            { "S-1-5-32-546", "BUILTIN\\Guests" }, { "S-1-5-32-548", "BUILTIN\\Account Operators" },
            { "S-1-5-32-549", "BUILTIN\\Server Operators" }, { "S-1-5-32-550", "BUILTIN\\Print Operators" },
            { "S-1-5-32-551", "BUILTIN\\Backup Operators" }, { "S-1-5-32-554", "BUILTIN\\Pre-Windows 2000 Compatible Access" },
            { "S-1-5-32-555", "BUILTIN\\Remote Desktop Users" }
        };

        private static readonly Dictionary<string, string> logonStatus = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "0x00000000", "Success" },
            { "0xC000005E", "There are currently no logon servers available to service the logon request." },
            { "0xC0000064", "User logon with misspelled or bad user account" },
            { "0xC000006A", "User logon with misspelled or bad password" },
            { "0xC000006C", "Password policy not met" },
            { "0xC000006D", "The cause is either a bad username or authentication information" },
            { "0xC000006E", "Account restriction" },
            { "0xC000006F", "User logon outside authorized hours" },
            { "0xC0000070", "User logon from unauthorized workstation" },
            { "0xC0000071", "User logon with expired password" },
            { "0xC0000072", "User logon to account disabled by administrator" },
            { "0xC00000DC", "The server was in the wrong state to perform the operation" },
            { "0xC0000133", "Clocks between DC and other computer too far out of sync" },
            { "0xC000015B", "The user has not been granted the requested logon type at this machine" },
            { "0xC000018C", "The trust relationship between the primary domain and the trusted domain failed" },
            { "0xC0000192", "The Netlogon service was not started" },
            { "0xC0000193", "User logon with expired account" },
            { "0xC0000224", "User is required to change password at next logon" },
            { "0xC0000225", "Evidently a bug in Windows and not a risk" },
            { "0xC0000234", "User logon with account locked" },
            { "0xC00002EE", "An error occurred during logon" },
            { "0xC0000413", "The machine you are logging on to is protected by an authentication firewall" }
        };

        private static readonly Dictionary<int, string[]> kerberosResultCodes = new Dictionary<int, string[]>
        {
            { 0x0, new[] { "KDC_ERR_NONE", "No error." } },
            { 0x6, new[] { "KDC_ERR_C_PRINCIPAL_UNKNOWN", "The user name does not exist in the directory." } },
            { 0x7, new[] { "KDC_ERR_S_PRINCIPAL_UNKNOWN", "The server name was not found in the directory." } },
            { 0xC, new[] { "KDC_ERR_POLICY", "A logon restriction, such as workstation or logon hours, applies to the account." } },
            { 0xE, new[] { "KDC_ERR_ETYPE_NOTSUPP", "The KDC or the client does not support the requested encryption type." } },
            { 0x12, new[] { "KDC_ERR_CLIENT_REVOKED", "The account is disabled, expired or locked out." } },
            { 0x17, new[] { "KDC_ERR_KEY_EXPIRED", "The user's password has expired." } },
            { 0x18, new[] { "KDC_ERR_PREAUTH_FAILED", "The wrong password was given." } },
            { 0x1B, new[] { "KDC_ERR_MUST_USE_USER2USER", "The server principal can only accept user-to-user tickets." } },
            { 0x20, new[] { "KRB_AP_ERR_TKT_EXPIRED", "The ticket has expired." } },
            { 0x25, new[] { "KRB_AP_ERR_SKEW", "The clocks of the client and the KDC differ too much." } },
            { 0x44, new[] { "KDC_ERR_WRONG_REALM", "The request was sent to the wrong realm." } }
        };

        private static readonly Dictionary<int, string> kerberosEncryptionTypes = new Dictionary<int, string>
        {
            { 0x1, "DES-CBC-CRC" }, { 0x3, "DES-CBC-MD5" }, { 0x11, "AES128-CTS-HMAC-SHA1-96" },
            { 0x12, "AES256-CTS-HMAC-SHA1-96" }, { 0x17, "RC4-HMAC" }, { 0x18, "RC4-HMAC-EXP" }
        };

        private static readonly Dictionary<int, string> kerberosPreAuthenticationTypes = new Dictionary<int, string>
        {
            { 0, "Logon without Pre-Authentication" }, { 2, "PA-ENC-TIMESTAMP" }, { 11, "PA-ETYPE-INFO" },
            { 15, "PA-PK-AS-REP_OLD" }, { 16, "PA-PK-AS-REQ" }, { 17, "PA-PK-AS-REP" }, { 19, "PA-ETYPE-INFO2" },
            { 20, "PA-SVR-REFERRAL-INFO" }, { 138, "PA-ENCRYPTED-CHALLENGE" }
        };

        /// <summary>
        /// Ticket option names by bit, where bit 0 is the most significant bit of the 32-bit value.
        /// </summary>
        private static readonly Dictionary<int, string> kerberosTicketOptions = new Dictionary<int, string>
        {
            { 0, "Reserved" }, { 1, "Forwardable" }, { 2, "Forwarded" }, { 3, "Proxiable" }, { 4, "Proxy" },
            { 5, "Allow-postdate" }, { 6, "Postdated" }, { 7, "Invalid" }, { 8, "Renewable" }, { 9, "Initial" },
            { 10, "Pre-authent" }, { 11, "Opt-hardware-auth" }, { 12, "Transited-policy-checked" },
            { 13, "Ok-as-delegate" }, { 14, "Request-anonymous" }, { 15, "Name-canonicalize" },
            { 26, "Disable-transited-check" }, { 27, "Renewable-ok" }, { 28, "Enc-tkt-in-skey" }, { 30, "Renew" },
            { 31, "Validate" }
        };

        private static readonly Dictionary<int, string> logonTypes = new Dictionary<int, string>
        {
            { 2, "Interactive" }, { 3, "Network" }, { 4, "Batch" }, { 5, "Service" }, { 7, "Unlock" },
            { 8, "NetworkCleartext" }, { 9, "NewCredentials" }, { 10, "RemoteInteractive" },
            { 11, "CachedInteractive" }, { 12, "CachedRemoteInteractive" }, { 13, "CachedUnlock" }
        };

        private static readonly Dictionary<string, string> userRights = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "SeNetworkLogonRight", "Access this computer from the network" },
            { "SeInteractiveLogonRight", "Allow log on locally" },
            { "SeRemoteInteractiveLogonRight", "Allow log on through Remote Desktop Services" },
            { "SeBatchLogonRight", "Log on as a batch job" },
            { "SeServiceLogonRight", "Log on as a service" },
            { "SeDenyNetworkLogonRight", "Deny access to this computer from the network" },
            { "SeDenyInteractiveLogonRight", "Deny log on locally" },
            { "SeDenyRemoteInteractiveLogonRight", "Deny log on through Remote Desktop Services" },
            { "SeDenyBatchLogonRight", "Deny log on as a batch job" },
            { "SeDenyServiceLogonRight", "Deny log on as a service" }
        };

        private static readonly Dictionary<int, string> mandatoryLevels = new Dictionary<int, string>
        {
            { 0, "Untrusted" }, { 4096, "Low" }, { 8192, "Medium" }, { 8448, "Medium Plus" }, { 12288, "High" },
            { 16384, "System" }, { 20480, "Protected Process" }
        };

        private static readonly Dictionary<string, string> attributeSyntaxes = new Dictionary<string, string>
        {
            { "2.5.5.1", "Object(DS-DN)" }, { "2.5.5.2", "String(Object-Identifier)" }, { "2.5.5.3", "String(Case Sensitive)" },
            { "2.5.5.4", "String(Teletex)" }, { "2.5.5.5", "String(IA5)" }, { "2.5.5.6", "String(Numeric)" },
            { "2.5.5.7", "Object(DN-Binary)" }, { "2.5.5.8", "Boolean" }, { "2.5.5.9", "Integer" },
            { "2.5.5.10", "String(Octet)" }, { "2.5.5.11", "String(Generalized-Time)" }, { "2.5.5.12", "String(Unicode)" },
            { "2.5.5.13", "Object(Presentation-Address)" }, { "2.5.5.14", "Object(DN-String)" },
            { "2.5.5.15", "String(NT-Sec-Desc)" }, { "2.5.5.16", "LargeInteger" }, { "2.5.5.17", "String(Sid)" }
        };

        private static readonly Dictionary<int, string> domainBehaviorVersions = new Dictionary<int, string>
        {
            { 0, "Windows 2000" }, { 1, "Windows Server 2003 Interim" }, { 2, "Windows Server 2003" },
            { 3, "Windows Server 2008" }, { 4, "Windows Server 2008 R2" }, { 5, "Windows Server 2012" },
            { 6, "Windows Server 2012 R2" }, { 7, "Windows Server 2016" }, { 10, "Windows Server 2025" }
        };

        private static readonly Dictionary<int, string> passwordProperties = new Dictionary<int, string>
        {
            { 0x1, "DOMAIN_PASSWORD_COMPLEX" }, { 0x2, "DOMAIN_PASSWORD_NO_ANON_CHANGE" },
            { 0x4, "DOMAIN_PASSWORD_NO_CLEAR_CHANGE" }, { 0x8, "DOMAIN_LOCKOUT_ADMINS" },
            { 0x10, "DOMAIN_PASSWORD_STORE_CLEARTEXT" }, { 0x20, "DOMAIN_REFUSE_PASSWORD_CHANGE" }
        };

        /// <summary>
        /// Adds the account-control texts of event 4738: bit 0 reads "Account Enabled" or
        /// "Account Disabled", bit 10 "Account Unlocked" or "Account Locked", and every other bit
        /// "'name' - Disabled" or "'name' - Enabled".
        /// </summary>
        static ActiveDirectoryAuditValueTransformer()
        {
            for (int bit = 0; bit < samAccountControlBits.Length; bit++)
            {
                string name = samAccountControlBits[bit];
                messageTable.TryAdd("%%" + (2048 + bit), bit == 0 ? "Account Enabled" : bit == 10 ? "Account Unlocked" : $"'{name}' - Disabled");
                messageTable.TryAdd("%%" + (2080 + bit), bit == 10 ? "Account Locked" : bit == 0 ? name : $"'{name}' - Enabled");
            }
        }

        private static bool IsEmpty(string value)
        {
            return string.IsNullOrWhiteSpace(value) || value.Trim() == "-";
        }

        public static SecureString GetSecurePassword(string password)
        {
            var secure = new SecureString();
            foreach (char c in password ?? string.Empty)
                secure.AppendChar(c);
            secure.MakeReadOnly();
            return secure;
        }

        /// <summary>
        /// "0x3e7" and "3e7" both give 999; a value that is not hex gives null.
        /// </summary>
        public static long? HexToLong(string source, object obj = null)
        {
            if (IsEmpty(source)) return null;
            string hex = source.Trim();
            if (hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) hex = hex.Substring(2);
            return long.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long value) ? value : null;
        }

        /// <summary>
        /// Reads the value as 32 bits, so a status such as "0xC000006A" gives a negative number.
        /// </summary>
        public static int? HexToInt(string source, object obj = null)
        {
            if (IsEmpty(source)) return null;
            string hex = source.Trim();
            if (hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) hex = hex.Substring(2);
            return uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint value) ? unchecked((int)value) : null;
        }

        public static int? StringToInt(string source)
        {
            if (IsEmpty(source)) return null;
            return int.TryParse(source.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : null;
        }

        public static string Keywords(long? keywords)
        {
            if (keywords == null) return null;
            if ((keywords.Value & 0x0020000000000000) != 0) return "Audit Success";
            if ((keywords.Value & 0x0010000000000000) != 0) return "Audit Failure";
            return null;
        }

        /// <summary>
        /// Looks up one message-table reference; other text is returned as it is, and an unknown
        /// reference stays in its "%%nnnn" form.
        /// </summary>
        public static string MessageTable_Transformer(string source)
        {
            if (IsEmpty(source)) return null;
            string value = source.Trim();
            if (!value.StartsWith("%%")) return value;
            return messageTable.TryGetValue(value, out string text) ? text : value;
        }

        /// <summary>
        /// Replaces every "%%nnnn" reference inside the text and collapses the tabs and line
        /// breaks of the event into single spaces.
        /// </summary>
        private static string ReplaceMessageReferences(string source)
        {
            string replaced = messageReference.Replace(source, m => messageTable.TryGetValue(m.Value, out string text) ? text : m.Value);
            return Regex.Replace(replaced, @"\s+", " ").Trim();
        }

        private static string JoinMessageReferences(string source)
        {
            if (IsEmpty(source)) return null;
            var items = messageReference.Matches(source).Select(m => MessageTable_Transformer(m.Value)).ToList();
            return items.Count > 0 ? string.Join(", ", items) : source.Trim();
        }

        public static string AccessListTransformer(string source) => JoinMessageReferences(source);

        public static string AuditPolicyChangesTransformer(string source) => JoinMessageReferences(source);

        public static string UserAccountControlTransformer(string source) => JoinMessageReferences(source);

        public static string AccessReasonTransformer(string source)
        {
            if (IsEmpty(source)) return null;
            return ReplaceMessageReferences(source);
        }

        public static string LogonHoursTransformer(string source)
        {
            if (IsEmpty(source)) return null;
            return ReplaceMessageReferences(source);
        }

        /// <summary>
        /// A message-table reference such as "%%1794" gives its text ("&lt;never&gt;"); a date is
        /// written as "yyyy-MM-dd HH:mm:ss"; anything else is kept.
        /// </summary>
        public static string DateTimeOrMessageTable(string source, string fieldName)
        {
            if (IsEmpty(source)) return null;
            string value = source.Trim();
            if (value.StartsWith("%%")) return MessageTable_Transformer(value);
            if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date))
                return date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            Log.Enabled($"{fieldName}: value '{value}' is neither a date nor a message reference");
            return value;
        }

        public static string StatusTransformer(string status)
        {
            if (IsEmpty(status)) return null;
            return logonStatus.TryGetValue(status.Trim(), out string text) ? text : null;
        }

        public static string LockoutReason(int logonType)
        {
            return logonTypes.TryGetValue(logonType, out string name) ? name : logonType.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Names the flags of a bit mask, joined with ", "; a value that is no number is kept.
        /// </summary>
        private static string FlagNames(long? mask, Dictionary<int, string> names, string source)
        {
            if (mask == null) return IsEmpty(source) ? null : source.Trim();
            var set = names.Where(n => (mask.Value & n.Key) != 0).Select(n => n.Value).ToList();
            return set.Count > 0 ? string.Join(", ", set) : null;
        }

        private static long? ParseNumber(string source)
        {
            if (IsEmpty(source)) return null;
            string value = source.Trim();
            if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) return HexToLong(value);
            return long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long number) ? number : null;
        }

        public static string ServiceType(string source)
        {
            var names = new Dictionary<int, string>
            {
                { 0x1, "Kernel Driver" }, { 0x2, "File System Driver" }, { 0x10, "Own Process" },
                { 0x20, "Share Process" }, { 0x100, "Interactive" }
            };
            return FlagNames(ParseNumber(source), names, source);
        }

        public static string StartType(int? startType)
        {
            var names = new[] { "Boot Start", "System Start", "Auto Start", "Demand Start", "Disabled" };
            if (startType == null) return null;
            return startType >= 0 && startType < names.Length ? names[startType.Value] : startType.Value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The privilege list comes one name per line; it is stored comma separated.
        /// </summary>
        public static string PrivilegesTransformer(string source)
        {
            if (IsEmpty(source)) return null;
            return string.Join(", ", source.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
        }

        public static string AccessRight(string source, object obj = null)
        {
            if (IsEmpty(source)) return null;
            var rights = source.Split(new[] { ' ', '\t', '\r', '\n', ',' }, StringSplitOptions.RemoveEmptyEntries);
            return string.Join(", ", rights.Select(r => userRights.TryGetValue(r, out string name) ? name : r));
        }

        public static string TrustedForestEntryType(int? entryType, object obj = null)
        {
            var names = new[] { "Top Level Name", "Top Level Name Exclusion", "Domain Info" };
            if (entryType == null) return null;
            return entryType >= 0 && entryType < names.Length ? names[entryType.Value] : entryType.Value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The flag bits mean different things for a top level name (entry type 0 or 1) and for
        /// domain info (entry type 2), so the record's EntryType is read to pick the names.
        /// </summary>
        public static string TrustedForestEntryFlags(int? flags, object obj)
        {
            if (flags == null) return null;
            long? entryType = ParseNumber(obj?.GetType().GetProperty("EntryType")?.GetValue(obj)?.ToString());
            var names = entryType == 2
                ? new Dictionary<int, string> { { 0x1, "SID disabled by admin" }, { 0x2, "SID disabled by conflict" }, { 0x4, "NetBIOS name disabled by admin" }, { 0x8, "NetBIOS name disabled by conflict" } }
                : new Dictionary<int, string> { { 0x1, "Disabled (new)" }, { 0x2, "Disabled by admin" }, { 0x4, "Disabled by conflict" } };
            return FlagNames(flags, names, null);
        }

        /// <summary>
        /// Durations of the domain policy come as negative counts of 100 ns; they are written as
        /// days, hours, minutes and seconds. Message references and other text are resolved or
        /// kept.
        /// </summary>
        public static string DurationTransformer(string source)
        {
            if (IsEmpty(source)) return null;
            string value = source.Trim();
            if (value.StartsWith("%%")) return MessageTable_Transformer(value);
            if (!long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long ticks)) return value;
            if (ticks == long.MinValue) return MessageTable_Transformer("%%1794");
            var span = TimeSpan.FromTicks(Math.Abs(ticks));
            return $"{(int)span.TotalDays} days {span.Hours} hours {span.Minutes} minutes {span.Seconds} seconds";
        }

        public static string PasswordProperties(string source) => FlagNames(ParseNumber(source), passwordProperties, source);

        public static string DomainBehaviorVersion(string source)
        {
            long? value = ParseNumber(source);
            if (value == null) return IsEmpty(source) ? null : MessageTable_Transformer(source);
            return domainBehaviorVersions.TryGetValue((int)value.Value, out string name) ? name : source.Trim();
        }

        public static string SyntaxOID(string source)
        {
            if (IsEmpty(source)) return null;
            return attributeSyntaxes.TryGetValue(source.Trim(), out string name) ? name : source.Trim();
        }

        /// <summary>
        /// Names the account-control bits that differ between the old and new value, e.g. old
        /// "0x15" and new "0x14" give "Account Enabled".
        /// </summary>
        public static string UacTransformer(string oldValue, string newValue)
        {
            long? oldMask = HexToLong(oldValue);
            long? newMask = HexToLong(newValue);
            if (newMask == null) return null;
            long changed = (oldMask ?? 0) ^ newMask.Value;
            var changes = new List<string>();
            for (int bit = 0; bit < samAccountControlBits.Length; bit++)
            {
                if ((changed & (1L << bit)) == 0) continue;
                bool set = (newMask.Value & (1L << bit)) != 0;
                changes.Add(MessageTable_Transformer("%%" + ((set ? 2080 : 2048) + bit)));
            }
            return changes.Count > 0 ? string.Join(", ", changes) : null;
        }

        /// <summary>
        /// Values of a directory-service change: account control and group type masks are named,
        /// FILETIME attributes become dates, and other values are kept.
        /// </summary>
        public static string DSChangesAttributesTransformer(string attributeName, string value)
        {
            if (IsEmpty(value)) return null;
            switch (attributeName?.ToLowerInvariant())
            {
                case "useraccountcontrol":
                    return FlagNames(ParseNumber(value), directoryAccountControlBits, value);
                case "grouptype":
                    long? groupType = ParseNumber(value);
                    if (groupType == null) return value;
                    var scope = (groupType.Value & 0x2) != 0 ? "Global" : (groupType.Value & 0x4) != 0 ? "Domain Local" : (groupType.Value & 0x8) != 0 ? "Universal" : "Builtin Local";
                    return ((groupType.Value & 0x80000000) != 0 ? "Security" : "Distribution") + " " + scope;
                case "pwdlastset":
                case "accountexpires":
                case "lastlogontimestamp":
                case "lockouttime":
                    long? fileTime = ParseNumber(value);
                    if (fileTime == null) return value;
                    if (fileTime <= 0 || fileTime == long.MaxValue) return MessageTable_Transformer("%%1794");
                    return DateTime.FromFileTimeUtc(fileTime.Value).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                default:
                    return value;
            }
        }

        /// <summary>
        /// Group type and scope for the group management events, e.g. 4728 gives Security and
        /// Global; other events give an empty list.
        /// </summary>
        public static List<string> Group_Type(int eventId)
        {
            if (eventId is >= 4727 and <= 4730 || eventId == 4737) return new List<string> { "Security", "Global" };
            if (eventId is >= 4731 and <= 4735) return new List<string> { "Security", "Local" };
            if (eventId is >= 4754 and <= 4758) return new List<string> { "Security", "Universal" };
            if (eventId is >= 4744 and <= 4748) return new List<string> { "Distribution", "Local" };
            if (eventId is >= 4749 and <= 4753) return new List<string> { "Distribution", "Global" };
            if (eventId is >= 4759 and <= 4763) return new List<string> { "Distribution", "Universal" };
            return new List<string>();
        }

        /// <summary>
        /// "Security Enabled Global Group Changed to Security Enabled Universal Group." gives the
        /// two group types; text without " changed to " gives itself and null.
        /// </summary>
        public static List<string> SplitGroupTypeChange(string source)
        {
            string value = MessageTable_Transformer(source)?.TrimEnd('.');
            if (value == null) return new List<string> { null, null };
            int index = value.IndexOf(" changed to ", StringComparison.OrdinalIgnoreCase);
            if (index < 0) return new List<string> { value, null };
            return new List<string> { value.Substring(0, index), value.Substring(index + " changed to ".Length).Trim() };
        }

        /// <summary>
        /// Splits a distinguished name into the object's name and its canonical path, e.g.
        /// "CN=Ann,OU=Sales,DC=corp,DC=com" gives "Ann" and "corp.com/Sales"; a value that is no
        /// distinguished name gives null.
        /// </summary>
        public static string[] SplitObjectDN(string memberOrGroupDN)
        {
            if (IsEmpty(memberOrGroupDN) || !memberOrGroupDN.Contains('=')) return null;
            var parts = Regex.Split(memberOrGroupDN.Trim(), @"(?<!\\),").Where(p => p.Contains('=')).ToList();
            if (parts.Count == 0) return null;
            string name = parts[0].Substring(parts[0].IndexOf('=') + 1).Replace("\\,", ",");
            var domain = parts.Where(p => p.StartsWith("DC=", StringComparison.OrdinalIgnoreCase)).Select(p => p.Substring(3));
            var containers = parts.Skip(1).Where(p => !p.StartsWith("DC=", StringComparison.OrdinalIgnoreCase)).Select(p => p.Substring(p.IndexOf('=') + 1).Replace("\\,", ",")).Reverse();
            string path = string.Join("/", new[] { string.Join(".", domain) }.Concat(containers).Where(p => p.Length > 0));
            return new[] { name, path };
        }

        /// <summary>
        /// "S-1-16-12288" gives the label "Mandatory Label\High Mandatory Level", the level 12288
        /// and the level name "High"; anything else gives null.
        /// </summary>
        public static List<dynamic> MandatoryLabelTransformer(string source)
        {
            if (IsEmpty(source)) return null;
            string value = source.Trim();
            if (!value.StartsWith("S-1-16-", StringComparison.OrdinalIgnoreCase) || !long.TryParse(value.Substring(7), out long level)) return null;
            string name = mandatoryLevels.TryGetValue((int)level, out string levelName) ? levelName : level.ToString(CultureInfo.InvariantCulture);
            return new List<dynamic> { $"Mandatory Label\\{name} Mandatory Level", level, name };
        }

        public static Dictionary<string, string> TGTResultCode(string status)
        {
            int? code = HexToInt(status);
            if (code == null || !kerberosResultCodes.TryGetValue(code.Value, out string[] result)) return null;
            return new Dictionary<string, string> { { "Status", result[0] }, { "Possible Causes", result[1] } };
        }

        public static string KerberosTicketOptions(string source)
        {
            int? options = HexToInt(source);
            if (options == null) return null;
            uint mask = unchecked((uint)options.Value);
            var names = kerberosTicketOptions.Where(o => (mask & (1u << (31 - o.Key))) != 0).Select(o => o.Value).ToList();
            return names.Count > 0 ? string.Join(", ", names) : null;
        }

        public static string KerberosEncryptionTypes(string source)
        {
            int? type = HexToInt(source);
            if (type == null) return null;
            if (type == -1) return "Failure";
            return kerberosEncryptionTypes.TryGetValue(type.Value, out string name) ? name : source.Trim();
        }

        public static string KerberosSessionKeyEncryptionTypes(string source) => KerberosEncryptionTypes(source);

        public static string KerberosPreAuthenticationTypes(string source)
        {
            int? type = StringToInt(source);
            if (type == null) return IsEmpty(source) ? null : source.Trim();
            return kerberosPreAuthenticationTypes.TryGetValue(type.Value, out string name) ? name : source.Trim();
        }

        /// <summary>
        /// The advertised types come one per line; they are stored comma separated.
        /// </summary>
        public static string TransformClientAdvertizedEncryptionTypes(string source)
        {
            if (IsEmpty(source)) return null;
            var types = source.Split(new[] { '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries).Select(t => t.Trim()).Where(t => t.Length > 0);
            return string.Join(", ", types);
        }

        /// <summary>
        /// Resolves one SID to "DOMAIN\name": well-known SIDs from the table, others through the
        /// system's account lookup. A SID that cannot be resolved is returned as it is.
        /// </summary>
        public static string SIDTransformerHelper(string sid, object obj)
        {
            if (IsEmpty(sid)) return null;
            string value = sid.Trim();
            if (wellKnownSids.TryGetValue(value, out string name)) return name;
            return resolvedSids.GetOrAdd(value, key =>
            {
                try
                {
                    return new SecurityIdentifier(key).Translate(typeof(NTAccount)).Value;
                }
                catch (Exception ex)
                {
                    Log.Enabled($"SID {key} not resolved: {ex.Message}");
                    return key;
                }
            });
        }

        /// <summary>
        /// A single SID gives its account name; a list such as "%{S-1-5-32-544} %{S-1-5-11}" gives
        /// the names joined with ", ".
        /// </summary>
        public static string SecurityIdentifierTransformer(string TargetSid, object obj = null)
        {
            if (IsEmpty(TargetSid)) return null;
            var sids = sidInList.Matches(TargetSid).Select(m => m.Value).ToList();
            if (sids.Count == 0) return TargetSid.Trim();
            return string.Join(", ", sids.Select(s => SIDTransformerHelper(s, obj)));
        }

        /// <summary>
        /// Computer accounts are the ones whose resolved name ends in '$'.
        /// </summary>
        public static bool isADComputerObject(string sid)
        {
            if (IsEmpty(sid)) return false;
            string name = SIDTransformerHelper(sid, null);
            return name != null && !name.Equals(sid.Trim(), StringComparison.OrdinalIgnoreCase) && name.EndsWith("$");
        }

        /// <summary>
        /// "Computer" or "User" for a SID that resolves, by the '$' of computer accounts; null for
        /// one that does not.
        /// </summary>
        public static string GetObjectClassFromSid(string sid)
        {
            if (IsEmpty(sid)) return null;
            string name = SIDTransformerHelper(sid, null);
            if (name == null || name.Equals(sid.Trim(), StringComparison.OrdinalIgnoreCase)) return null;
            return name.EndsWith("$") ? "Computer" : "User";
        }

        /// <summary>
        /// Gives the user name in "DOMAIN\user" form and the domain. System and service accounts,
        /// names already qualified and user principal names are kept, with the domain taken from
        /// them.
        /// </summary>
        public static (string, string) UserNameTransformer(string userName, string domainName, bool isSystemOrServiceEvent)
        {
            if (IsEmpty(userName)) return (null, IsEmpty(domainName) ? null : domainName.Trim());
            string user = userName.Trim();
            string domain = IsEmpty(domainName) ? null : domainName.Trim();
            if (user.Contains('\\'))
                return (user, user.Substring(0, user.IndexOf('\\')));
            if (user.Contains('@'))
                return (user, domain ?? user.Substring(user.IndexOf('@') + 1));
            if (isSystemOrServiceEvent || domain == null)
                return (user, domain);
            return (domain + "\\" + user, domain);
        }

        private static List<Dictionary<string, string>> AceList(RawAcl acl)
        {
            var aces = new List<Dictionary<string, string>>();
            if (acl == null) return aces;
            foreach (GenericAce ace in acl)
            {
                var entry = new Dictionary<string, string> { { "AceType", ace.AceType.ToString() }, { "AceFlags", ace.AceFlags.ToString() } };
                if (ace is KnownAce known)
                {
                    entry["Trustee"] = SIDTransformerHelper(known.SecurityIdentifier.Value, null);
                    entry["AccessMask"] = "0x" + known.AccessMask.ToString("X", CultureInfo.InvariantCulture);
                }
                if (ace is ObjectAce objectAce && objectAce.ObjectAceFlags.HasFlag(ObjectAceFlags.ObjectAceTypePresent))
                    entry["ObjectType"] = objectAce.ObjectAceType.ToString();
                aces.Add(entry);
            }
            return aces;
        }

        private static string AceText(Dictionary<string, string> ace)
        {
            return string.Join(" ", ace.Select(kv => kv.Key + "=" + kv.Value));
        }

        /// <summary>
        /// Writes a security descriptor as its owner, group and the entries of its access lists;
        /// a string that is not SDDL is kept.
        /// </summary>
        public static string SddlTransformer(string sddl)
        {
            if (IsEmpty(sddl)) return null;
            try
            {
                var descriptor = new RawSecurityDescriptor(sddl.Trim());
                var lines = new List<string>();
                if (descriptor.Owner != null) lines.Add("Owner: " + SIDTransformerHelper(descriptor.Owner.Value, null));
                if (descriptor.Group != null) lines.Add("Group: " + SIDTransformerHelper(descriptor.Group.Value, null));
                lines.AddRange(AceList(descriptor.DiscretionaryAcl).Select(a => "DACL: " + AceText(a)));
                lines.AddRange(AceList(descriptor.SystemAcl).Select(a => "SACL: " + AceText(a)));
                return string.Join("; ", lines);
            }
            catch (Exception ex)
            {
                Log.Enabled($"Not a security descriptor: {ex.Message}");
                return sddl.Trim();
            }
        }

        /// <summary>
        /// Compares two security descriptors: whether the system and access lists changed, the
        /// kind of change (as UserAccountManagement.AclOperations: 0 removed, 1 added, 2 modified,
        /// 3 no changes), and the entries found only in the old and only in the new one.
        /// </summary>
        public static Dictionary<string, dynamic> SddlTransformer2(string oldSddl, string newSddl)
        {
            try
            {
                var newDescriptor = new RawSecurityDescriptor(newSddl.Trim());
                var oldDescriptor = IsEmpty(oldSddl) ? null : new RawSecurityDescriptor(oldSddl.Trim());
                var oldDacl = AceList(oldDescriptor?.DiscretionaryAcl);
                var newDacl = AceList(newDescriptor.DiscretionaryAcl);
                var oldSacl = AceList(oldDescriptor?.SystemAcl).Select(AceText).ToList();
                var newSacl = AceList(newDescriptor.SystemAcl).Select(AceText).ToList();

                var removed = oldDacl.Where(o => !newDacl.Any(n => AceText(n) == AceText(o))).ToList();
                var added = newDacl.Where(n => !oldDacl.Any(o => AceText(o) == AceText(n))).ToList();
                int operation = removed.Count > 0 && added.Count > 0 ? 2 : added.Count > 0 ? 1 : removed.Count > 0 ? 0 : 3;

                return new Dictionary<string, dynamic>
                {
                    { "IsSaclModified", !oldSacl.SequenceEqual(newSacl) },
                    { "IsDaclModified", removed.Count > 0 || added.Count > 0 },
                    { "AclOperation", operation },
                    { "OldAcl", removed },
                    { "NewAcl", added }
                };
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return null;
            }
        }
    }
}
