// Part of the in-process stand-in for an Active Directory domain controller (see DomainDirectory.cs): the controller's
// Security event log. The controller writes into it the events of Microsoft-Windows-Security-Auditing that a domain
// controller with the default domain controllers' audit policy writes for what it does, with Windows' field names: for
// each bind the credential validation (4776) and the network logon (4624, or 4625 with its status and substatus), a
// lockout (4740), and for the writes to a user account 4720 created, 4722 enabled, 4723/4724 password change/reset,
// 4725 disabled, 4726 deleted, 4738 changed and 4767 unlocked, each naming the acting account (Subject*) and the
// account acted on (Target*). The log has a bounded size and overwrites its oldest events, as Windows' default does; it
// is kept with the directory in its state file. The event log stand-in (stubs/System.Diagnostics.Eventing.Reader)
// reads it in Windows' event XML.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace System.DirectoryServices
{
    /// <summary>One event of the log: what Windows keeps of an audit event (its System fields and named EventData).</summary>
    internal class LoggedEvent
    {
        public long RecordId;
        public int EventId;
        public int Version;
        public int Task;
        public bool Failure;
        public DateTime Time;
        public string Computer;
        public int ThreadId;
        public List<string[]> Data = new List<string[]>();

        public static readonly XNamespace Ns = "http://schemas.microsoft.com/win/2004/08/events/event";

        /// <summary>The event as Windows renders it (EvtRenderEventXml).</summary>
        public XElement Xml() =>
            new XElement(Ns + "Event",
                new XElement(Ns + "System",
                    new XElement(Ns + "Provider", new XAttribute("Name", SecurityLog.Provider), new XAttribute("Guid", SecurityLog.ProviderGuid.ToString("B"))),
                    new XElement(Ns + "EventID", EventId),
                    new XElement(Ns + "Version", Version),
                    new XElement(Ns + "Level", 0),
                    new XElement(Ns + "Task", Task),
                    new XElement(Ns + "Opcode", 0),
                    new XElement(Ns + "Keywords", Failure ? "0x8010000000000000" : "0x8020000000000000"),
                    new XElement(Ns + "TimeCreated", new XAttribute("SystemTime", Time.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture))),
                    new XElement(Ns + "EventRecordID", RecordId),
                    new XElement(Ns + "Correlation"),
                    new XElement(Ns + "Execution", new XAttribute("ProcessID", SecurityLog.LsassProcessId), new XAttribute("ThreadID", ThreadId)),
                    new XElement(Ns + "Channel", "Security"),
                    new XElement(Ns + "Computer", Computer),
                    new XElement(Ns + "Security")),
                new XElement(Ns + "EventData", Data.Select(d => new XElement(Ns + "Data", new XAttribute("Name", d[0]), d[1]))));
    }

    /// <summary>The controller's Security log: its events in the order written, bounded by MaximumSizeInBytes.</summary>
    internal class SecurityLog
    {
        public const string Provider = "Microsoft-Windows-Security-Auditing";
        public static readonly Guid ProviderGuid = new Guid("54849625-5478-4994-a5ba-3e3b0328c30d");
        public const long MaximumSizeInBytes = 1048576;
        public const int LsassProcessId = 652;
        const int TaskUserAccountManagement = 13824, TaskLogon = 12544, TaskCredentialValidation = 14336;
        /// <summary>NTSTATUS codes of a failed logon.</summary>
        public const uint NoSuchUser = 0xC0000064, WrongPassword = 0xC000006A, LogonFailure = 0xC000006D, AccountRestriction = 0xC000006E,
            AccountDisabled = 0xC0000072, AccountLockedOut = 0xC0000234;

        public long LastRecordId;
        public long Size;
        public List<LoggedEvent> Events = new List<LoggedEvent>();

        /// <summary>Appends an event; the oldest go while the log is over its size.</summary>
        void Write(DomainDirectory d, int eventId, int version, int task, bool failure, params string[] data)
        {
            var e = new LoggedEvent
            {
                RecordId = ++LastRecordId, EventId = eventId, Version = version, Task = task, Failure = failure,
                Time = DateTime.UtcNow, Computer = d.DcHostName, ThreadId = Environment.CurrentManagedThreadId,
            };
            for (var i = 0; i + 1 < data.Length; i += 2) e.Data.Add(new[] { data[i], data[i + 1] ?? "-" });
            Events.Add(e);
            Size += SizeOf(e);
            while (Size > MaximumSizeInBytes && Events.Count > 1)
            {
                Size -= SizeOf(Events[0]);
                Events.RemoveAt(0);
            }
        }

        static long SizeOf(LoggedEvent e) => Encoding.UTF8.GetByteCount(e.Xml().ToString(SaveOptions.DisableFormatting));

        static string LogonId(long n) => "0x" + (0x3E000 + n).ToString("x");

        /// <summary>A bind's credential validation (NTLM, 4776) and network logon (4624 or 4625, logon type 3) from this
        /// machine; status 0 is a success.</summary>
        public void Logon(DomainDirectory d, string userName, DirectoryObject account, uint status, uint subStatus)
        {
            var name = account?.First("sAMAccountName") ?? userName?.Split('\\').Last().Split('@')[0];
            var domain = account != null ? d.NetBiosName : userName != null && userName.Contains('\\') ? userName.Split('\\')[0] : d.NetBiosName;
            var workstation = Environment.MachineName.ToUpperInvariant();
            Write(d, 4776, 0, TaskCredentialValidation, status != 0,
                "PackageName", "MICROSOFT_AUTHENTICATION_PACKAGE_V1_0", "TargetUserName", name, "Workstation", workstation,
                "Status", "0x" + (status == LogonFailure || status == AccountRestriction ? subStatus : status).ToString("x"));
            if (status == 0)
                Write(d, 4624, 2, TaskLogon, false,
                    "SubjectUserSid", "S-1-0-0", "SubjectUserName", "-", "SubjectDomainName", "-", "SubjectLogonId", "0x0",
                    "TargetUserSid", account.First("objectSid"), "TargetUserName", name, "TargetDomainName", domain, "TargetLogonId", LogonId(LastRecordId),
                    "LogonType", "3", "LogonProcessName", "NtLmSsp ", "AuthenticationPackageName", "NTLM", "WorkstationName", workstation,
                    "LogonGuid", Guid.Empty.ToString("B"), "TransmittedServices", "-", "LmPackageName", "NTLM V2", "KeyLength", "128",
                    "ProcessId", "0x0", "ProcessName", "-", "IpAddress", "127.0.0.1", "IpPort", "0",
                    "ImpersonationLevel", "%%1833", "RestrictedAdminMode", "-", "TargetOutboundUserName", "-", "TargetOutboundDomainName", "-",
                    "VirtualAccount", "%%1843", "TargetLinkedLogonId", "0x0", "ElevatedToken", "%%1842");
            else
                Write(d, 4625, 0, TaskLogon, true,
                    "SubjectUserSid", "S-1-0-0", "SubjectUserName", "-", "SubjectDomainName", "-", "SubjectLogonId", "0x0",
                    "TargetUserSid", "S-1-0-0", "TargetUserName", name, "TargetDomainName", domain,
                    "Status", "0x" + status.ToString("x"), "FailureReason", status == AccountLockedOut ? "%%2307" : status == LogonFailure ? "%%2313" : "%%2310",
                    "SubStatus", "0x" + subStatus.ToString("x"), "LogonType", "3", "LogonProcessName", "NtLmSsp ", "AuthenticationPackageName", "NTLM",
                    "WorkstationName", workstation, "TransmittedServices", "-", "LmPackageName", "-", "KeyLength", "0",
                    "ProcessId", "0x0", "ProcessName", "-", "IpAddress", "127.0.0.1", "IpPort", "0");
        }

        /// <summary>The controller locks an account out (4740): the controller's own account acts; the target's domain
        /// field names the caller's computer, as Windows writes it.</summary>
        public void LockedOut(DomainDirectory d, DirectoryObject account)
        {
            Write(d, 4740, 0, TaskUserAccountManagement, false,
                "TargetUserName", account.First("sAMAccountName"), "TargetDomainName", Environment.MachineName.ToUpperInvariant(), "TargetSid", account.First("objectSid"),
                "SubjectUserSid", "S-1-5-18", "SubjectUserName", d.DcHostName.Split('.')[0].ToUpperInvariant() + "$", "SubjectDomainName", d.NetBiosName, "SubjectLogonId", "0x3e7");
        }

        string[] Parties(DomainDirectory d, DirectoryObject actor, DirectoryObject target) => new[]
        {
            "TargetUserName", target.First("sAMAccountName"), "TargetDomainName", d.NetBiosName, "TargetSid", target.First("objectSid"),
            "SubjectUserSid", actor?.First("objectSid") ?? "S-1-5-18", "SubjectUserName", actor?.First("sAMAccountName") ?? "SYSTEM",
            "SubjectDomainName", d.NetBiosName, "SubjectLogonId", LogonId(actor == null ? 0 : actor.Number("uSNCreated")),
        };

        static bool IsUser(DirectoryObject o) => o.IsClass("user") && !o.IsClass("computer");

        /// <summary>A user account that a write created (4720, and 4722 when it is created enabled).</summary>
        public void Created(DomainDirectory d, DirectoryObject actor, DirectoryObject user)
        {
            if (!IsUser(user)) return;
            var uac = SamFlags(user.Number("userAccountControl"));
            Write(d, 4720, 0, TaskUserAccountManagement, false, Parties(d, actor, user).Concat(new[]
            {
                "PrivilegeList", "-", "SamAccountName", user.First("sAMAccountName"), "DisplayName", user.First("displayName") ?? "%%1793",
                "UserPrincipalName", user.First("userPrincipalName") ?? "-", "HomeDirectory", "%%1793", "HomePath", "%%1793", "ScriptPath", "%%1793",
                "ProfilePath", "%%1793", "UserWorkstations", "%%1793", "PasswordLastSet", "%%1794", "AccountExpires", "%%1794",
                "PrimaryGroupId", user.First("primaryGroupID"), "AllowedToDelegateTo", "-", "OldUacValue", "0x0", "NewUacValue", "0x" + uac.ToString("X"),
                "UserAccountControl", UacChanges(0, uac), "UserParameters", "%%1793", "SidHistory", "-", "LogonHours", "%%1797",
            }).ToArray());
            if ((uac & 1) == 0) Write(d, 4722, 0, TaskUserAccountManagement, false, Parties(d, actor, user));
        }

        /// <summary>The events of a write to an existing user: a password set (4724 reset, 4723 change), enabled (4722),
        /// disabled (4725), unlocked (4767), and 4738 for any change of its attributes, with the SAM fields that changed.</summary>
        public void Changed(DomainDirectory d, DirectoryObject actor, DirectoryObject user, Dictionary<string, List<string>> before, int passwordEvent)
        {
            if (!IsUser(user)) return;
            string Old(string name) => before.TryGetValue(name, out var v) && v.Count > 0 ? v[0] : null;
            var changed = user.Values.Keys.Concat(before.Keys).Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(n => !string.Equals(string.Join(";", user.Get(n)), before.TryGetValue(n, out var v) ? string.Join(";", v) : "", StringComparison.Ordinal))
                .Where(n => !new[] { "uSNChanged", "whenChanged", "badPwdCount", "badPasswordTime", "nTSecurityDescriptor" }.Contains(n, StringComparer.OrdinalIgnoreCase))
                .ToList();
            if (passwordEvent != 0) Write(d, passwordEvent, 0, TaskUserAccountManagement, false, Parties(d, actor, user).Concat(passwordEvent == 4723 ? new[] { "PrivilegeList", "-" } : new string[0]).ToArray());
            var oldUac = SamFlags(long.TryParse(Old("userAccountControl"), out var u) ? u : 0);
            var newUac = SamFlags(user.Number("userAccountControl"));
            if ((oldUac & 1) != 0 && (newUac & 1) == 0) Write(d, 4722, 0, TaskUserAccountManagement, false, Parties(d, actor, user));
            if ((oldUac & 1) == 0 && (newUac & 1) != 0) Write(d, 4725, 0, TaskUserAccountManagement, false, Parties(d, actor, user));
            if (changed.Contains("lockoutTime", StringComparer.OrdinalIgnoreCase) && user.Number("lockoutTime") == 0 && long.TryParse(Old("lockoutTime"), out var l) && l > 0)
                Write(d, 4767, 0, TaskUserAccountManagement, false, Parties(d, actor, user));
            changed.RemoveAll(n => n.Equals("lockoutTime", StringComparison.OrdinalIgnoreCase));
            if (changed.Count == 0) return;
            string Field(string ldap) => changed.Contains(ldap, StringComparer.OrdinalIgnoreCase) ? user.First(ldap) ?? "%%1793" : "-";
            var pwdLastSet = changed.Contains("pwdLastSet", StringComparer.OrdinalIgnoreCase)
                ? (user.Number("pwdLastSet") <= 0 ? "%%1794" : DateTime.FromFileTimeUtc(user.Number("pwdLastSet")).ToString("M/d/yyyy h:mm:ss tt", CultureInfo.InvariantCulture)) : "-";
            var uacChanged = oldUac != newUac;
            Write(d, 4738, 0, TaskUserAccountManagement, false, new[] { "Dummy", "-" }.Concat(Parties(d, actor, user)).Concat(new[]
            {
                "PrivilegeList", "-", "SamAccountName", Field("sAMAccountName"), "DisplayName", Field("displayName"), "UserPrincipalName", Field("userPrincipalName"),
                "HomeDirectory", Field("homeDirectory"), "HomePath", Field("homeDrive"), "ScriptPath", Field("scriptPath"), "ProfilePath", Field("profilePath"),
                "UserWorkstations", Field("userWorkstations"), "PasswordLastSet", pwdLastSet, "AccountExpires", Field("accountExpires"),
                "PrimaryGroupId", Field("primaryGroupID"), "AllowedToDelegateTo", "-",
                "OldUacValue", uacChanged ? "0x" + oldUac.ToString("X") : "-", "NewUacValue", uacChanged ? "0x" + newUac.ToString("X") : "-",
                "UserAccountControl", uacChanged ? UacChanges(oldUac, newUac) : "-", "UserParameters", "-", "SidHistory", "-", "LogonHours", "-",
            }).ToArray());
        }

        /// <summary>A user account deleted (4726).</summary>
        public void Deleted(DomainDirectory d, DirectoryObject actor, DirectoryObject user)
        {
            if (IsUser(user)) Write(d, 4726, 0, TaskUserAccountManagement, false, Parties(d, actor, user).Concat(new[] { "PrivilegeList", "-" }).ToArray());
        }

        /// <summary>userAccountControl's bits as SAM's account flags (USER_ACCOUNT_DISABLED 0x1, ... USER_NORMAL_ACCOUNT
        /// 0x10, ...), which 4720 and 4738 carry.</summary>
        static long SamFlags(long uac)
        {
            var map = new (long ldap, long sam)[]
            {
                (0x2, 0x1), (0x8, 0x2), (0x20, 0x4), (0x100, 0x8), (0x200, 0x10), (0x800, 0x40), (0x1000, 0x80), (0x2000, 0x100),
                (0x10000, 0x200), (0x80, 0x800), (0x40000, 0x1000), (0x80000, 0x2000), (0x100000, 0x4000), (0x200000, 0x8000),
                (0x400000, 0x10000), (0x800000, 0x20000), (0x1000000, 0x100000),
            };
            return map.Where(m => (uac & m.ldap) != 0).Aggregate(0L, (s, m) => s | m.sam);
        }

        /// <summary>The flags that changed, as 4738 names them: bit i set "%%(2080+i)", cleared "%%(2048+i)".</summary>
        static string UacChanges(long oldUac, long newUac) =>
            string.Join("\r\n\t\t", Enumerable.Range(0, 21).Where(i => ((oldUac ^ newUac) & (1L << i)) != 0)
                .Select(i => "%%" + (((newUac & (1L << i)) != 0 ? 2080 : 2048) + i)));
    }
}
