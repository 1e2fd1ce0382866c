/*
 * Caches EmailFlagDateTime rows in a static two-level map from mailbox ID to the date part of
 * eventDate to the row. Update writes the cache and then the database at once. UpdateCache only
 * marks the row with updatedb and caches it, and GetCacheForDate returns the marked rows of one
 * mailbox. Initialize loads every row from the database, and Get calls it whenever the cache is
 * empty, so a cleared cache is refilled on the next Get. RemoveDate and ClearCache touch only the
 * cache.
 */
using Zalmevan.Office365.ExchangeAnalytics.DataControllingUnit;
using Zalmevan.Office365.ExchangeAnalytics.EntityTracking;
using Zalmevan.Office365.ExchangeAnalytics.ExchangeCache;
using Zalmevan.Office365.ExchangeAnalytics.HelperClasses;
using static Zalmevan.Office365.ExchangeAnalytics.HelperClasses.ExchAnalyticsLogger;
using Zalmevan.Office365.ExchangeAnalytics.StatsPersistentObjects;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;

namespace Zalmevan.Office365.ExchangeAnalytics.ExchangeCache
{

    public class FlagDateCache
    {
        /// <summary>
        /// Outer key is the mailbox ID and inner key the date with its time zeroed; one plain
        /// Dictionary reached through static members.
        /// </summary>
        private static Dictionary<Guid, Dictionary<DateTime, EmailFlagDateTime>> emailFlagData =
                new Dictionary<Guid, Dictionary<DateTime, EmailFlagDateTime>>();

        public static Boolean CheckAndRemoveEmptyDate(EmailFlagDateTime flagInfo)
        {
            // Returns false without reading flagInfo.
            return false;
        }

        /// <summary>
        /// Update value to Cache and DB instantly
        /// </summary>
        /// <param name="flagInfo"></param>
        /// <returns></returns>
        public static Boolean Update(EmailFlagDateTime flagInfo)
        {
            // The three branches amount to an upsert keyed by eventDate.Date: create the mailbox
            // map, add the date, or replace the row. An event at 09:30 and one at 17:00 on the
            // same day therefore end in one entry, holding the later call.
            if (!emailFlagData.ContainsKey(flagInfo.mailboxId))
            {
                emailFlagData.Add(flagInfo.mailboxId, new Dictionary<DateTime, EmailFlagDateTime>());
                emailFlagData[flagInfo.mailboxId].Add(flagInfo.eventDate.Date, flagInfo);
            }
            else if (!emailFlagData[flagInfo.mailboxId].ContainsKey(flagInfo.eventDate.Date))
                emailFlagData[flagInfo.mailboxId].Add(flagInfo.eventDate.Date, flagInfo);
            else
            {
                emailFlagData[flagInfo.mailboxId][flagInfo.eventDate.Date] = flagInfo;
            }

            // Runs after the cache write, so if this call throws, the cache already holds the new
            // row.
            DBService.InsertIfUpdateFails(flagInfo);
            return true;
        }

        /// <summary>
        /// Usage : Update only in Cache for faster UX - Mostly when reading rather than writing
        /// </summary>
        /// <param name="flagInfo"></param>
        /// <returns></returns>
        public static Boolean UpdateCache(EmailFlagDateTime flagInfo, HashSet<DateTime> modifiedEmailFlagDate)
        {
            // Marks the row before caching so GetCacheForDate picks it up; nothing is written to
            // the database here.
            flagInfo.updatedb = true;
            if (!emailFlagData.ContainsKey(flagInfo.mailboxId))
            {
                emailFlagData.Add(flagInfo.mailboxId, new Dictionary<DateTime, EmailFlagDateTime>());
                emailFlagData[flagInfo.mailboxId].Add(flagInfo.eventDate.Date, flagInfo);
            }
            else if (!emailFlagData[flagInfo.mailboxId].ContainsKey(flagInfo.eventDate.Date))
                emailFlagData[flagInfo.mailboxId].Add(flagInfo.eventDate.Date, flagInfo);
            else
            {
                emailFlagData[flagInfo.mailboxId][flagInfo.eventDate.Date] = flagInfo;
            }
            return true;
        }

        public static IEnumerable<EmailFlagDateTime> GetCacheForDate(HashSet<DateTime> modifiedEmailFlagDate, Guid mailboxId)
        {
            if (emailFlagData.ContainsKey(mailboxId))
                return emailFlagData[mailboxId].Where(x => x.Value.updatedb).Select(x => x.Value);
            return null;
        }

        public static void Initialize()
        {
            try
            {
                ExchLog.Info("Initializing Cache of EmailFlagDateTime...");

                Dictionary<Guid, Dictionary<DateTime, EmailFlagDateTime>> tmpValue = new Dictionary<Guid, Dictionary<DateTime, EmailFlagDateTime>>();

                IList<EmailFlagDateTime> flagDateOfEmail = null;
                // Every row of every mailbox is read into memory in one session and transaction
                // before the map is built.
                using (var session = DBService.GetSession(false))
                {
                    using (var tx = session.BeginTransaction())
                    {
                        flagDateOfEmail = session.CreateCriteria(typeof(EmailFlagDateTime)).List<EmailFlagDateTime>();

                        tx.Commit();
                    }
                }

                foreach (var flagDate in flagDateOfEmail)
                {
                    if (!tmpValue.ContainsKey(flagDate.mailboxId))
                    {
                        tmpValue.Add(flagDate.mailboxId, new Dictionary<DateTime, EmailFlagDateTime>());
                    }
                    // Keys here use the date part of eventDate, as Update does; a later row for
                    // the same mailbox and date replaces an earlier one.
                    tmpValue[flagDate.mailboxId][flagDate.eventDate.Date] = flagDate;
                }

                // An empty table leaves the current cache in place, and an exception also leaves
                // the old cache untouched.
                if (tmpValue.Count > 0)
                    emailFlagData = tmpValue;
                ExchLog.Dev($"Initialized Cache of {nameof(EmailFlagDateTime)} with {emailFlagData.Count} items");
            }
            catch (Exception exc)
            {
                ExchLog.Exception(exc, "Error while initializing cache of EmailFlagDateTime");
            }
        }

        public static EmailFlagDateTime Get(Guid mailboxId, DateTime eventDate)
        {
            try
            {
                // An empty cache, including after ClearCache, triggers a full database read on
                // this call.
                if (emailFlagData.Count == 0) Initialize();

                // Keys hold only dates, so eventDate must have a zero time part to match; an
                // eventDate at 10:15 finds nothing even when its day is cached.
                if (!emailFlagData.ContainsKey(mailboxId) || !emailFlagData[mailboxId].ContainsKey(eventDate))
                {
                    return null;
                }
                return emailFlagData[mailboxId][eventDate];
            }
            catch (Exception e)
            {
                // The error is logged with the mailbox and date and then swallowed, so callers get
                // null.
                ExchLog.Exception(e, mailboxId.ToString() + " - " + eventDate.ToString());
                // Suppressed
            }
            return null;
        }

        public static Dictionary<Guid, Dictionary<DateTime, EmailFlagDateTime>> GetCache()
        {
            // Returns the live map itself, so callers' changes alter the cache.
            return emailFlagData;
        }

        public static Dictionary<Guid, Dictionary<DateTime, EmailFlagDateTime>> GetCacheForMailbox(Guid mailboxId)
        {
            // Builds a new outer map with at most one entry, whose inner map is the same object
            // the cache holds.
            return emailFlagData.Where(i => i.Key == mailboxId).ToDictionary(i => i.Key, i => i.Value);
        }

        public static bool ClearCache()
        {
            emailFlagData.Clear();
            ExchLog.Info("Cleared EmailFlagDateTime Cache...");

            return true;
        }

        public static bool RemoveDate(Guid mailboxId, DateTime eventDate)
        {
            if (emailFlagData.ContainsKey(mailboxId) && emailFlagData[mailboxId].ContainsKey(eventDate))
            {
                // Removes only from the cache; the database row stays and comes back with the next
                // Initialize.
                emailFlagData[mailboxId].Remove(eventDate);
                return true;
            }
            else
            {
                ExchLog.Info("For RemoveDate - Date to be removed NotFound : " + eventDate.ToString());
            }
            return false;
        }
    }
}
