/*
 * Holds per-domain, per-machine audit sync statistics, failure text and event bookmarks. Its
 * identity is DomainId plus MachineName, the same pair the mapping uses as composite key.
 */
using System.Diagnostics.Eventing.Reader;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Statistics
{
    public class ActiveDirectoryAuditInfo
    {
        public virtual int? DomainId { get; set; }
        public virtual string? MachineName { get; set; }
        public virtual long? TotalEventsCollected { get; set; }
        public virtual long? EventsCollectedInPreviousSync { get; set; }
        public virtual long? TimeTakenForPreviousSync { get; set; }

        public virtual string? FailureMessage { get; set; }
        public virtual string? FailureReason { get; set; }

        public virtual Dictionary<string, Dictionary<int, EventBookmark>>? BookMark { get; set; }

        public override bool Equals(object obj)
        {
            // An object of another type, or null, is not equal.
            if (obj is not ActiveDirectoryAuditInfo another)
                return false;

            if (another.DomainId == DomainId
                && another.MachineName == MachineName)
                return true;

            return false;
        }

        public override int GetHashCode()
        {
            // Null parts join as empty text, so domain 5 with no machine name hashes the text 5|.
            return String.Join("|", new List<object> { DomainId, MachineName }).GetHashCode();
        }
    }
}
