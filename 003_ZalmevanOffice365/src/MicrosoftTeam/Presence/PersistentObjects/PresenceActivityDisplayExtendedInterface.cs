/*
 * Declares the data shapes for presence activity. IPresenceEssentials keys one record by user
 * Guid, date and tenant, and stores the activity as an int. There are two enum forms of presence
 * state: a sequential display code, and a [Flags] form in which each state is one bit so several
 * states can be combined.
 */
using System;
using System.Linq;

namespace Zalmevan.Office365.MicrosoftTeam.Presence.PersistentObjects
{
    public interface IPresenceEssentials
    {
        public Guid UserId { get; set; }

        public DateTime Date { get; set; }

        public int TenantId { get; set; }

        /// <summary>
        /// Stored as an int, so it can hold a display code or a combination of flags.
        /// </summary>
        public int ActivityType { get; set; }
    }

    /// <summary>
    /// Codes 1 to 9 follow the order used by the flag enum, and 0 means unknown.
    /// </summary>
    public enum PresenceActivityDisplayType
    {
        unKnown = 0,
        Available = 1,
        AvailableIdle = 2,
        Away = 3,
        BeRightBack = 4,
        Busy = 5,
        BusyIdle = 6,
        DoNotDisturb = 7,
        Offline = 8,
        PresenceUnknown = 9
    }

    /// <summary>
    /// Members up to firstAvailableRecord are single bits from 1 to 262144. For example, Busy |
    /// InAMeeting = 16 + 131072 = 131088.
    /// </summary>
    [Flags]
    public enum PresenceActivityType
    {

        Available = (1 << 0),
        AvailableIdle = (1 << 1),
        Away = (1 << 2),
        BeRightBack = (1 << 3),
        Busy = (1 << 4),
        BusyIdle = (1 << 5),
        DoNotDisturb = (1 << 6),
        Offline = (1 << 7),
        PresenceUnknown = (1 << 8),
        unKnown = (1 << 9),
        InACall = (1 << 10),
        InAConferenceCall = (1 << 11),
        Inactive = (1 << 12),
        OffWork = (1 << 13),
        OutOfOffice = (1 << 14),
        Presenting = (1 << 15),
        UrgentInterruptionsOnly = (1 << 16),
        InAMeeting = (1 << 17),
        firstAvailableRecord = (1 << 18), // Used as an internal marking for the 'first record' as we are not receiving it from Graph for 'performance improvement' propupose.,
        Focusing,
    }
}
