/*
 * Predicts work shifts for every enabled Teams user of a tenant from their stored presence. Start
 * calls PredictShifts, which builds a UserContainer for each user lazily and runs
 * PreparePrediction, Predict, UpdateShiftDetails and Finally in that order on a fresh
 * ShiftOperations. A sliding DateTimeTravel window over the container's available-only spans
 * switches between a start handler and a continuation handler. These handlers open, extend and
 * close ongoingShift and collect finished shifts in shifts. Each shift then gets an id, per-status
 * totals summed in SQL and a save, and the user entity records where analysis stopped and whether
 * the last shift is still open.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.MicrosoftTeam.Presence.DataAnalysis.Configurations;
using Zalmevan.Office365.MicrosoftTeam.Presence.DataAnalysis.Data;
using Zalmevan.Office365.MicrosoftTeam.Presence.DataAnalysis.PersistentObjects;
using Zalmevan.Office365.MicrosoftTeam.Presence.PersistentObjects;
using Zalmevan.Office365.MicrosoftTeam.Settings;
using Zalmevan.Office365.MicrosoftTeam.TeamsEntities;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Entity.Tracking;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Transform;
using NHibernate.Type;
using NHibernate.SqlCommand;

namespace Zalmevan.Office365.MicrosoftTeam.Presence.DataAnalysis.Operations;

public class ShiftOperations
{
    public int TenantId { get; set; }
    public UserContainer UserContainer;
    public DateTimeTravel timeTravel;
    /// <summary>
    /// Shifts closed during this run, in the order they ended; UpdateShiftDetails chains and saves
    /// them in this order.
    /// </summary>
    public List<UsersShiftInfo> shifts = new List<UsersShiftInfo>();
    /// <summary>
    /// The shift being built right now; ShiftEnds replaces it with a new empty one after each
    /// close.
    /// </summary>
    public UsersShiftInfo ongoingShift = new UsersShiftInfo();

    public ShiftOperations(int tenantId)
    {
        TenantId = tenantId;
    }

    /// <summary>
    /// UserContainer must be set before this call. The window size and slide step come from
    /// TeamsAnalyticsConstants, and only the available-only spans are fed in.
    /// </summary>
    public void PreparePrediction()
    {
        timeTravel = new DateTimeTravel();
        timeTravel.TravelSettings(new DateTimeTravelSettings
        {
            travelWindowSizePredicate = (x) => x.AddHours(TeamsAnalyticsConstants.dateTimeTravelWindowSizeInHours),
            stepSizePredicate = (x) => x.AddMinutes(TeamsAnalyticsConstants.dateTimeTravelWindowSlidingStepSizeInMinutes),
        }, null);
        timeTravel.Feed(UserContainer.LinearOnlyAvailableData);
        ongoingShift.TenantId = TenantId;
        ongoingShift.round = 0;
        ongoingShift.UserId = UserContainer.userId;
        // A previous shift with a real Date that the entity marks as not ended is resumed.
        // ongoingShift is replaced by it, so the TenantId, round and UserId set above apply only
        // to a new shift. Travel restarts at the last processed time, and the continuation handler
        // is installed instead of the start handler.
        if (UserContainer.previousShift.Date != DateTime.MinValue && UserContainer.EntityTable.isPreviousShiftEnded == false)
        {
            ongoingShift = UserContainer.previousShift;
            timeTravel.startTime = UserContainer.EntityTable.shiftAnalysisProccessedDateTime;
            ShiftContinuationStrategy();
        }
        else
            ShiftStartStrategy();
    }

    /// <summary>
    /// Each window checks whether available seconds reach the start threshold. If they do, the
    /// shift's start and end come from the window's nodes, the insights are reset and the
    /// continuation handler is registered, and the handler returns true. Otherwise the insights are
    /// only reset.
    /// </summary>
    private void ShiftStartStrategy()
    {
        timeTravel.PauseAt((x) =>
        {
            if (x.availabilityTotalTimePair[PresenceActivityType.Available] >= TeamsAnalyticsConstants.minimumActiveSecondsToStartShift)
            {
                ConfigureFirstSeen(x);
                x.reset();
                ShiftContinuationStrategy();
                return true;
            }

            x.reset();
            return false;
        });
    }

    /// <summary>
    /// Each window extends the shift end to the last collected node. When available seconds fall
    /// below the continue threshold, the shift is also closed and the start handler is registered
    /// again.
    /// </summary>
    private void ShiftContinuationStrategy()
    {
        timeTravel.PauseAt((x1) =>
        {
            if (x1.availabilityTotalTimePair[PresenceActivityType.Available] < TeamsAnalyticsConstants.minimumActiveSecondsToContinueShift)
            {
                AppendShiftTime();
                ShiftEnds();
                ShiftStartStrategy();
                x1.reset();
                return true;
            }
            else
            {
                AppendShiftTime();
                x1.reset();
                return false;
            }
        });
    }

    /// <summary>
    /// The end moves only when nodes were collected and the last one has a real end, so an empty
    /// window keeps the previous end.
    /// </summary>
    private void AppendShiftTime()
    {
        if (timeTravel.insights.collectedNodes.Count() != 0)
            if (timeTravel.insights.collectedNodes.Last().endTime != DateTime.MinValue)
                ongoingShift.endTime = timeTravel.insights.collectedNodes.Last().endTime;
    }

    /// <summary>
    /// Does nothing when the window collected no nodes, leaving ongoingShift unset.
    /// </summary>
    private void ConfigureFirstSeen(TravelledTimeInsights insights)
    {
        if (insights.collectedNodes.Count() == 0)
            return;
        ongoingShift.startTime = insights.collectedNodes[0].startTime;
        ongoingShift.endTime = insights.collectedNodes.Last().endTime;
        Sharpening(ongoingShift);
    }

    /// <summary>
    /// A shift is kept only if both its start and end were set; otherwise it is dropped. The new
    /// shift carries the tenant and user but not round.
    /// </summary>
    private void ShiftEnds()
    {
        if (ongoingShift.startTime != DateTime.MinValue && ongoingShift.endTime != DateTime.MinValue)
        {
            shifts.Add(ongoingShift);
        }

        ongoingShift = new UsersShiftInfo();
        ongoingShift.TenantId = TenantId;
        ongoingShift.UserId = UserContainer.userId;
    }

    /// <summary>
    /// Users are processed one at a time as the lazy query yields them. A null container means
    /// Transform failed or found no entries, and nothing is persisted for it.
    /// </summary>
    public static void PredictShifts(int tenantId)
    {
        foreach (var container in GetUserContainerFromDB(tenantId))
        {
            // A user with entries but no available spans is persisted as is, with no shift
            // prediction run for it.
            if (container == null || container.LinearOnlyAvailableData.Count == 0)
            {
                container?.EntityTable.Persist(container);
                continue;
            }

            var operations = new ShiftOperations(tenantId);
            operations.UserContainer = container;
            operations.PreparePrediction();
            operations.Predict();
            operations.UpdateShiftDetails();
            operations.Finally();
        }
    }

    /// <summary>
    /// The final ShiftEnds stores the shift still open when the data runs out, if it has a start
    /// and end. Finally then decides whether it counts as ended.
    /// </summary>
    private void Predict()
    {
        timeTravel.Start();
        ShiftEnds();
    }

    /// <summary>
    /// Scans 30-minute windows from the shift start while the window start is at most two hours
    /// after it and before the shift end, and takes the first window with at least 600 available
    /// seconds as TrueStartTime. For a shift from 09:00 to 17:00, windows start at 09:00, 09:30 and
    /// so on up to 11:00. If only the 09:30 window reaches 600 seconds, TrueStartTime is 09:30, and
    /// if none do it falls back to the start time.
    /// </summary>
    private void Sharpening(UsersShiftInfo shift)
    {
        var time = shift.startTime;
        bool isStartTimeDifferent = false;
        var tt = new DateTimeTravel();
        tt.Feed(UserContainer.LinearOnlyAvailableData);
        while (time <= shift.startTime.AddHours(2) && time < shift.endTime)
        {
            tt.insights.reset();
            tt.Process(time, time.AddMinutes(30));
            if (tt.insights.availabilityTotalTimePair[PresenceActivityType.Available] >= 600)
            {
                shift.TrueStartTime = time;
                isStartTimeDifferent = true;
                break;
            }

            time = time.AddMinutes(30);
        }

        if (!isStartTimeDifferent)
        {
            shift.TrueStartTime = shift.startTime;
        }
    }

    /// <summary>
    /// The last shift stays open when the latest availability record ends less than one hour short
    /// of a full window after it. For example, a 4-hour window gives a limit of 4*3600-3600 = 10800
    /// seconds, so a shift ending 2 hours before the last record is marked not ended. With no
    /// shifts, the ended flag and the previous-shift fields keep their stored values, but the
    /// entity is still persisted.
    /// </summary>
    private void Finally()
    {
        if (shifts.Count() > 0)
        {
            var lastShift = shifts.Last();

            if ((UserContainer.Linearavailability.Last().endTime - lastShift.endTime).TotalSeconds <
                TeamsAnalyticsConstants.dateTimeTravelWindowSizeInHours * 60 * 60 - 60 * 60)
            {
                UserContainer.EntityTable.isPreviousShiftEnded = false;
            }
            else
                UserContainer.EntityTable.isPreviousShiftEnded = true;
        }

        UsersShiftInfo previousShift = shifts.Count() > 0 ? shifts.Last() : null;
        if (previousShift != null)
        {
            UserContainer.EntityTable.PreviousShiftId = previousShift.shiftId;
            UserContainer.EntityTable.PreviousShiftDate = previousShift.Date;
            UserContainer.EntityTable.PreviousShiftStartTime = previousShift.startTime;
            UserContainer.EntityTable.PreviousShiftEndTime = previousShift.endTime;
        }

        UserContainer.EntityTable.Persist(UserContainer);
    }

    /// <summary>
    /// Any exception stops the remaining users and ends the current task with Error. A normal
    /// return ends it with Success.
    /// </summary>
    internal static void Start(int tenantId)
    {
        try
        {
            PredictShifts(tenantId);
            TaskContext.GetCurrent()?.Finish(TaskResult.Success);
        }
        catch (Exception e)
        {
            Log.Exception(e);
            TaskContext.GetCurrent()?.Finish(TaskResult.Error);
        }
    }

    /// <summary>
    /// Dates map to the highest shift id used on that date, seeded with the stored previous shift.
    /// Each shift is linked to the one before it and dated by its start day.
    /// </summary>
    private void UpdateShiftDetails()
    {
        Dictionary<DateTime, int> data = new Dictionary<DateTime, int>();
        var shift = UserContainer.previousShift;
        
        if (shift != null)
        {
            data.Add(shift.Date, shift.shiftId);
        }

        foreach (var currentShift in shifts)
        {
            currentShift.previousShift = shift;
            currentShift.Date = currentShift.startTime.Date;
            currentShift.userPrincipalName = UserContainer.EntityTable.userPrincipalName;
            // A shift not continuous with its predecessor gets the next id for its date. If the
            // stored previous shift on that day has id 1, the next new shift gets 2, and the first
            // shift on a fresh date gets 1. A continuous shift keeps its current shiftId.
            if (currentShift.CheckContinuity(shift) == false)
            {
                ApplyShiftId(data, currentShift);
            }

            ApplyCrunchedAvailabilityDetailsFromDB(currentShift);
            currentShift.TrueStartTime = currentShift.TrueStartTime == DateTime.MinValue ? currentShift.startTime : currentShift.TrueStartTime;
            // Shifts starting too soon after the entity was added are not saved, but the next
            // shift is still chained to them.
            if(CanCalculateShift(currentShift))
                DBService.TryInsertOrUpdate(currentShift);
            shift = currentShift;
        }
    }

    bool CanCalculateShift(UsersShiftInfo shift) => (shift.startTime - UserContainer.EntityTable.AddedDate).TotalHours > TeamsAnalyticsConstants.eligibleTimeAfterEntityAddedToStartShiftPrediction;
    
    /// <summary>
    /// Starts a date's counter at 0 when the date is unseen, so the pre-increment yields 1.
    /// </summary>
    private void ApplyShiftId(Dictionary<DateTime, int> data, UsersShiftInfo shift)
    {
        if (data.NotContainsKey(shift.Date))
            data.Add(shift.Date, 0);
        shift.shiftId = ++data[shift.Date];
    }

  /// <summary>
  /// Fills the shift's per-status totals from one aggregate query over the user's entries between
  /// the shift start and end, both inclusive.
  /// </summary>
  private void ApplyCrunchedAvailabilityDetailsFromDB(UsersShiftInfo shift)
  {
		var ind1 = 0;

    Action<int, ProjectionList> Setup = (subObj, project) =>
    {
      // For each flag, sums perUnitTimeAssumption over rows whose activity column equals itself
      // OR'ed with the flag, meaning rows with that bit set. ind1 increments on each call, giving
      // aliases r1, r2 and so on.
      project.Add(Projections.SqlProjection(
      "sum(case when "+StringUtil.CamelCaseToUnderscroreCase(nameof(UserPresenceEntry.ActivityType))+" = ("+StringUtil.CamelCaseToUnderscroreCase(nameof(UserPresenceEntry.ActivityType))+" | "+ subObj +
       ") then "+UserPresenceEntry.perUnitTimeAssumption+" else 0 end) as r" + (++ind1).ToString(), new[] { "r" + ind1 },
       new IType[] { NHibernateUtil.Int64 }));
    };
    ProjectionList p = Projections.ProjectionList();
    // The order of these calls sets the column order, and it must match the order of the row reads
    // below, or totals land in the wrong fields.
    Setup(1, p);
    Setup(4, p);
    Setup(8, p);
    Setup(16, p);
    Setup(64, p);
    Setup(1024, p);
    Setup(2048, p);
    Setup(4096, p);
    Setup(131072, p);
    Setup(128, p);
    Setup(8192, p);
    Setup(16384, p);
    Setup(256, p);
    Setup(32768, p);
    Setup(65536, p);
    Setup(2, p);
    Setup(32, p);
    using ISession session = DBService.GetSession();
    var criteria = session.CreateCriteria<UserPresenceEntry>();
    criteria
        .Add(Restrictions.Eq(nameof(UserPresenceEntry.TenantId), TenantId))
        .Add(Restrictions.Ge(nameof(UserPresenceEntry.Date), shift.startTime))
        .Add(Restrictions.Le(nameof(UserPresenceEntry.Date), shift.endTime))
        .Add(Restrictions.Eq(nameof(UserPresenceEntry.UserId), UserContainer.userId));
    criteria.SetProjection(p);
    IList<object> query = criteria.List<object>();
    // An ungrouped aggregate returns one row, read by position with rind.
    foreach (object i in query)
    {
        object[] row = (object[])i;
        shift.TenantId = TenantId;
        shift.UserId = UserContainer.userId;
        shift.Date = shift.startTime.Date;
        int rind = 0;
        shift.userPrincipalName = UserContainer.EntityTable.userPrincipalName;
        shift.available =Convert.ToInt64(row[rind++]);
        shift.away =Convert.ToInt64(row[rind++]);
        shift.beRightBack =Convert.ToInt64(row[rind++]);
        shift.busy =Convert.ToInt64(row[rind++]);
        shift.doNotDisturb =Convert.ToInt64(row[rind++]);
        shift.inACall =Convert.ToInt64(row[rind++]);
        shift.inAConferenceCall =Convert.ToInt64(row[rind++]);
        shift.inActive =Convert.ToInt64(row[rind++]);
        shift.inAMeeting =Convert.ToInt64(row[rind++]);
        shift.offline =Convert.ToInt64(row[rind++]);
        shift.offWork =Convert.ToInt64(row[rind++]);
        shift.outOfOffice =Convert.ToInt64(row[rind++]);
        shift.presenceUnknown =Convert.ToInt64(row[rind++]);
        shift.presenting =Convert.ToInt64(row[rind++]);
        shift.urgentInterruptionsOnly =Convert.ToInt64(row[rind++]);
        shift.availableIdle =Convert.ToInt64(row[rind++]);
        shift.busyIdle =Convert.ToInt64(row[rind++]);
    }
  }

  /// <summary>
  /// Users whose analysis is furthest behind come first. The yield keeps the query results flowing
  /// one container at a time into PredictShifts.
  /// </summary>
  public static IEnumerable<UserContainer> GetUserContainerFromDB(int tenantId)
    {
        var criterion = Restrictions.And(ETService.enabledEntitiesCriteria,
                Restrictions.Eq(nameof(TeamsUserEntity.ScopeId), tenantId));
        var sortOrder = new List<Order>();
        sortOrder.Add(Order.Asc("shiftAnalysisProccessedDateTime"));
        foreach (var user in DBService.FetchDatabaseItems<TeamsUserEntity>(criterion, sortOrder, 1000))
        {
            yield return Process(user);
        }
    }

    /// <summary>
    /// Returns null when Transform reports empty input or a failure; PredictShifts skips those
    /// users.
    /// </summary>
    public static UserContainer Process(TeamsUserEntity user)
    {
        var queryCritieria = new Conjunction();
        // Both lower bounds on Date must hold, so loading starts at the later of the last
        // processed time and two months ago. A user last processed five months ago gets only the
        // last two months of entries.
        queryCritieria.Add(Restrictions.Eq(nameof(UserPresenceEntry.TenantId), user.ScopeId))
            .Add(Restrictions.Eq(nameof(UserPresenceEntry.UserId), user.userId))
            .Add(Restrictions.Ge(nameof(UserPresenceEntry.Date), user.shiftAnalysisProccessedDateTime))
            .Add(Restrictions.Ge(nameof(UserPresenceEntry.Date), DateTime.Now.AddMonths(-2)));
        var data = DBService.FetchDatabaseItems<UserPresenceEntry>(queryCritieria,
            new() { Order.Asc(nameof(UserPresenceEntry.Date)) }, 1000);
      UserContainer container = new UserContainer();
      container.EntityTable = user;
        container.tenantId = user.ScopeId;
        container.userId = user.userId;
        container.previousShift = UsersShiftInfo.Create(user);
        // The stored previous shift may be absent, so an empty UsersShiftInfo with an unset Date
        // stands in. That keeps PreparePrediction on the start path.
        container.previousShift = container.previousShift ?? new UsersShiftInfo();

        if (container.Transform(data))
            return container;

        return null;
    }
}
