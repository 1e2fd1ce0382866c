namespace Zalmevan.Office365.MicrosoftTeam.Presence.PersistentObjects
{
    /// <summary>
    /// Bit positions of the day's markings in a presence row's ActivityType: FirstAvailableToday is
    /// the position of PresenceActivityType.firstAvailableRecord (1 &lt;&lt; 18).
    /// </summary>
    public enum ActivityToday
    {
        FirstAvailableToday = 18
    }
}
