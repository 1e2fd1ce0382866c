/*
 * Works out how one change to a drive item moves the document-library and per-user statistics, by
 * comparing the incoming item with its stored copy. GetChangedStatsForItemV2 first classifies the
 * change as added, deleted or modified. It then walks the condition maps from
 * SpodUserStatsUpdaterMap and DriveItemStatsUpdaterMap, evaluating each compiled expression on the
 * new item and, for modifications, on the stored item, and applies deltas through reflection.
 * Library deltas build up in a fresh DocumentLibStats that is returned. User deltas are merged
 * straight into SpodUserStatsTempCache, with the database row as the starting point when the cache
 * has no entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Cache;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Extensions;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.StatsUpdater
{
    /// <summary>
    /// Has no instance state: every member is static, and calls share data only through
    /// SpodUserStatsTempCache and the database.
    /// </summary>
    public class Updater
    {
        /// <summary>
        /// Returns library stat deltas and, as a side effect, merges user stat changes into the
        /// cache. The classification below never reads dbItem for a new file. Otherwise dbItem is
        /// read as soon as the item is restored or deleted.
        /// </summary>
        public static DocumentLibStats GetChangedStatsForItemV2(DriveItem file, DriveItem dbItem)
        {
            var operation = DriveItemOperations.None;

            // Added is tested before Deleted, so an item flagged both new and deleted is treated
            // as added. Anything that is neither added nor deleted, including an already deleted
            // item seen again, falls through to Modified.
            if (file.isNewFile || (file.isRestrored && !dbItem.isRestrored))    // item is a newly created file,
                operation = DriveItemOperations.Added;                          // or item deleted and restored again
            else if ((file.deleted != null || file.isDeleted || file.isMovedTo) && !dbItem.isDeleted)   // item is a new deleted item, previously it was not deleted
                operation = DriveItemOperations.Deleted;
            else
                operation = DriveItemOperations.Modified;

            // Its type.ConditionalChange maps a condition on DriveItem to a pair: a SpodUserStats
            // property to move (Key) and a DriveItem ACL property holding user names (Value).
            var userStatsUpdater = new SpodUserStatsUpdaterMap();

            // Supplies the bool, enum, value and conditional-difference maps used for the library
            // stats below.
            var driveItemStatsUpdater = new DriveItemStatsUpdaterMap();

            /* Get Stats changed for user stats */

            foreach (var property in userStatsUpdater.type.ConditionalChange)
            {
                // The condition is compiled afresh on every pass and decides whether this ACL
                // property applies to the new item.
                var conditionFunc = property.Key.Compile();
                var conditionClause = conditionFunc(file);

                var propertyToCheck = property.Value.Value;

                // Entries with no ACL property, or whose condition is false for the new item, are
                // skipped. So an item that stops meeting a condition yields no user deltas here.
                if (propertyToCheck == null || !conditionClause)
                    continue;

                // The ACL property must hold a HashSet<string>; any other type makes this cast
                // throw.
                var aclCollection = (HashSet<string>) propertyToCheck.GetValue(file);

                IEnumerable<string> usersToDeduct = new HashSet<string>();

                var previousAclCollection = new HashSet<string>();
                // With no stored item the previous ACL stays empty, so every current user counts
                // as an addition.
                if (dbItem != null)
                    previousAclCollection = (HashSet<string>) propertyToCheck.GetValue(dbItem);

                // Deductions are users present in the stored ACL but missing now; additions are
                // the reverse. An add below replaces additions with the whole current ACL, and a
                // delete deducts every user in either ACL.
                usersToDeduct = previousAclCollection.Except(aclCollection);

                // Except yields each name once, even where the source collections repeat entries.
                var usersToAdd = aclCollection.Except(previousAclCollection);


                if (operation == DriveItemOperations.Deleted)
                {
                    // On delete, every user in the current or stored ACL loses one. The other set
                    // stays the plain difference, so users only in the current ACL net to zero.
                    usersToDeduct = aclCollection.Union(previousAclCollection);
                }

                if (operation == DriveItemOperations.Added)
                {
                    usersToAdd = aclCollection;
                }

                // Deductions go out before additions, and on an add they still come from the
                // stored ACL difference. Example: stored {a,b}, current {b,c}, Added gives a -1, b
                // +1, c +1; Modified gives a -1, c +1.
                foreach (var user in usersToDeduct)
                {
                    // Each call moves only the single user stat property named by the map entry,
                    // for one user, by one.
                    tempTestForUserStatsWithValue(file, dbItem, user, -1, property.Value.Key);
                }

                foreach (var user in usersToAdd)
                {
                    tempTestForUserStatsWithValue(file, dbItem, user, 1, property.Value.Key);
                }
            }

            // Applies the item's bool-condition deltas to its creator's stats, keyed by
            // createdByEmail because no user is passed.
            tempTestForUserStats(file, dbItem); // test condition for no conditions added on old code

            /* Get Stats changed for files updater */
            var boolConditions = driveItemStatsUpdater.type.boolConditions.Concat(driveItemStatsUpdater.enumType.enumConditions);

            /* Test Bool Conditions */

            var driveItemStats = new DocumentLibStats();
            // Each entry maps a condition to a list of DocumentLibStats properties: one shared
            // property, or a file property followed by a folder property.
            foreach (var property in boolConditions)
            {
                var conditionFunc = property.Key.Compile();
                var conditionClause = conditionFunc(file);
                var propertiesToCheck = property.Value;

                // The delta is +1 when an added item meets the condition and -1 when a deleted
                // item meets it. On modify it is +1 if the condition became true, -1 if it stopped
                // holding, and 0 if it is unchanged.
                var propertyChange = 0;
                if (operation == DriveItemOperations.Added && conditionClause)
                    propertyChange++;
                else if (operation == DriveItemOperations.Deleted && conditionClause)
                    propertyChange--;
                if (operation == DriveItemOperations.Modified)
                {
                    // The same expression is compiled again to evaluate the stored item.
                    var prevFileVal = property.Key.Compile().Invoke(dbItem);

                    if (conditionClause && !prevFileVal)
                        propertyChange++;
                    if (!conditionClause && prevFileVal)
                        propertyChange--;
                }

                // Null entries are removed in place from the map's own list, so the count check
                // below sees only defined properties.
                var undefinedProperties = propertiesToCheck.Where(x => x == null).ToList();
                undefinedProperties.ForEach(x=> { propertiesToCheck.Remove(x); });

                // A single property is updated whether the item is a file or a folder.
                if (propertiesToCheck.Count < 2)                            // Does not have condition to distinguish relation to file or folder
                {
                    var propertyToUpdate = propertiesToCheck[0];
                    // The stat property must be an int; unboxing any other type throws.
                    var propValue = (int) propertyToUpdate.GetValue(driveItemStats);                // To avoid casting errors, it's safe to convert into int besides it has to be of type int;
                    propertyToUpdate.SetValue(driveItemStats, propValue + propertyChange);    // because it's a simple bool property
                }
                else if (propertiesToCheck.Count == 2)                      // Does have a condition to identify for file and folder separately
                {
                    // Starts from the file property. The folder check runs last, so an item
                    // flagged as both uses the folder property, and an item flagged as neither
                    // keeps the file property.
                    var propertyToUpdate = propertiesToCheck[0];

                    if (file.isFile)
                        propertyToUpdate = propertiesToCheck[0];
                    if (file.isFolder)
                        propertyToUpdate = propertiesToCheck[1];

                    // Do not change condition above this. Its order is important because file can also be a folder

                    var propValue = (int) propertyToUpdate.GetValue(driveItemStats);                // To avoid casting errors, it's safe to convert into int besides it has to be of type int
                    propertyToUpdate.SetValue(driveItemStats, propValue + propertyChange);    // because it's a simple bool property
                }
            }
            /* Test Property Conditions which has more than just True or False */
            /* To check inner property values */

            if (file.isFile)
            {
                // Numeric conditions, such as sizes, are applied only to files. Each entry names a
                // condition, a DriveItem property to read (propertyToGetValue) and a
                // DocumentLibStats property to move (propToUpdate).
                foreach (var property in driveItemStatsUpdater.type.boolConditionWithValue)
                {
                    var conditionFunc = property.Key.Compile();
                    var conditionClause = conditionFunc(file);

                    var conditionClauseOfPrevFile = false;

                    var propertyOfItemToAccess = property.Value.propertyToGetValue;

                    // Only int and long source types are applied below; any other type leaves the
                    // stat untouched.
                    var type = propertyOfItemToAccess.PropertyType;

                    object item;
                    object itemToDeduct;
                    if (propertyOfItemToAccess != null
                    ) // If propertyOfItemToAccess not defined, indicates that the update is done for the item itself rather than item's property
                    {
                        // item is the new value. itemToDeduct is the stored value, or the new
                        // value again when there is no stored item.
                        item = propertyOfItemToAccess.GetValue(file);
                        itemToDeduct = item;
                        if (dbItem != null)
                            itemToDeduct = propertyOfItemToAccess.GetValue(dbItem);
                    }
                    else
                    {
                        item = propertyOfItemToAccess;
                        itemToDeduct = item;
                    }

                    // amountToAdd is subtracted twice below. Setting it to item on delete
                    // therefore yields -item; for example, a 50 value gives 50 - 50 - 50 = -50. An
                    // add leaves it null, so the full new value is added.
                    object amountToAdd = null;
                    var add = false;
                    if (operation == DriveItemOperations.Added && conditionClause)
                    {
                        add = true;
                    }
                    else if (operation == DriveItemOperations.Deleted && conditionClause)
                    {
                        add = true;
                        amountToAdd = item;
                    }

                    // On modify, the result depends on both conditions: newly true adds the whole
                    // new value, and still true adds the difference.
                    if (operation == DriveItemOperations.Modified)
                    {
                        add = true;
                        conditionClauseOfPrevFile = property.Key.Compile().Invoke(dbItem);

                        // The condition has just stopped holding, so the whole previous value is
                        // removed: prev - prev - prev nets to -prev.
                        if (!conditionClause && conditionClauseOfPrevFile)
                            amountToAdd = item = itemToDeduct;
                    }

                    // Clears add when the condition is false both now and before. Outside modify,
                    // conditionClauseOfPrevFile stays false, so this also drops an add or delete
                    // whose condition is false.
                    if (!conditionClause && !conditionClauseOfPrevFile) 
                        add = false;
                    
                    /* Add the value and update the object */
                    if (add && (type == typeof(int) || type == typeof(long)))
                    {
                        // The stat property is unboxed with the source property's type, so both
                        // must be the same numeric type.
                        PropertyInfo propToUpdate = property.Value.propToUpdate;
                        var prop = propToUpdate.GetValue(driveItemStats);
                        if (type == typeof(int))
                        {
                            // A null amountToAdd means there is nothing to deduct.
                            if (amountToAdd == null) amountToAdd = 0;
                            int newItem = (int) item;
                            int deductItem = (int)amountToAdd;
                            int prevItem = (int) itemToDeduct;
                            // Only when the condition holds both before and after does the
                            // stat move by the difference between old and new values rather
                            // than the whole value. That happens only on modify, where
                            // deductItem is 0. Example: previous 100, new 60 moves the stat by
                            // 60 - 100 = -40.
                            if (conditionClause && conditionClauseOfPrevFile)
                                newItem -= prevItem;

                            propToUpdate.SetValue(driveItemStats, (int) prop + newItem - deductItem - deductItem);
                        }

                        // The long branch is kept separate because a boxed long can only be
                        // unboxed as long; unboxing it as int throws InvalidCastException.
                        if (type == typeof(long))
                        {
                            if (amountToAdd == null) amountToAdd = 0L;
                            long newItem = (long)item;
                            long deductItem = (long)amountToAdd;
                            long prevItem = (long)itemToDeduct;
                            // Same arithmetic as the int branch.
                            if (conditionClause && conditionClauseOfPrevFile)
                                newItem -= prevItem;
                            propToUpdate.SetValue(driveItemStats, (long) prop + newItem - deductItem - deductItem);
                        }
                    }
                }
            }

            /* Handle stats which requires conditional difference (subtraction of conditional variables) */

            ComputeConditionalDifference(driveItemStatsUpdater, file, dbItem, operation, driveItemStats);

            // FileTypes
            if (operation == DriveItemOperations.Added)
            {
                // Per-type counts and storage move only on add and delete. A modify, such as a
                // size change, leaves these three collections untouched here.
                driveItemStats.fileTypes.Add(file.fileType.ToString(), 1);
                driveItemStats.immediateChildrenTypes.Add(file.fileType.ToString(), 1);
                driveItemStats.storageByFileTypes.Add(file.fileType.ToString(), file.size);
            }
            // Same keys as the add case, with negated count and size.
            if (operation == DriveItemOperations.Deleted)
            {
                driveItemStats.fileTypes.Add(file.fileType.ToString(), -1);
                driveItemStats.immediateChildrenTypes.Add(file.fileType.ToString(), -1);
                driveItemStats.storageByFileTypes.Add(file.fileType.ToString(), -file.size);
            }

            // The returned object holds only the changes caused by this one item.
            return driveItemStats;
        }


        /// <summary>
        /// Applies numeric changes for addConditionalDifference entries. An add that meets the
        /// condition adds the value, and a delete that meets it subtracts the value. A modify adds
        /// new minus stored whatever the condition, and every other case adds nothing.
        /// </summary>
        public static void ComputeConditionalDifference(
            DriveItemStatsUpdaterMap updater,
            DriveItem file,
            DriveItem dbItem,
            DriveItemOperations operation,
            DocumentLibStats tempStat
        )
        {
            foreach (var item in updater.type.addConditionalDifference)
            {
                // Any exception in an entry is swallowed. Since SetValue is the last step, a
                // failure before it leaves tempStat unchanged and the loop moves on to the next
                // entry.
                try
                {
                    var conditionFunc = item.Key.Compile();
                    var conditionClause = conditionFunc(file);

                    var propertyOfItemToAccess = item.Value.propertyToGetValue;
                    object i = null;
                    object dbItemValue = null;
                    object fileValue = null;

                    // Both values are read up front but are used only by the modify branch.
                    if (dbItem != null)
                        dbItemValue = propertyOfItemToAccess.GetValue(dbItem);
                    if (file != null)
                        fileValue = propertyOfItemToAccess.GetValue(file);

                    var type = propertyOfItemToAccess.PropertyType;
                    object amountToAdd;
                    if (propertyOfItemToAccess != null
                    ) // If propertyOfItemToAccess not defined, indicates that the update is done for the item itself rather than item's property
                    {
                        amountToAdd = propertyOfItemToAccess.GetValue(file);
                    }
                    else
                    {
                        amountToAdd = propertyOfItemToAccess;
                    }


                    // On delete, i takes the value and is subtracted twice below, so a value of 30
                    // gives 30 - 30 - 30 = -30. An add or delete that fails the condition is reset
                    // to zero of the property's type.
                    if (operation == DriveItemOperations.Added && conditionClause)
                        amountToAdd = amountToAdd;
                    else if (operation == DriveItemOperations.Deleted && conditionClause)
                        i = amountToAdd;
                    else if (operation != DriveItemOperations.Modified)
                        amountToAdd = type == typeof(long) ? (object) 0L : 0;

                    // Example: stored 100, new 60 gives a diff of 60 - 100 = -40, which replaces
                    // amountToAdd.
                    if (operation == DriveItemOperations.Modified)
                    {
                        object diff = null;
                        // If either item or either value is missing, the modify adds nothing.
                        if (dbItemValue == null || fileValue == null)
                        {
                            diff = 0;
                        }
                        else if (dbItemValue != null && fileValue != null)
                        {
                            // Both values are cast to the property's own type, int or long.
                            diff = type == typeof(long)
                                ? (object) ((long) fileValue - (long) dbItemValue)
                                : (int) fileValue - (int) dbItemValue;
                        }

                        if (diff != null)
                        {
                            amountToAdd = diff;
                        }
                    }

                    /* Add the value and update the object */
                    if (type == typeof(int) || type == typeof(long))
                    {
                        // The stat property is unboxed with the source type, so it must match the
                        // source property's numeric type.
                        PropertyInfo propToUpdate = item.Value.propToUpdate;
                        object prop = propToUpdate.GetValue(tempStat);

                        if (type == typeof(int))
                        {
                            if (i == null) i = 0;

                            propToUpdate.SetValue(tempStat, (int)prop + (int)amountToAdd - ((int) i) - ((int)i));
                        }

                        if (type == typeof(long))
                        {
                            if (i == null) i = 0L;
                            propToUpdate.SetValue(tempStat, (long) prop + (long) amountToAdd - ((long)i) - ((long)i));
                        }
                    }
                }
                catch (Exception) { }
            }
        }


        /// <summary>
        /// Updates the creator's running stats. The bool-condition change comes from
        /// GetChangedStatForUser and is merged into the cached or stored record, or saved as a new
        /// record when neither exists.
        /// </summary>
        public static void tempTestForUserStats(
            DriveItem file,
            DriveItem dbItem,
            string user = null,
            int valueToAdd = 0,
            PropertyInfo propertyToUpdate = null
        )
        {
            var userChange = GetChangedStatForUser(file, dbItem);

            // The cache key is tenant:site:drive:createdByEmail, even when a user is passed; user
            // only replaces userId on a newly created record.
            var spodUserStatTemp = SpodUserStatsTempCache.Get(file.tenantIdPk + ":" + file.siteIdPk + ":" + file.driveIdPk +
                                                              ":" + file.createdByEmail, false);
            if (spodUserStatTemp == null)
            {
                // When the cache has no entry, the first database row matching the same four
                // fields is loaded instead.
                spodUserStatTemp = DBService.FetchDatabaseFirstItem<SpodUserStats>(
                    Restrictions.Eq("tenantId", file.tenantIdPk)
                    && Restrictions.Eq("siteId", file.siteIdPk)
                    && Restrictions.Eq("driveId", file.driveIdPk)
                    && Restrictions.Eq("userId", file.createdByEmail)
                );
            }

            // SetValue replaces that property on the change rather than adding to it, and
            // valueToAdd must fit the property's type.
            if (propertyToUpdate != null) propertyToUpdate.SetValue(userChange, valueToAdd);

            // Only seven counters are merged here; the access-by-inheritance and unique-permission
            // counters are left as stored.
            if (spodUserStatTemp != null)
            {
                spodUserStatTemp.fileUploadCount += userChange.fileUploadCount;
                spodUserStatTemp.folderUploadCount += userChange.folderUploadCount;
                spodUserStatTemp.storage += userChange.storage;
                spodUserStatTemp.liveStorage += userChange.liveStorage;
                spodUserStatTemp.liveFileCount += userChange.liveFileCount;
                spodUserStatTemp.liveFolderCount += userChange.liveFolderCount;
                spodUserStatTemp.filesWithAccess += userChange.filesWithAccess;

                SpodUserStatsTempCache.Put(spodUserStatTemp);
            }
            else
            {
                // With no existing record, the change itself becomes the record: it gets identity
                // fields and isNewData, which marks it as not yet in the database.
                userChange.tenantId = file.tenantIdPk;
                userChange.siteId = file.siteIdPk;
                userChange.driveId = file.driveIdPk;
                userChange.siteType = file.siteType;
                userChange.userId = file.createdByEmail;
                // A missing id becomes Guid.Empty.
                userChange.sharepointIdsSiteId = file.sharepointIdsSiteId == null ? Guid.Empty : (Guid) file.sharepointIdsSiteId;
                userChange.sharepointIdsWebId = file.sharepointIdsWebId == null ? Guid.Empty : (Guid)file.sharepointIdsWebId;
                if (user != null) userChange.userId = user;
                userChange.isNewData = true;
                
                SpodUserStatsTempCache.Put(userChange);
            }
        }

        /// <summary>
        /// Moves one access counter for one named user by valueToAdd. The record is keyed by that
        /// user and built the same way as in tempTestForUserStats, except that all twelve counters
        /// are merged.
        /// </summary>
        public static void tempTestForUserStatsWithValue(
            DriveItem file,
            DriveItem dbItem,
            string user,
            int valueToAdd = 0,
            PropertyInfo propertyToUpdate = null
        )
        {
            // The change starts from a new SpodUserStats, not from GetChangedStatForUser, so
            // bool-condition deltas are not applied a second time here.
            var userChange = new SpodUserStats();

            // The key ends in the given user rather than the item's creator.
            var spodUserStatTemp = SpodUserStatsTempCache.Get(file.tenantIdPk + ":" + file.siteIdPk + ":" + file.driveIdPk +
                                                              ":" + user, false);
            if (spodUserStatTemp == null)
            {
                spodUserStatTemp = DBService.FetchDatabaseFirstItem<SpodUserStats>(
                    Restrictions.Eq("tenantId", file.tenantIdPk)
                    && Restrictions.Eq("siteId", file.siteIdPk)
                    && Restrictions.Eq("driveId", file.driveIdPk)
                    && Restrictions.Eq("userId", user)
                );
            }

            // Only this property is set on the change; every other counter keeps whatever a new
            // SpodUserStats starts with.
            if (propertyToUpdate != null) propertyToUpdate.SetValue(userChange, valueToAdd);

            if (spodUserStatTemp != null)
            {
                spodUserStatTemp.fileUploadCount += userChange.fileUploadCount;
                spodUserStatTemp.folderUploadCount += userChange.folderUploadCount;
                spodUserStatTemp.storage += userChange.storage;
                spodUserStatTemp.liveStorage += userChange.liveStorage;
                spodUserStatTemp.liveFileCount += userChange.liveFileCount;
                spodUserStatTemp.liveFolderCount += userChange.liveFolderCount;
                spodUserStatTemp.filesWithAccess += userChange.filesWithAccess;
                spodUserStatTemp.folderWithAccess += userChange.folderWithAccess;
                spodUserStatTemp.filesWithInheritedAccess += userChange.filesWithInheritedAccess;
                spodUserStatTemp.foldersWithInheritedAccess += userChange.foldersWithInheritedAccess;
                spodUserStatTemp.filesWithUniquePermissionAccess += userChange.filesWithUniquePermissionAccess;
                spodUserStatTemp.foldersWithUniquePermissionAccess += userChange.foldersWithUniquePermissionAccess;

                SpodUserStatsTempCache.Put(spodUserStatTemp);
            }
            else
            {
                // userId is set to the creator first and replaced by user whenever one is given.
                userChange.tenantId = file.tenantIdPk;
                userChange.siteId = file.siteIdPk;
                userChange.driveId = file.driveIdPk;
                userChange.siteType = file.siteType;
                userChange.sharepointIdsSiteId = file.sharepointIdsSiteId == null ? Guid.Empty : (Guid)file.sharepointIdsSiteId;
                userChange.sharepointIdsWebId = file.sharepointIdsWebId == null ? Guid.Empty : (Guid)file.sharepointIdsWebId;
                userChange.userId = file.createdByEmail;
                if (user != null) userChange.userId = user;
                userChange.isNewData = true;

                SpodUserStatsTempCache.Put(userChange);
            }
        }


        /// <summary>
        /// Builds the creator's delta from the user bool conditions. Each entry pairs a
        /// SpodUserStats property (Key) with an optional DriveItem property (Value): with no Value
        /// the stat moves by +1, -1 or 0, and with a Value the stat is set from the item property.
        /// </summary>
        public static SpodUserStats GetChangedStatForUser(DriveItem file, DriveItem dbItem)
        {
            var userStatsUpdater = new SpodUserStatsUpdaterMap();
            var userStat = new SpodUserStats();
            var boolConditions = userStatsUpdater.type.boolConditions;

            // The classification repeats the one in GetChangedStatsForItemV2, so both methods
            // treat the same change alike.
            var operation = DriveItemOperations.None;

            // As in GetChangedStatsForItemV2, a restored item counts as added only when the
            // stored copy was not already restored, so both methods classify the same change
            // alike.
            if (file.isNewFile || (file.isRestrored && !dbItem.isRestrored)) // item is a newly created file or item is restored from recyclebin
                operation = DriveItemOperations.Added;
            else if ((file.deleted != null || file.isDeleted || file.isMovedTo) && !dbItem.isDeleted) // item is a new deleted item, previously it was not deleted
                operation = DriveItemOperations.Deleted;
            else
                operation = DriveItemOperations.Modified;

            foreach (var property in boolConditions)
            {
                var conditionFunc = property.Key.Compile();
                var conditionClause = conditionFunc(file);

                // The delta rules match the library loop: +1 or -1 on add or delete when the
                // condition holds, and on modify only when the condition changes.
                var propertyChange = 0;
                if (operation == DriveItemOperations.Added && conditionClause)
                {
                    propertyChange = 1;
                }
                else if (operation == DriveItemOperations.Deleted && conditionClause)
                {
                    propertyChange = -1;
                }

                if (operation == DriveItemOperations.Modified)
                {
                    var prevFileVal = property.Key.Compile().Invoke(dbItem);

                    if (conditionClause && !prevFileVal)
                        propertyChange = 1;
                    if (!conditionClause && prevFileVal)
                        propertyChange = -1;
                }

                var propertiesToCheck = property.Value;
                PropertyInfo propertyToUpdate = propertiesToCheck.Value;

                if (propertyToUpdate != null) // Check if defined
                {
                    // The fallback is the value a newly constructed DriveItem holds, used whenever
                    // none of the cases below applies.
                    object value = propertyToUpdate.GetValue(new DriveItem()); // get default value assigned

                    if (operation == DriveItemOperations.Added && conditionClause)
                    {
                        value = propertyToUpdate.GetValue(file);
                    }
                    else if (operation == DriveItemOperations.Deleted && conditionClause)
                    {
                        // On delete, the stored value is negated through dynamic, so the numeric
                        // type is resolved at runtime.
                        value = propertyToUpdate.GetValue(dbItem);
                        value = (dynamic) value * -1;
                    }
                    else if (operation == DriveItemOperations.Modified && conditionClause)
                    {
                        // On modify with the condition true, only the difference is taken, even if
                        // the condition was false before. Example: old 200, new 350 gives 150.
                        object newValue = propertyToUpdate.GetValue(file);
                        object oldValue = propertyToUpdate.GetValue(dbItem);

                        try
                        {
                            // GenericExtensions.InvokeOperator is tried first with "-"; if it
                            // throws, dynamic subtraction is used instead.
                            value = GenericExtensions.InvokeOperator(newValue, oldValue, "-");
                        }
                        catch (Exception)
                        {
                            value = (dynamic) newValue - (dynamic) oldValue;
                        }
                    }

                    // Overwrites the stat property, so the value's type must match it.
                    propertiesToCheck.Key.SetValue(userStat, value);
                }
                else
                {
                    // Counter properties must be int for this unboxing to succeed.
                    object value = propertiesToCheck.Key.GetValue(userStat);
                    propertiesToCheck.Key.SetValue(userStat, (int) value + propertyChange);
                }
            }

            // Identity fields are left unset here; tempTestForUserStats fills them only when it
            // creates a new record.
            return userStat;
        }
    }
}
