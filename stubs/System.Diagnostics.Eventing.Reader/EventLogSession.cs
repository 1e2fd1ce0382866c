// In-process stand-in for System.Diagnostics.Eventing.Reader (the Windows Event Log API, which throws
// PlatformNotSupportedException off Windows): the event logs of the machines of the domain stand-in
// (stubs/System.DirectoryServices). This file is the session to a machine and the log's configuration and information.
// A session reaches the domain's controller or another computer of the domain by its DNS or computer name, and logs on
// there when it is made: an unknown machine answers EventLogException "The RPC server is unavailable.", and a logon the
// controller refuses (wrong password, unknown or disabled account) or an account that may not read the Security log
// (not an administrator) answers UnauthorizedAccessException ("Attempted to perform an unauthorized operation."). The
// session's logon is a network logon at the controller, logged there like a bind. The controller's Security log is SecurityLog.cs of the domain stand-in; its
// other logs, and the logs of the other computers, hold no events. Only the members the product calls are here.
using System;
using System.DirectoryServices;
using System.Linq;
using System.Net;
using System.Security;

namespace System.Diagnostics.Eventing.Reader
{
    public enum PathType { LogName = 1, FilePath = 2 }

    public enum SessionAuthentication { Default = 0, Negotiate = 1, Kerberos = 2, Ntlm = 3 }

    public enum EventLogMode { Circular = 0, AutoBackup = 1, Retain = 2 }

    public enum StandardEventOpcode
    {
        Info = 0, Start = 1, Stop = 2, DataCollectionStart = 3, DataCollectionStop = 4, Extension = 5, Reply = 6, Resume = 7,
        Suspend = 8, Send = 9, Receive = 240,
    }

    public class EventLogException : Exception
    {
        public EventLogException() { }
        public EventLogException(string message) : base(message) { }
        public EventLogException(string message, Exception innerException) : base(message, innerException) { }
        /// <summary>An error of the event log service, with the Win32 error code and its message.</summary>
        protected EventLogException(int errorCode, string message) : base(message) { HResult = errorCode; }

        /// <summary>RPC_S_SERVER_UNAVAILABLE (1722): no machine of that name answers.</summary>
        internal static EventLogException ServerUnavailable() => new EventLogException(1722, "The RPC server is unavailable.");
    }

    public class EventLogNotFoundException : EventLogException
    {
        public EventLogNotFoundException() { }
        public EventLogNotFoundException(string message) : base(message) { }
    }

    /// <summary>The machine a session reached: its name and whether it is the domain's controller.</summary>
    internal class EventLogMachine
    {
        public DomainDirectory Domain;
        public bool IsController;

        public static readonly string[] Channels = { "Security", "System", "Application" };

        /// <summary>The events of a log of this machine: the controller's Security log, else none.</summary>
        public LoggedEvent[] Events(string logName)
        {
            if (!Channels.Contains(logName, StringComparer.OrdinalIgnoreCase)) throw new EventLogNotFoundException("The specified channel could not be found.");
            if (Domain == null || !IsController || !logName.Equals("Security", StringComparison.OrdinalIgnoreCase)) return new LoggedEvent[0];
            lock (DomainDirectory.Sync) return Domain.SecurityLog.Events.ToArray();
        }
    }

    public class EventLogSession : IDisposable
    {
        readonly EventLogMachine machine;

        public EventLogSession(string server) : this(server, null, null, null, SessionAuthentication.Default) { }

        public EventLogSession(string server, string domain, string user, SecureString password, SessionAuthentication logOnType)
        {
            machine = Connect(server, domain, user, password);
        }

        /// <summary>The session a query without one uses: this machine.</summary>
        internal static EventLogSession Local => new EventLogSession(null);

        internal EventLogMachine Machine => machine;

        /// <summary>Reaches the machine and logs on there.</summary>
        static EventLogMachine Connect(string server, string domain, string user, SecureString password)
        {
            if (string.IsNullOrEmpty(server) || server == "." || server.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                || server.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                return new EventLogMachine();
            var d = DomainDirectory.Current;
            var host = server.Split('.')[0];
            var isController = d.AnswersTo(server);
            var computer = d.Objects.Values.FirstOrDefault(o => !o.IsDeleted && o.IsClass("computer")
                && (server.Equals(o.First("dNSHostName"), StringComparison.OrdinalIgnoreCase) || (!server.Contains('.') && host.Equals(o.First("cn"), StringComparison.OrdinalIgnoreCase))));
            if (!isController && computer == null) throw EventLogException.ServerUnavailable();
            // This process runs under no account of the domain: without credentials the machine refuses it.
            if (user == null) throw new UnauthorizedAccessException();
            DirectoryObject account;
            try { account = d.Logon(domain == null ? user : domain + "\\" + user, password == null ? null : new NetworkCredential("", password).Password); }
            catch (DirectoryServicesCOMException) { throw new UnauthorizedAccessException(); }
            if (!d.IsAdministrator(account)) throw new UnauthorizedAccessException();
            return new EventLogMachine { Domain = d, IsController = isController };
        }

        public EventLogInformation GetLogInformation(string logName, PathType pathType)
        {
            machine.Events(logName);
            return new EventLogInformation { IsLogFull = false };
        }

        public void Dispose() { }
    }

    public class EventLogInformation
    {
        internal EventLogInformation() { }
        /// <summary>Never full: the logs overwrite their oldest events as needed.</summary>
        public bool? IsLogFull { get; internal set; }
    }

    public class EventLogConfiguration : IDisposable
    {
        public EventLogConfiguration(string logName, EventLogSession session)
        {
            (session ?? EventLogSession.Local).Machine.Events(logName);
            LogName = logName;
        }

        public string LogName { get; }
        public long MaximumSizeInBytes => SecurityLog.MaximumSizeInBytes;
        /// <summary>Windows' default: overwrite events as needed, oldest first.</summary>
        public EventLogMode LogMode => EventLogMode.Circular;

        public void Dispose() { }
    }
}
