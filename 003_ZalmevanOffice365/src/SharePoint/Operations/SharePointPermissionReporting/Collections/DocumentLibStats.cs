/*
 * Holds per-library counters for sharing, permissions and file types, and merges and summarizes
 * them. Counters are collected elsewhere; transform then derives the not-shared and internal
 * counts by subtraction, sets scope bit flags, packs related counters into dictionaries keyed by
 * bitmask, and rebuilds the immediate-children counts from immediateChildrenTypes. The + operator
 * combines two instances. It copies identity fields from the left operand, adds every int and long
 * property that is not an id property, and merges the fileTypes and storageByFileTypes
 * dictionaries by key. Equals and GetHashCode look only at identity keys, not at counters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Extensions;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections
{
    public class DocumentLibStats : statsCollection
    {
        /// <summary>
        /// The conversion is a JSON round trip, so only members whose serialized names match
        /// members of DailySummaryReport carry values across.
        /// </summary>
        public static explicit operator DailySummaryReport(DocumentLibStats stats)
        {
            return JsonConvert.DeserializeObject<DailySummaryReport>(JsonConvert.SerializeObject(stats));
        }
        /// <summary>
        /// The three dictionaries start empty, so transform and the merge loops can enumerate them
        /// on a freshly built instance.
        /// </summary>
        public DocumentLibStats()
        {
            fileTypes = new Dictionary<string, int>();
            immediateChildrenTypes = new Dictionary<string, int>();
            storageByFileTypes = new Dictionary<string, long>();
        }
        /// <summary>
        /// Super method that transform file and user data.
        /// </summary>
        public virtual void transform()
        {
            updatedDateTime = DateTime.Now;
            // These counts come from subtraction, so the totals and the shared counts must already
            // be filled in; for example, fileCount 10 and fileSharedCount 4 give 6 files not
            // shared.
            filesNotSharedCount = fileCount - fileSharedCount;
            FoldersNotSharedCount = folderCount - folderSharedCount;
            filesSharedInternallyCount = fileSharedCount - filesSharedExternallyCount;
            foldersSharedInternallyCount = folderSharedCount - foldersSharedExternallyCount;

            totalMalwareFilesCreatedByInternalUser = totalMalwareFilesCreatedByUser - totalMalwareFilesCreatedByExternalUser;
            totalFilesCreatedByInternalUsers = totalFilesCreatedByUser - totalFilesCreatedByExternalUsers;
            totalFoldersCreatedByInternalUsers = totalFoldersCreatedByUser - totalFoldersCreatedByExternalUsers;
            totalFilesLastModifiedByInternalUsers = totalFilesLastModifiedByUser - totalFilesLastModifiedByExternalUser;

            // sharedScope is only ever OR-ed and never cleared here, so a bit set by an earlier
            // call stays set. Bit 2 means external sharing and bit 1 means internal sharing, so
            // both together give 3.
            if ((filesSharedExternallyCount > 0) || (foldersSharedExternallyCount > 0)) sharedScope |= 2;
            if ((filesSharedInternallyCount > 0) || (foldersSharedInternallyCount > 0)) sharedScope |= 1;

            totalFoldersLastModifiedByInternalUsers = totalFoldersLastModifiedByUser - totalFoldersLastModifiedByExternalUser;
            // The same bit scheme is computed from sums; for example, 0 internal files and 2
            // internal folders give a sum of 2, which sets bit 1.
            contentSharedScope |= (((filesSharedInternallyCount + foldersSharedInternallyCount) > 0) ? 1 : 0);
            contentSharedScope |= (((filesSharedExternallyCount + foldersSharedExternallyCount) > 0) ? 2 : 0);
           
            // Keys are bitmasks with 1 for anonymous, 2 for organization and 4 for specific
            // people, and combinations are their sums: 3 = 1|2, 5 = 1|4, 6 = 2|4 and 7 means all
            // three. Each call replaces the dictionary with a new one.
            LinkTypeStats =
                new Dictionary<int, int>
                {
                    { 1, TotalFilesWithOnlyAnonymousLinks},
                    { 2, TotalFilesWithOnlyOrganizationLinks},
                    { 4, TotalFilesWithOnlySpecificPeopleLinks},
                    { 3, TotalFilesWithAnonymousAndOrganizationLinks },
                    { 5, TotalFilesWithAnonymousAndSpecificPeopleLinks },
                    { 6, TotalFilesWithOrgazitationAndSpecificPeopleLinks },
                    { 7, TotalFilesWithAllTypeOfLinks }
                };

            // The same bitmask keys are used here with 1 for internal, 2 for external and 4 for
            // anonymous, so 7 counts files shared in all three ways.
            fileSharedScopeStats =
                new Dictionary<int, int>
                {
                    { 1, filesSharedInternally},
                    { 2, filesSharedExternally},
                    { 4, filesSharedAnonymously },
                    { 3, totalFilesSharedInternallyAndExternally},

                    { 5, filesSharedInternallyAndAnonymously},
                    { 6, filesSharedExternallyAndAnonymously },
                    { 7, filesSharedInternallyExternallyAnonymously}

                };
            folderSharedScopeStats =
                new Dictionary<int, int>
                {
                    { 1, foldersSharedInternally},
                    { 2, foldersSharedExternally},
                    { 4, foldersSharedAnonymously },
                    { 3, totalFoldersSharedInternallyAndExternally},
                   
                    { 5, foldersSharedInternallyAndAnonymously},
                    { 6, foldersSharedExternallyAndAnonymously },
                    { 7, foldersSharedInternallyExternallyAnonymously}

                };
            // The permission keys follow the same scheme, with 1 for read, 2 for write and 4 for
            // full control.
            filePermissionStats = new Dictionary<int, int>
            {
                {1,filesWithRead},
                {2,filesWithWrite},
                {4,filesWithFullControl},
                {3,filesWithReadAndWrite},
                {5,filesWithReadAndFullControl},
                {6,filesWithWriteAndFullControl},
                {7,filesWithReadWriteFullControl},
            };
            folderPermissionStats = new Dictionary<int, int>
            {
                {1,foldersWithRead},
                {2,foldersWithWrite},
                {4,foldersWithFullControl},
                {3,foldersWithReadAndWrite},
                {5,foldersWithReadAndFullControl},
                {6,foldersWithWriteAndFullControl},
                {7,foldersWithReadWriteFullControl},
            };

            // updating file type immediate children file statistics
            immediateAudioFileCount = 0;
            immediateImageFileCount = 0;
            immediateVideoFileCount = 0;
            immediateTextFileCount = 0;
            immediateDocumentFileCount = 0;
            immediateOtherFileTypeCount = 0;
            immediateFileCount = 0;
            immediateFolderCount = 0;

            // The zeroing above lets transform run more than once without adding the dictionary
            // counts twice.
            foreach (KeyValuePair<string, int> fileType in immediateChildrenTypes)
            {
                // Keys are numeric strings of SPFileTypes values. A non-numeric key makes
                // int.Parse throw, which stops transform partway through.
                SPFileTypes fileTypeEnum = (SPFileTypes)int.Parse(fileType.Key);

                // A type that is in none of these lists, such as Folders, adds to no category
                // counter.
                if ((fileTypeEnum.Equals(SPFileTypes.Audio)))
                    this.immediateAudioFileCount += fileType.Value;
                else if ((fileTypeEnum.Equals(SPFileTypes.Image)))
                    this.immediateImageFileCount += fileType.Value;
                else if ((fileTypeEnum.Equals(SPFileTypes.Video)))
                    this.immediateVideoFileCount += fileType.Value;
                else if ((fileTypeEnum.Equals(SPFileTypes.Text) || fileTypeEnum.Equals(SPFileTypes.Text_Csv)) ||
                          fileTypeEnum.Equals(SPFileTypes.Text_Css) || fileTypeEnum.Equals(SPFileTypes.Text_Html))
                    this.immediateTextFileCount += fileType.Value;
                else if ((fileTypeEnum.Equals(SPFileTypes.Ms_Access) || fileTypeEnum.Equals(SPFileTypes.Ms_Excel) ||
                          fileTypeEnum.Equals(SPFileTypes.Ms_OneNote) || fileTypeEnum.Equals(SPFileTypes.Ms_PowerBi) ||
                          fileTypeEnum.Equals(SPFileTypes.Ms_PowerPoint) || fileTypeEnum.Equals(SPFileTypes.Ms_Publish) ||
                          fileTypeEnum.Equals(SPFileTypes.Ms_Visio) || fileTypeEnum.Equals(SPFileTypes.Ms_Word) ||
                          fileTypeEnum.Equals(SPFileTypes.Pdf)))
                    this.immediateDocumentFileCount += fileType.Value;
                else if ((fileTypeEnum.Equals(SPFileTypes.Json) || fileTypeEnum.Equals(SPFileTypes.Loop_Components) ||
                          fileTypeEnum.Equals(SPFileTypes.Others)))
                    this.immediateOtherFileTypeCount += fileType.Value;

                // This check is separate from the category chain, so every entry that is not
                // Folders counts as a file, including types outside any category.
                if (fileTypeEnum.Equals(SPFileTypes.Folders))
                    this.immediateFolderCount += fileType.Value;
                else
                    this.immediateFileCount += fileType.Value;
            }
        }
        public static DocumentLibStats operator +(DocumentLibStats D1, DocumentLibStats D2)
        {
            // sum starts as a copy of D1, so any property not reassigned below keeps D1's value.
            DocumentLibStats sum = D1.DeepCopy();
            try
            {
                // If either operand is null, the result is null.
                if (D1 is null || D2 is null) return null;
                sum.tenantIdPk = D1.tenantIdPk;
                sum.siteType = D1.siteType;
                sum.driveIdPk = D1.driveIdPk;
                sum.siteIdPk = D1.siteIdPk;
                sum.siteId = D1.siteId;
                sum.siteWebId = D1.siteWebId;
                sum.isPreservationHoldLibrary |= D1.isPreservationHoldLibrary;
                sum.parentIdPk = D1.parentIdPk;
                sum.id = D1.id;
                sum.hexFilePath = D1.hexFilePath;
                // Id properties are excluded so that key values are never added together.
                var idProps = MyDBService.GetIdProperties(typeof(DocumentLibStats));
                IEnumerable<System.Reflection.PropertyInfo> statProps =
                    sum.GetType().GetProperties().
                    Where(x =>
                          (x.PropertyType == typeof(int) || x.PropertyType == typeof(long)) &&
                         !idProps.Contains(x.Name)
                        );
                foreach (System.Reflection.PropertyInfo stat in statProps)
                {
                    // These two counters keep D1's values in the sum until transform rebuilds them
                    // from immediateChildrenTypes.
                    if(stat.Name == "immediateFileCount" || stat.Name == "immediateFolderCount")
                    {
                        continue; // These will be calculated from the immediate children file type counts dictionary
                    }

                    dynamic sVal = null;
                    // Values are added per property by reflection; for example, fileCount 3 in D1
                    // and 5 in D2 gives 8 in sum.
                    if (stat.PropertyType == typeof(int))
                        sVal = ((int)stat.GetValue(D1)) + ((int)stat.GetValue(D2));
                    if (stat.PropertyType == typeof(long))
                        sVal = ((long)stat.GetValue(D1)) + ((long)stat.GetValue(D2));
                    stat.SetValue(sum, sVal);
                }
                // folderSize is taken from D1 and is not summed, which overwrites any sum the loop
                // wrote to it.
                sum.folderSize = D1.folderSize;
                // JSON clones are passed in so that the dictionary merge never shares dictionary
                // instances with the operands.
                sum = setFileTypesStatV2(sum.DeepCloneByJson(), D1.DeepCloneByJson(), D2.DeepCloneByJson());
            }
            catch (Exception e)
            {
                // The exception is only logged, and the partly built sum is still returned.
                Log.Exception(e);
            }
            return sum;
        }
        /// <summary>
        /// Builds new dictionaries that add counts key by key. For example, D1 {"A":2} and D2
        /// {"A":3,"B":1} give {"A":5,"B":1}. A null fileTypes or storageByFileTypes on either input
        /// throws when enumerated.
        /// </summary>
        public static DocumentLibStats setFileTypesStatV2(DocumentLibStats sum, DocumentLibStats D1, DocumentLibStats D2)
        {
            Dictionary<string, int> ft1 = new Dictionary<string, int>();
            foreach (KeyValuePair<string, int> item in D1.fileTypes)
            {
                if (ft1.ContainsKey(item.Key)) ft1[item.Key] += item.Value; else ft1.Add(item.Key, item.Value);
            }
            foreach (KeyValuePair<string, int> item in D2.fileTypes)
            {
                if (ft1.ContainsKey(item.Key)) ft1[item.Key] += item.Value; else ft1.Add(item.Key, item.Value);
            }
            sum.fileTypes = ft1;
            // Storage values are merged the same way, using long sums.
            Dictionary<string, long> ft2 = new Dictionary<string, long>();
            foreach (KeyValuePair<string, long> item in D1.storageByFileTypes)
            {
                if (ft2.ContainsKey(item.Key)) ft2[item.Key] += item.Value; else ft2.Add(item.Key, item.Value);
            }
            foreach (KeyValuePair<string, long> item in D2.storageByFileTypes)
            {
                if (ft2.ContainsKey(item.Key)) ft2[item.Key] += item.Value; else ft2.Add(item.Key, item.Value);
            }
            sum.storageByFileTypes = ft2;
            return sum;
        }
        /// <summary>
        /// Merges in place into whichever input dictionary has fewer entries (D1 on a tie) and
        /// returns that same instance, so one input is changed. Null dictionaries on the inputs are
        /// first replaced with empty ones.
        /// </summary>
        public static Dictionary<string, int> setImmediateChildrenFileTypeStat(DocumentLibStats D1, DocumentLibStats D2)
        {
            if (D1.immediateChildrenTypes == null) D1.immediateChildrenTypes = new Dictionary<string, int>();
            if (D2.immediateChildrenTypes == null) D2.immediateChildrenTypes = new Dictionary<string, int>();
            int countD1 = D1.immediateChildrenTypes.Count();
            int countD2 = D2.immediateChildrenTypes.Count();
            // For example, if D1 has 3 keys and D2 has 2, then L is D1 and S is D2, and D2's
            // dictionary gains D1's counts.
            DocumentLibStats L = countD1 > countD2 ? D1 : D2;
            DocumentLibStats S = countD1 > countD2 ? D2 : D1;
            foreach (var key in L.immediateChildrenTypes.Keys)
            {
                if (S.immediateChildrenTypes.ContainsKey(key))
                {
                    S.immediateChildrenTypes[key] = S.immediateChildrenTypes[key] + L.immediateChildrenTypes[key];
                }
                else { S.immediateChildrenTypes.Add(key, L.immediateChildrenTypes[key]); }
            }
            return S.immediateChildrenTypes;
        }

        public override bool Equals(object obj)
        {
            // Compares tenantIdPk, siteId, siteIdPk, driveIdPk, parentIdPk and id against a JSON
            // clone of obj. Counters, siteType and siteWebId play no part.
            if (obj is DocumentLibStats && (obj as DocumentLibStats)?.DeepCloneByJson<DocumentLibStats>() is DocumentLibStats stats && stats?.tenantIdPk == tenantIdPk &&
                stats.siteId == this.siteId &&
                stats.siteIdPk == this.siteIdPk &&
                stats.driveIdPk == this.driveIdPk &&
                stats.parentIdPk == this.parentIdPk &&
                stats.id == this.id
                )
                return true;
            return false;
        }
        public override int GetHashCode()
        {
            // The hash is built from a joined string of tenantIdPk, siteIdPk, driveIdPk,
            // parentIdPk, id and siteType.
            return $"{tenantIdPk}|{siteIdPk}|{driveIdPk}|{parentIdPk}|{id}|{siteType}".GetHashCode();
        }
    }
}
