/*
 * Builds a snapshot of directory statistics for users, groups and licenses from aggregate queries
 * against the persistence store, then caches the combined result as JSON. Prepare calls the three
 * builders in a fixed order and stores their results under "user", "group" and "license" before
 * writing the cache entry. Each builder opens its own session and fills a stat object from grouped
 * counts and ordered top-10 lists. On any exception a builder logs it and returns the object with
 * whatever fields were filled up to that point, left at their defaults otherwise.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Constants;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using NHibernate.Linq;
using NHibernate.Transform;

namespace Zalmevan.Office365.Operations.Statistics
{
    public class StatisticsManager
    {
        /// <summary>
        /// Each builder catches its own exceptions, so this catch mainly covers serialization and
        /// the cache write. If either of those throws, the dictionary is still returned with all
        /// three entries but nothing is cached.
        /// </summary>
        public static Dictionary<string, object> Prepare()
        {
            LogUtil.InfoWriter(Logger.Util, "Preparing object statistics...");
            var result = new Dictionary<string, object>();
            try
            {
                result["user"] = PrepareUser();
                result["group"] = PrepareGroup();
                result["license"] = PrepareLicense();
                CacheManager.Put("o365ObjStat", result.ToJsonString(false), true);
            }
            catch (Exception e)
            {
                LogUtil.ExceptionWriter(Logger.Util, e, null, true);
            }

            return result;
        }

        /// <summary>
        /// Only live users (aad_isDeleted false) feed every count except deleted. The first loop
        /// must run before licensed is derived, because licensed is computed from all.
        /// </summary>
        public static object PrepareUser()
        {
            var userStat = new UserStat();
            try
            {
                using (var session = DBService.GetSession())
                {
                    // Grouping on two booleans yields at most four rows. For example, rows
                    // (enabled, live)=5, (disabled, live)=2 and (enabled, deleted)=1 give all=7,
                    // enabled=5, disabled=2 and deleted=1. Deleted users are never split by
                    // enabled state, so all always equals enabled plus disabled.
                    foreach (var q in (from s in session.Query<User>()
                                       group s by new
                                       {
                                           s.accountEnabled,
                                           s.aad_isDeleted
                                       } into g
                                       select new
                                       {
                                           g.Key,
                                           count = g.Count()
                                       }).ToList())
                    {
                        if (q.Key.aad_isDeleted)
                        {
                            userStat.deleted += q.count;
                        }
                        else
                        {
                            userStat.all += q.count;

                            if (q.Key.accountEnabled)
                            {
                                userStat.enabled += q.count;
                            }
                            else
                            {
                                userStat.disabled += q.count;
                            }
                        }
                    }

                    // The where clause drops users with neither flag. A user with both flags falls
                    // in the (true,true) group and is added to both totals. So a group
                    // (true,true)=3 adds 3 to noPasswordExpiry and 3 to weakPassword, and the two
                    // totals can together exceed the number of flagged users.
                    foreach (var q in (from s in session.Query<User>()
                                       where (s.noPasswordExpiry || s.weakPassword) && s.aad_isDeleted == false
                                       group s by new
                                       {
                                           s.noPasswordExpiry,
                                           s.weakPassword
                                       } into g
                                       select new
                                       {
                                           g.Key,
                                           count = g.Count()
                                       }).ToList())
                    {
                        if (q.Key.noPasswordExpiry)
                        {
                            userStat.noPasswordExpiry += q.count;
                        }

                        if (q.Key.weakPassword)
                        {
                            userStat.weakPassword += q.count;
                        }
                    }

                    // These are separate COUNT queries, each restricted to live users.
                    userStat.manager =
                        session.Query<User>().Count(x => x.directReports > 0 && x.aad_isDeleted == false);
                    userStat.withoutMgr =
                        session.Query<User>().Count(x => x.manager == 0 && x.aad_isDeleted == false);
                    // A user is unlicensed when licenseMask equals User._zeroLicenses.
                    userStat.unlicensed =
                        session.Query<User>().Count(x => x.licenseMask == User._zeroLicenses && x.aad_isDeleted == false);
                    // Derived rather than queried. With all=7 and unlicensed=2, licensed becomes
                    // 5. If a query above throws, this line is skipped and licensed stays at its
                    // default.
                    userStat.licensed = userStat.all - userStat.unlicensed;
                    userStat.dirSyncEnabled =
                        session.Query<User>().Count(x => x.dirSyncEnabled && x.aad_isDeleted == false);
                    userStat.notPartOfGroups =
                        session.Query<User>().Count(x => x.aad_isDeleted == false && x.memberOf == 0);
                }
            }
            catch (Exception e)
            {
                LogUtil.ExceptionWriter(Logger.Util, e, null, true);
            }

            return userStat;
        }

        /// <summary>
        /// Fills group counts split by the securityEnabled flag, then two top-10 lists by member
        /// count and two lists of the latest deletions.
        /// </summary>
        public static object PrepareGroup()
        {
            var groupStat = new GroupStat();
            try
            {
                using (var session = DBService.GetSession())
                {
                    // Unlike users, deleted groups are also split by type. As a result, deleted
                    // equals securityDeleted plus distributionDeleted, and all equals security
                    // plus distribution.
                    foreach (var q in (from s in session.Query<Group>()
                                       group s by new
                                       {
                                           s.securityEnabled,
                                           s.aad_isDeleted
                                       } into g
                                       select new
                                       {
                                           g.Key,
                                           count = g.Count()
                                       }).ToList())
                    {
                        if (q.Key.aad_isDeleted)
                        {
                            groupStat.deleted += q.count;

                            if (q.Key.securityEnabled)
                            {
                                groupStat.securityDeleted += q.count;
                            }
                            else
                            {
                                groupStat.distributionDeleted += q.count;
                            }
                        }
                        else
                        {
                            groupStat.all += q.count;

                            if (q.Key.securityEnabled)
                            {
                                groupStat.security += q.count;
                            }
                            else
                            {
                                groupStat.distribution += q.count;
                            }
                        }
                    }

                    // Counts live groups with zero members. Since each group falls in exactly one
                    // securityEnabled bucket, allEmpty is the sum of securityEmpty and
                    // distributionEmpty.
                    foreach (var q in (from s in session.Query<Group>()
                                       where s.members == 0 && s.aad_isDeleted == false
                                       group s by s.securityEnabled into g
                                       select new
                                       {
                                           securityEnabled = g.Key,
                                           count = g.Count()
                                       }).ToList())
                    {
                        groupStat.allEmpty += q.count;
                        if (q.securityEnabled)
                        {
                            groupStat.securityEmpty += q.count;
                        }
                        else
                        {
                            groupStat.distributionEmpty += q.count;
                        }
                    }

                    // Each criteria query below returns its rows as two-element object arrays, in
                    // the order the properties are added here. Security groups are listed by
                    // displayName, distribution groups by mail.
                    var projectionListGName = Projections.ProjectionList()
                        .Add(Projections.Property("displayName"))
                        .Add(Projections.Property("members"));

                    var projectionListGMail = Projections.ProjectionList()
                        .Add(Projections.Property("mail"))
                        .Add(Projections.Property("members"));

                    var projectionListGDelName = Projections.ProjectionList()
                        .Add(Projections.Property("displayName"))
                        .Add(Projections.Property("deletionTimestamp"));

                    // The ten security groups with the most members, largest first. Unlike the
                    // counts, this list and the next one apply no aad_isDeleted restriction.
                    groupStat.top10Security = session.CreateCriteria<Group>()
                        .SetProjection(projectionListGName)
                        .Add(Restrictions.Eq("securityEnabled", true))
                        .AddOrder(Order.Desc("members"))
                        .SetMaxResults(10)
                        .List<object>();

                    // Same as the security list, but for groups with securityEnabled false, with
                    // each row holding mail instead of displayName.
                    groupStat.top10Distribution = session.CreateCriteria<Group>()
                        .SetProjection(projectionListGMail)
                        .Add(Restrictions.Eq("securityEnabled", false))
                        .AddOrder(Order.Desc("members"))
                        .SetMaxResults(10)
                        .List<object>();

                    // The ten most recently deleted security groups, newest deletionTimestamp
                    // first. The same projection list is reused for the distribution variant
                    // below.
                    groupStat.recentlyDeletedSec = session.CreateCriteria<Group>()
                        .SetProjection(projectionListGDelName)
                        .Add(Restrictions.Eq("securityEnabled", true))
                        .Add(Restrictions.Eq("aad_isDeleted", true))
                        .AddOrder(Order.Desc("deletionTimestamp"))
                        .SetMaxResults(10)
                        .List<object>();

                    // The distribution counterpart of recentlyDeletedSec, with the same projection
                    // and ordering.
                    groupStat.recentlyDeletedDist = session.CreateCriteria<Group>()
                        .SetProjection(projectionListGDelName)
                        .Add(Restrictions.Eq("securityEnabled", false))
                        .Add(Restrictions.Eq("aad_isDeleted", true))
                        .AddOrder(Order.Desc("deletionTimestamp"))
                        .SetMaxResults(10)
                        .List<object>();

                    // Live mail-enabled groups are split by security flag. A flag value with no
                    // matching groups produces no row, and its total stays at its default.
                    foreach (var q in (from s in session.Query<Group>()
                                       where s.mailEnabled == true && s.aad_isDeleted == false
                                       group s by s.securityEnabled into g
                                       select new
                                       {
                                           securityEnabled = g.Key,
                                           count = g.Count()
                                       }).ToList())
                    {
                        if (q.securityEnabled)
                        {
                            groupStat.mailEnabledSecurity += q.count;
                        }
                        else
                        {
                            groupStat.mailEnabledDistribution += q.count;
                        }
                    }

                    // Live groups with dirSyncEnabled false are tallied as cloud groups, split by
                    // the security flag.
                    foreach (var q in (from s in session.Query<Group>()
                                       where s.dirSyncEnabled == false && s.aad_isDeleted == false
                                       group s by s.securityEnabled into g
                                       select new
                                       {
                                           securityEnabled = g.Key,
                                           count = g.Count()
                                       }).ToList())
                    {
                        if (q.securityEnabled)
                        {
                            groupStat.cloudSecurityGroup += q.count;
                        }
                        else
                        {
                            groupStat.cloudDistributionGroup += q.count;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.ExceptionWriter(Logger.Util, e, null, true);
            }

            return groupStat;
        }

        /// <summary>
        /// Produces two views of licensing: per-service counts of distinct licensed users from
        /// LicenseAssigned, and a histogram of live users keyed by their licenseCount.
        /// </summary>
        public static object PrepareLicense()
        {
            var licenseStat = new LicenseStat();
            try
            {
                var session = DBService.GetSession();
                // The two selected columns carry no aliases, so the AliasToEntityMap transformer
                // keys them by position. That is why the loop reads "0" for the service type id
                // and "1" for the distinct-user count.
                var distinctUserCountByService = session.CreateQuery("SELECT x.serviceTypeId,count(distinct x.userId) FROM LicenseAssigned x group by serviceTypeId ")
                    .SetResultTransformer(Transformers.AliasToEntityMap)
                    .List<Hashtable>();

                // The array has one slot per known service type. A slot stays zero when no user
                // holds that service.
                licenseStat.byService = new int[Office365ServiceType.AllServiceTypes.Count];
                foreach (Hashtable userCount in distinctUserCountByService)
                {
                    var serviceTypeId = Convert.ToInt32(userCount["0"]);
                    var distinctUserCount = Convert.ToInt32(userCount["1"]);
                    // ItemsByValue maps the stored serviceTypeId to its service type, and that
                    // item's index picks the array slot.
                    licenseStat.byService[Office365ServiceType.ItemsByValue[serviceTypeId].index] += distinctUserCount;
                    // Users are counted once per service, not once overall. If service A has 4
                    // distinct users, service B has 3, and 2 users hold both, assignedLicenses
                    // becomes 7 even though only 5 users are involved.
                    licenseStat.assignedLicenses += distinctUserCount;
                }

                licenseStat.byLicenseAssigned = new Dictionary<int, int>();
                // Groups live users by how many licenses each holds, so the result reads as
                // licenses per user mapped to user count. For example, {0:2, 1:4, 3:1} means two
                // users hold none, four hold one and one user holds three. Counts with no users
                // get no key.
                foreach (var q in (from s in session.Query<User>().Where(x => x.aad_isDeleted == false)
                                   group s by s.licenseCount
                    into g
                                   select new
                                   {
                                       g.Key,
                                       count = g.Count()
                                   }).ToList())
                {
                    licenseStat.byLicenseAssigned[q.Key] = q.count;
                }
            }
            catch (Exception e)
            {
                LogUtil.ExceptionWriter(Logger.Util, e, null, true);
            }

            return licenseStat;
        }
    }
}
