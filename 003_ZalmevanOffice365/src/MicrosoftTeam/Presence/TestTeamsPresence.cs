/*
 * Generates test presence data and test profile photos. PopulateRandomProfilePhoto gives most
 * users a photo from a sibling image folder and saves them in batches. For presence, the caller
 * sets userId and first calls populateDateinfoByWindowSize to lay out fixed-size time slots. It
 * then calls populate with ranges per availability. Every slot is then written as a UserPresence
 * row, with the slot's length credited to its status counter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Office365.MicrosoftTeam.Extensions;
using Zalmevan.Office365.MicrosoftTeam.Presence.PersistentObjects;
using Zalmevan.Office365.Operations.Delegation;
using Zalmevan.Office365.Operations.Reporter.Azure;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.Util;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Notification;
using Zalmevan.ProductCore.Essentials.PeriodicAggregator;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;

namespace Zalmevan.Office365.MicrosoftTeam.Presence;

public class TestTeamsPresence
{
    /// <summary>
    /// Maps each slot's start time to an Availability value stored as int. Slots start as FreeIdle
    /// and are overwritten by populate.
    /// </summary>
    public Dictionary<DateTime, int> dates = new Dictionary<DateTime, int>();

    /// <summary>
    /// Slot length in seconds. It is both the step between slot keys and the duration written into
    /// the matching status counter.
    /// </summary>
    public int windowsize = 0;
    /// <summary>
    /// A single row object reused for every insert. userId must be set before populate, because
    /// ApplyAvailability copies it into each row.
    /// </summary>
    public UserPresence userStat = new UserPresence();
    public Guid userId;
    private int tenantId;

    public TestTeamsPresence(int tenantid)
    {
        tenantId = tenantid;
    }

    /// <summary>
    /// Reads every file in the "random-user-images" folder next to the installed root as Base64.
    /// Files that fail to read are skipped by JustTry.
    /// </summary>
    public static void PopulateRandomProfilePhoto()
    {
        var directoryInfo = new DirectoryInfo(ProductFolder.installedRoot)
            .Parent
            .GetDirectories()
            .FirstOrDefault(x => x.Name == "random-user-images");
        List<string> imagesList = new List<string>();
        foreach (var file in directoryInfo.GetFiles())
        {
            ExceptionUtil.JustTry(() => { imagesList.Add(Convert.ToBase64String(System.IO.File.ReadAllBytes(file.FullName))); });
        }
        
        var users = new List<User>();
        int count = 0;
        Random  r     = new Random();
        // Random.Next(1, 10) returns 1 to 9. Users whose running count mod 10 equals it keep their
        // photo; for example, rInt 3 skips users 3, 13 and 23.
        int     rInt  = r.Next(1, 10); //for ints
        foreach (var user in DBService.FetchDatabaseItems<User>())
        {
            count++;
            if (count%10 == rInt) continue;
            // Images are assigned round-robin by count, so user 12 with 5 images gets image 2 in
            // both sizes.
            user.photo48 = imagesList[count % imagesList.Count];
            user.photo96 =  imagesList[count % imagesList.Count];
            users.Add(user);
            // Writes users in batches of 1000. The call after the loop writes whatever remains.
            if (users.Count == 1000)
            {
                DBService.BulkInsertOrUpdate(users);
                users = new List<User>();
            }
        }
        DBService.BulkInsertOrUpdate(users);
        users.Clear();
    }

    /// <summary>
    /// The do-while always adds at least one slot, even when fromdatetime is not before
    /// enddatetime. For example, 10:00 to 10:01 with 20 seconds gives 10:00:00, 10:00:20 and
    /// 10:00:40. Dictionary.Add throws if a start time is already present, such as from a second
    /// overlapping call.
    /// </summary>
    public void populateDateinfoByWindowSize(DateTime fromdatetime, DateTime enddatetime, int seconds)
    {
        windowsize = seconds;
        do
        {
            dates.Add(fromdatetime, (int)Availability.FreeIdle);
            fromdatetime = fromdatetime.AddSeconds(seconds);
        } while (fromdatetime < enddatetime);
    }
    /// <summary>
    /// Each batch handed to the lambda is read as a range from its first to its last time. Every
    /// slot from first to last inclusive, stepping by windowsize, gets the availability key. The
    /// indexer also adds times that are not on the existing grid.
    /// </summary>
    public void populate(Dictionary<int, List<DateTime>> availabilityDatetimelist)
    {
        foreach (var avail in availabilityDatetimelist)
        {
            avail.Value.ForEachWithBatch(0, 2, (x) =>
            {
                DateTime firstOfRange = x.First();
                DateTime lastOfRange = x.Last();
                do
                {
                    dates[firstOfRange] = avail.Key;
                    firstOfRange = firstOfRange.AddSeconds(windowsize);
                } while (firstOfRange <= lastOfRange);
            });
        }
        foreach (var item in dates)
        {
            // The same userStat instance is refilled and inserted for every slot, with its duration
            // fields cleared first, so the second insert argument and the mapping decide whether
            // rows stay distinct.
            ApplyAvailability(item);
            DBService.Insert(userStat, false);
        }
    }

    /// <summary>
    /// Zeroes all status counters, then sets only the one matching the slot's availability to
    /// windowsize. FreeIdle has no case, so slots left at their default are inserted with every
    /// counter at zero.
    /// </summary>
    private void ApplyAvailability(KeyValuePair<DateTime, int> item)
    {
        userStat.Date = item.Key;
        userStat.UserId = userId;
        userStat.ActivityType = item.Value;
        userStat.TenantId = tenantId;
        userStat.isAvailable = 0;
        userStat.isAway = 0;
        userStat.isBeRightBack = 0;
        userStat.isBusy = 0;
        userStat.isDoNotDisturb = 0;
        userStat.isInACall = 0;
        userStat.isInAConferenceCall = 0;
        userStat.isInActive = 0;
        userStat.isInAMeeting = 0;
        userStat.isOffline = 0;
        userStat.isOffWork = 0;
        userStat.isOutOfOffice = 0;
        userStat.isPerecenceUnknown = 0;
        userStat.isPresenting = 0;
        userStat.isUrgentInterruptionsOnly = 0;
        userStat.isAvailableIdle = 0;
        userStat.isBusyIdle = 0;
        switch (item.Value)
        {

            case (int)Availability.Available:
                userStat.isAvailable = windowsize;
                break;
            case (int)Availability.Away:
                userStat.isAway = windowsize;
                break;
            case (int)Availability.BeRightBack:
                userStat.isBeRightBack = windowsize;
                break;
            case (int)Availability.Busy:
                userStat.isBusy = windowsize;
                break;
            case (int)Availability.DoNotDisturb:
                userStat.isDoNotDisturb = windowsize;
                break;
            case (int)Availability.InACall:
                userStat.isInACall = windowsize;
                break;
            case (int)Availability.InAConferenceCall:
                userStat.isInAConferenceCall = windowsize;
                break;
            case (int)Availability.InActive:
                userStat.isInActive = windowsize;
                break;
            case (int)Availability.InAMeeting:
                userStat.isInAMeeting = windowsize;
                break;
            case (int)Availability.Offline:
                userStat.isOffline = windowsize;
                break;
            case (int)Availability.OffWork:
                userStat.isOffWork = windowsize;
                break;
            case (int)Availability.OutOfOffice:
                userStat.isOutOfOffice = windowsize;
                break;
            case (int)Availability.PresenceUnknown:
                userStat.isPerecenceUnknown = windowsize;
                break;
            case (int)Availability.Presenting:
                userStat.isPresenting = windowsize;
                break;
            case (int)Availability.UrgentInterruptionsOnly:
                userStat.isUrgentInterruptionsOnly = windowsize;
                break;
            case (int)Availability.AvailableIdle:
                userStat.isAvailableIdle = windowsize;
                break;
            case (int)Availability.BusyIdle:
                userStat.isBusyIdle = windowsize;
                break;
        }
    }
}
