namespace Zalmevan.Office365.MicrosoftTeam.Presence.PersistentObjects
{
    /// <summary>
    /// A presence availability as stored in a presence row's ActivityType: each state has the bit
    /// of the same state in PresenceActivityType, and FreeIdle, a slot with no state, is 0.
    /// </summary>
    public enum Availability
    {
        FreeIdle = 0,
        Available = PresenceActivityType.Available,
        AvailableIdle = PresenceActivityType.AvailableIdle,
        Away = PresenceActivityType.Away,
        BeRightBack = PresenceActivityType.BeRightBack,
        Busy = PresenceActivityType.Busy,
        BusyIdle = PresenceActivityType.BusyIdle,
        DoNotDisturb = PresenceActivityType.DoNotDisturb,
        Offline = PresenceActivityType.Offline,
        PresenceUnknown = PresenceActivityType.PresenceUnknown,
        InACall = PresenceActivityType.InACall,
        InAConferenceCall = PresenceActivityType.InAConferenceCall,
        InActive = PresenceActivityType.Inactive,
        OffWork = PresenceActivityType.OffWork,
        OutOfOffice = PresenceActivityType.OutOfOffice,
        Presenting = PresenceActivityType.Presenting,
        UrgentInterruptionsOnly = PresenceActivityType.UrgentInterruptionsOnly,
        InAMeeting = PresenceActivityType.InAMeeting
    }
}
