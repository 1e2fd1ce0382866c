/*
 * Turns a user's time-ordered presence entries into spans of continuous activity for shift
 * analysis. Transform groups each entry under one or more integer keys, one per activity flag plus
 * a shared key 1 for the working-type activities, and keeps an IndexedAvailabilitySet per key.
 * Each set is given this container, and Push is called on every set once all entries are stored.
 * After that, Linearavailability is sorted by start time and LinearOnlyAvailableData is indexed by
 * its start and end times. The identity fields, EntityTable and previousShift are filled in by the
 * caller before Transform runs.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Office365.MicrosoftTeam.Presence.DataAnalysis.Data;
using Zalmevan.Office365.MicrosoftTeam.Presence.DataAnalysis.PersistentObjects;
using Zalmevan.Office365.MicrosoftTeam.Presence.PersistentObjects;
using Zalmevan.Office365.MicrosoftTeam.TeamsEntities;
using Zalmevan.ProductCore.AppEnvironment;


namespace Zalmevan.Office365.MicrosoftTeam.Presence.DataAnalysis.Data;

/// <summary>
/// A single time span tagged with one presence activity; availability stays unKnown unless the
/// second constructor sets it.
/// </summary>
public class AvailabilitySet:IDateTimeDuration
{
    public DateTime startTime { get; set; }

    public DateTime endTime { get; set; }

    public PresenceActivityType availability = PresenceActivityType.unKnown;

    public AvailabilitySet()
    {
        
    }
    public AvailabilitySet(PresenceActivityType availability)
    {
        this.availability = availability;
    }
}

public class UserContainer
{
    public int tenantId;

    public Guid userId;

    public TeamsUserEntity EntityTable;

    public List<AvailabilitySet> Linearavailability = new List<AvailabilitySet>();

    public List<AvailabilitySet> LinearOnlyAvailableData = new List<AvailabilitySet>();
    public Dictionary<DateTime, AvailabilitySet> LinearOnlyAvailableData_By_startTime = new Dictionary<DateTime, AvailabilitySet>();
    public Dictionary<DateTime, AvailabilitySet> LinearOnlyAvailableData_By_endTime = new Dictionary<DateTime, AvailabilitySet>();

    public UsersShiftInfo previousShift = new UsersShiftInfo();

    /// <summary>
    /// Returns false for empty input or when any step throws (in debug mode the exception is
    /// rethrown instead), and true once the sorted list and both lookups are built. The input is
    /// enumerated twice, once by Count and once by the foreach.
    /// </summary>
    internal bool Transform(IEnumerable<UserPresenceEntry> data)
    {
        try
        {
            if (data.Count() == 0)
                return false;
            // One set per enum value, keyed by that value's integer, so any flag key used by Store
            // below already exists.
            Dictionary<long, IndexedAvailabilitySet> availabilityPointer = new Dictionary<long, IndexedAvailabilitySet>();
            foreach (var key in Enum.GetValues(typeof(PresenceActivityType)))
            {
                availabilityPointer.Add((long) (int) key, new IndexedAvailabilitySet((PresenceActivityType) key, this));
            }

            int index = 0;
            // An entry extends the key's current run when isContinuous accepts it, otherwise it
            // opens a new run; previousDate is updated either way, so continuity is always judged
            // against the last entry stored under the same key.
            Action<long, UserPresenceEntry> Store = (key, item) =>
            {
                if (availabilityPointer[key].isContinuous(item))
                    availabilityPointer[key].Append(item.Date);
                else
                    availabilityPointer[key].Create(item.Date);
                availabilityPointer[key].previousDate = item.Date;
            };
            foreach (var item in data)
            {
                // Entries whose activity carries Available, InACall, InAConferenceCall, InAMeeting
                // or Presenting are pooled under key 1, so a call followed by an available period
                // can join into one run there.
                var activity = (PresenceActivityType) item.ActivityType;
                // Available

                if (activity.HasFlag(PresenceActivityType.Available) ||
                    activity.HasFlag(PresenceActivityType.InACall) ||
                    activity.HasFlag(PresenceActivityType.InAConferenceCall) ||
                    activity.HasFlag(PresenceActivityType.InAMeeting) ||
                    activity.HasFlag(PresenceActivityType.Presenting)
                   )
                    Store(1, item);


                // Utilization
                if (!activity.HasFlag(PresenceActivityType.Available))
                    ExceptionUtil.JustTry(() =>
                    {
                        // For entries without the Available flag, each enum value whose flag is
                        // set gets its own store. An InAMeeting entry therefore feeds both key 1
                        // and its own flag's key.
                        foreach (var subObj in Enum.GetValues(typeof(PresenceActivityType))
                            .Cast<PresenceActivityType>().Where(e => activity.HasFlag(e)).ToList())
                        {
                            Store((long) (int) subObj, item);
                        }
                    });
            }

            // Push runs only after every entry has been stored, once per set.
            foreach (KeyValuePair<long, IndexedAvailabilitySet> entry in availabilityPointer)
            {
                entry.Value.Push();
            }

            // Sorted by start time because later code reads this list in order, for example taking
            // its Last end time.
            Linearavailability = Linearavailability.OrderBy(x => x.startTime).ToList();
            // ToDictionary throws when two spans share a start time or an end time; the catch
            // below then logs the error and returns false.
            LinearOnlyAvailableData_By_startTime = LinearOnlyAvailableData.ToDictionary(x => x.startTime);
            LinearOnlyAvailableData_By_endTime = LinearOnlyAvailableData.ToDictionary(x => x.endTime);
        }
        catch (Exception e)
        {
            // Failure is logged and reported as false so the caller can skip this user. In debug
            // mode the exception propagates instead.
            Log.Exception(e);
            if (AppConfig.IsDebugMode) throw;
            return false;
        }

        return true;
    }
}
