/*
 * Keeps a daily count of notifications sent per template and mail type, and holds it in two
 * places: a persistent cache entry and database rows keyed by template, mail type and day. The
 * cache entry maps each template id to a string map that holds one count per mail type plus a
 * "date" string. UpdateNotificationCount reads that map, either adds to today's count or starts a
 * fresh one, writes the whole map back, and then inserts or updates the matching row.
 * CleanNotificationCount removes a template from both places. Both methods run under one static
 * lock, so their read-change-write of the shared cache entry does not interleave within the
 * process.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.PropertyNotifications.Templating
{
    public class TemplateNotificationCount
    {
        /// <summary>
        /// Cache key for the dictionary that both static methods share; every change rewrites the
        /// whole dictionary under this key.
        /// </summary>
        private static string notificationCountCacheKey = "Template Notification Count";
        /// <summary>
        /// Serializes the get-change-put sequence on the cached dictionary across both static
        /// methods.
        /// </summary>
        private static readonly object notificationCountInfoLock = new object();

        public virtual int templateId { get; set; }
        public virtual DateTime generatedDate { get; set; }
        public virtual int mailType { get; set; }
        public virtual int notificationCount { get; set; }

        public TemplateNotificationCount()
        { }

        /// <summary>
        /// Builds the row that UpdateNotificationCount writes. Callers pass DateTime.Now.Date, so
        /// generatedDate carries no time part and all writes on one day share one key value.
        /// </summary>
        public TemplateNotificationCount( NotifierTemplate template, MailTemplateType mailType,int notificationCount, DateTime generatedDate)
        {
            this.templateId = template.profileId;
            this.notificationCount = notificationCount;
            this.generatedDate = generatedDate;
            this.mailType = (int)mailType;
        }


        public static void CleanNotificationCount(int templateId)
        {
            lock (notificationCountInfoLock)
            {
                //remove entry in database
                Dictionary<long, Dictionary<string, string>> notificationCountDictionary = new Dictionary<long, Dictionary<string, string>>();
                // When nothing is cached, the method works on an empty dictionary and still stores
                // it below, so the cache key exists afterwards.
                if (CacheManager.HasKey(notificationCountCacheKey))
                {
                    notificationCountDictionary = CacheManager.Get<Dictionary<long, Dictionary<string, string>>>(notificationCountCacheKey);
                }

                if (notificationCountDictionary.ContainsKey(templateId))
                    notificationCountDictionary.Remove(templateId);

                CacheManager.Put(notificationCountCacheKey, notificationCountDictionary, isPersistent: true);

                // The criterion matches on templateId alone, so rows of every mail type and every
                // date for the template are targeted, not only today's.
                DBService.DeleteDatabaseItems<TemplateNotificationCount>(Restrictions.Eq($"templateId", templateId));
            }
        }


        /// <summary>
        /// Adds count to today's total for the template and mail type; a stored date other than
        /// today restarts the totals, this one at count.
        /// </summary>
        public static void UpdateNotificationCount(NotifierTemplate template, MailTemplateType mailType, int count = 1)
        {
            lock (notificationCountInfoLock)
            {
                Dictionary<long, Dictionary<string, string>> notificationCountDictionary = new Dictionary<long, Dictionary<string, string>>();
                if (CacheManager.HasKey(notificationCountCacheKey))
                {
                    notificationCountDictionary = CacheManager.Get<Dictionary<long, Dictionary<string, string>>>(notificationCountCacheKey);
                }

                // The cache is keyed by template, and each mail type keeps its count under its own
                // key in the template's entry ("count" for user mails), as the database keeps a row
                // per mail type.
                string countKey = mailType == MailTemplateType.user ? "count" : "count" + (int)mailType;
                // First count for this template: the new entry holds the count under countKey and
                // today's date in dd-MM-yyyy form, and a new row is inserted.
                if ((notificationCountDictionary.Count == 0) || notificationCountDictionary.NotContainsKey(template.profileId))
                {
                    notificationCountDictionary.Add(template.profileId, new Dictionary<string, string>() { { countKey, count.ToString() }, { "date", DateTime.Now.ToString("dd-MM-yyyy") } });
                    CacheManager.Put(notificationCountCacheKey, notificationCountDictionary, isPersistent: true);
                    DBService.Insert(new TemplateNotificationCount(template, mailType, count, DateTime.Now.Date));
                    Log.Preview($"{template.profileId} Notification Count initialized for {template.profileId} to {count} on {notificationCountDictionary[template.profileId]["date"]}");
                }
                else
                {
                    // Adding in place needs two things: today's date in the entry and an existing
                    // count for this mail type. Otherwise the else branch starts the count at the
                    // given value.
                    if (notificationCountDictionary[template.profileId]["date"] == DateTime.Now.ToString("dd-MM-yyyy") && notificationCountDictionary[template.profileId].ContainsKey(countKey))
                    {
                        // Counts are stored as strings, so they are parsed and written back as
                        // text. For example, a stored "3" with count 2 becomes "5", and the row
                        // for today and this mail type is updated to 5.
                        int existingCount = int.Parse(notificationCountDictionary[template.profileId][countKey]);
                        notificationCountDictionary[template.profileId][countKey] = (count + existingCount).ToString();
                        CacheManager.Put(notificationCountCacheKey, notificationCountDictionary, isPersistent: true);
                        DBService.Update(new TemplateNotificationCount(template, mailType,count + existingCount, DateTime.Now.Date));
                        Log.Preview($"{template.profileId} Notification Count updated for {template.profileId} from {existingCount} to {count + existingCount} on {DateTime.Now.Date}");
                    }
                    else
                    {
                        Log.Preview($"{template.profileId} Notification Count initialized for {template.profileId} to {count} on {DateTime.Now.Date} and cleared for {notificationCountDictionary[template.profileId]["date"]}");
                        // A new day restarts every mail type's count; a mail type first sent today
                        // joins the counts the other types have today.
                        if (notificationCountDictionary[template.profileId]["date"] != DateTime.Now.ToString("dd-MM-yyyy"))
                            notificationCountDictionary[template.profileId] = new Dictionary<string, string>() { { "date", DateTime.Now.ToString("dd-MM-yyyy") } };
                        // Both paths of the else branch set this mail type's count to the given
                        // value and insert a new row for today. For example, an entry dated
                        // yesterday holding "7" becomes today's date with "1" when count is 1,
                        // while yesterday's row is left as it was.
                        notificationCountDictionary[template.profileId][countKey] = count.ToString();
                        CacheManager.Put(notificationCountCacheKey, notificationCountDictionary, isPersistent: true);
                        DBService.Insert(new TemplateNotificationCount(template, mailType, count, DateTime.Now.Date));
                    }
                }
            }
        }

        /// <summary>
        /// Compares all four fields, including notificationCount, so two objects with the same key
        /// but different counts are not equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            var count = obj as TemplateNotificationCount;
            if (count == null)
                return false;
            if ((count.templateId == this.templateId) && (count.generatedDate == this.generatedDate) && (count.notificationCount == this.notificationCount) && (count.mailType == this.mailType))
                return true;
            else
                return false;
        }

        public override int GetHashCode()
        {
            // Hashes a '|'-joined string of the same four fields that Equals compares, so equal
            // objects give equal hashes.
            return (templateId.ToString() + "|" + generatedDate.ToString() + "|" + mailType.ToString() + "|" + notificationCount.ToString()).GetHashCode();
        }

    }

    /// <summary>
    /// The composite id of templateId, mailType and generatedDate allows at most one row per
    /// template, mail type and day; notificationCount is the only non-key column.
    /// </summary>
    public class TemplateNotificationCountMap : NHibernate.Mapping.ByCode.Conformist.ClassMapping<TemplateNotificationCount>
    {
        public TemplateNotificationCountMap()
        {
            ComposedId(map => 
            { 
                map.Property(x => x.templateId);
                map.Property(x => x.mailType);
                map.Property(x => x.generatedDate); 
            });

            Property(x => x.notificationCount);
        }
    }
}
