/*
 * Reads a drive through the Graph delta endpoint page by page, keeps the delta link, next link and
 * status in a DrivesDelta record, and returns every item gathered. With autoRun, each page has a
 * random chance of having random operations applied to its items. RunStaticTests.FileOperation
 * turns each operation into a Graph PATCH or DELETE request with a JSON body of name and parent
 * id, and Tester.send sends it. RunStaticTests fetches the drive once, splits the items into files
 * and folders, then runs a fixed sequence of moves and renames.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Graph;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main.Test
{

    /// <summary>
    /// Payload for the new parent in a move request; only id is serialized.
    /// </summary>
    public class Parent
    {
        public string id { get; set; }

    }
    /// <summary>
    /// JSON body that send serializes. name is set for every operation, parentReference only for
    /// Move.
    /// </summary>
    public class body
    {
        public string name { get; set; }

        public Parent parentReference { get; set; }
    }

    public class Tester
    {
        public List<DriveItem> allItems;
        /// <summary>
        /// Overwrites the caller's Drive.id with a fixed drive id, so the DriveCollection passed in
        /// is changed. Items are only fetched when autoRun is true.
        /// </summary>
        public Tester(int tenantId, DriveCollection Drive, bool autoRun = false)
        {

            Drive.id = "DRIVE_ID_PLACEHOLDER";

            if (autoRun)
                GetDriveItemsFor(tenantId, Drive, autoRun);
        }

        /// <summary>
        /// Picks a starting link, then follows nextLink pages until none is left or the status
        /// stops being Success, adding each page's items to one list. On a 410 the loop stops, and
        /// items from earlier pages are still returned. Any exception is logged and the caller
        /// receives null instead of a list.
        /// </summary>
        public static List<DriveItem> GetDriveItemsFor(int tenantId, DriveCollection Drive, bool autoRun = false, bool doFullSync = true)
        {

            // Replaced by the saved lastSuccessfulSyncTime when a saved record exists.
            var lastSyncedTime = DateTime.Now;

            Log.Info("Sync started for the drive - " + Drive.webUrl);

            Log.Info("Getting total File Count ....");
            DrivesDelta currentDeltaInfo = new DrivesDelta();
            currentDeltaInfo.tenantId = tenantId;
            currentDeltaInfo.driveId = Drive.id;
            currentDeltaInfo.status = (int)SyncStat.Fresh;

            try
            {
                Dictionary<string, string> queryParams;
                string uri, nextLink, deltaLink = null;
                int count = 0;


                // Looks up earlier sync state under the hexPath of a record holding only this
                // tenant and drive id.
                DrivesDelta savedDeltaInfo = Zalmevan.ProductCore.Essentials.Caching.TableCache.Get<DrivesDelta>(currentDeltaInfo.hexPath);
                if (savedDeltaInfo != null)
                {
                    // A drive previously marked Gone forces a full sync, even if the caller passed
                    // doFullSync as false.
                    if (savedDeltaInfo.status == (int)SyncStat.Gone)
                    {
                        doFullSync = true;
                        Log.Info("Initiating full sync, because of 410 gone for the drive " + Drive.webUrl);
                    }
                    else if (savedDeltaInfo.odataNextLink != null)
                    {
                        deltaLink = savedDeltaInfo.odataNextLink;
                    }
                    else
                    {
                        deltaLink = savedDeltaInfo.odataDeltaLink;
                    }
                    lastSyncedTime = savedDeltaInfo.lastSuccessfulSyncTime;

                }

                // doFullSync defaults to true, so a saved link is only resumed when the caller
                // passes false explicitly.
                if (deltaLink == null || doFullSync)
                {

                    uri = "https://graph.microsoft.com/V1.0/Drives/" + Drive.id + "/root/Delta/";

                    queryParams = new Dictionary<string, string>();
                    // Selects all fields plus sharepointids, 10 items per page. These parameters
                    // go only on the first request, because later links already carry their query.
                    queryParams.Add("select", "*,sharepointids");
                    queryParams.Add("top", "10");


                }
                else
                {
                    uri = deltaLink;
                    // Saved links already contain their query string, so no parameters are added.
                    queryParams = null;
                }

                bool SyncStatus = true;
                int reqNo = 1;
                int currentFileAggregatedCount = 0;
                List<DriveItem> aggregatedItems = new List<DriveItem>();
                do
                {
                    GraphResponse<DriveItem> ecr = new GraphResponse<DriveItem>();
                    ecr = MSGraphApiHttpClient.GetV2<DriveItem>(tenantId, uri.ToString(), queryParams, null);
                    // 410 Gone means the delta link can no longer be used. The failing uri and
                    // Gone status are recorded so the next run takes the full-sync path, and the
                    // loop exits before this page is added.
                    if (ecr.status == 410)
                    {
                        currentDeltaInfo.odataDeltaLink = uri;
                        currentDeltaInfo.status = (int)SyncStat.Gone;
                        currentDeltaInfo.lastSyncedTime = DateTime.Now;
                        currentDeltaInfo.lastSuccessfulSyncTime = lastSyncedTime;
                        SyncStatus = false;
                        break;
                    }

                    // A page without a value list ends the loop without updating the status for
                    // that page.
                    if (ecr.value == null)
                    {
                        break;
                    }

                    nextLink = ecr?.nextLink;
                    count += ecr.value.Count();
                    if (ecr.value.Count() > 0)
                    {
                        // The distinct count, computed with ObjectComparerForDriveItem, is only
                        // logged. reqNo advances only for non-empty pages.
                        var currentFileCount = ecr.value.Distinct(new ObjectComparerForDriveItem()).Count();
                        ecr.value.ForEach(x => { if (x.deleted == null) { } });
                        Log.Info($"reqNo  - {reqNo++}  => {Drive.name} => Agg :{count} => Current: {ecr.value.Count()} => Unique :{currentFileCount} ");
                        currentFileAggregatedCount = count;
                    }

                    if (SyncStatus)
                    {
                        // More pages follow: the current uri becomes the delta link and nextLink
                        // is stored, so an interrupted run restarts from nextLink.
                        if (nextLink != null)
                        {
                            currentDeltaInfo.odataDeltaLink = uri;
                            currentDeltaInfo.odataNextLink = nextLink;
                            currentDeltaInfo.status = (int)SyncStat.Success;
                            uri = nextLink;
                            queryParams = null;

                        }
                        else
                        {
                            // Last page: Graph returns a deltaLink here. It is stored and the next
                            // link is cleared, so the next run resumes from it.
                            currentDeltaInfo.status = (int)SyncStat.Success;
                            currentDeltaInfo.odataDeltaLink = ecr.deltaLink;
                            currentDeltaInfo.odataNextLink = null;
                        }
                        // Updates both the local time and the record, so a later failure records
                        // this page as the last success.
                        currentDeltaInfo.lastSuccessfulSyncTime = lastSyncedTime = DateTime.Now;

                    }

                    else if (!SyncStatus)
                    {
                        currentDeltaInfo.odataDeltaLink = uri;
                        currentDeltaInfo.status = (int)SyncStat.Failed;
                        currentDeltaInfo.lastSuccessfulSyncTime = lastSyncedTime;
                        Log.Warn("Sync failed for this drive :" + Drive.webUrl);
                    }

                    currentDeltaInfo.lastSyncedTime = DateTime.Now;
                    // Next(2) returns 0 or 1, so each page has a one-in-two chance of operations,
                    // applied only when autoRun is true. The operations run before the page is
                    // added to the results.
                    Random random = new Random();
                    int randomNumber = random.Next(2);
                    if (randomNumber == 1)
                    {
                        if (autoRun)
                            doSomeOperationsAsync(ecr.value);
                    }
                    aggregatedItems.AddRange(ecr.value);


                } while (nextLink != null && currentDeltaInfo.status == (int)SyncStat.Success);
                Log.Info("Sync Successfully completed for the drive " + Drive.webUrl);
                return aggregatedItems;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, null, true);
                return null;
            }
        }
        /// <summary>
        /// Applies a random operation to every item that has a parent, moving into a random folder
        /// that has children. Runs synchronously despite the name. If no such folder exists,
        /// nothing is done.
        /// </summary>
        public static void doSomeOperationsAsync(List<DriveItem> allItems)
        {
            Random random = new Random();

            try
            {

                List<DriveItem> onlyFolders = allItems.Where(x => x.folder?.childCount > 0).ToList();
                if (onlyFolders.Count == 0)
                    return;

                var allEditedFolders = new List<string>();

                foreach (DriveItem item in allItems)
                {
                    // Items whose parent id is null are skipped; FileOperation would also refuse
                    // them.
                    if (item.parentReference.id == null)
                        continue;
                    // 0 to 3 maps to None, Delete, Rename and Move. A target folder is drawn for
                    // every item but is only used by Move.
                    operations performOperation = (operations)random.Next(4);
                    var randomFolderIndex = random.Next(onlyFolders.Count);
                    var randomFolder = onlyFolders[randomFolderIndex];
                    RunStaticTests.FileOperation(performOperation, item, randomFolder);
                }
            }

            catch (WebException)
            {

            }

        }

        /// <summary>
        /// Serializes the body as UTF-8 JSON and blocks on the send. Returns true only for a
        /// success status. A failure status throws in EnsureSuccessStatusCode, is caught, and
        /// returns false.
        /// </summary>
        public static bool send(string requestUrl, body body, string method)
        {
            try
            {
                HttpClient client = new HttpClient();
                HttpRequestMessage expectUserEmailAddressRequest = new HttpRequestMessage(new HttpMethod(method), requestUrl);
                expectUserEmailAddressRequest.Content = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
                // The token is always requested for tenant 1 with the full Graph scope, whatever
                // the URL.
                expectUserEmailAddressRequest.Headers.Add("Authorization", Zalmevan.Office365.Operations.LocalCache.ServiceApplicationInfoCache.GetAuthToken(1, Zalmevan.Office365.Util.MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(1), false, ServiceApplicationName.ZalmeVanServiceApplication, true));
                HttpResponseMessage expectUserEmailAddressResponse = client.SendAsync(expectUserEmailAddressRequest).Result;
                if (expectUserEmailAddressResponse != null)
                {
                    expectUserEmailAddressResponse.EnsureSuccessStatusCode();
                    string json = expectUserEmailAddressResponse.Content.ReadAsStringAsync().Result;
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
    /// <summary>
    /// The lists are filled by runStaticTest. The move and rename helpers draw from allFiles and
    /// allFolders, so runStaticTest must run before them.
    /// </summary>
    public class RunStaticTests
    {
        public List<DriveItem> allItems = new List<DriveItem>();
        public List<DriveItem> allFiles = new List<DriveItem>();
        public List<DriveItem> allFolders = new List<DriveItem>();
        /// <summary>
        /// Sequence: move a random file; move a random folder; rename a folder, then move that
        /// folder; rename another folder, then move a random folder into it. Renames do not update
        /// the cached items, so later requests use the names read at fetch time.
        /// </summary>
        public void runStaticTest()
        {

            DriveCollection Drive = new DriveCollection();

            Drive.id = "DRIVE_ID_PLACEHOLDER";
            // autoRun is false, so no random operations run during this fetch. doFullSync keeps
            // its default of true, so the drive is read from the root delta.
            allItems = Tester.GetDriveItemsFor(1, Drive,false);
            allFolders = allItems.Where(x => x.folder != null).ToList();
            allFiles = allItems.Where(x => x.folder == null).ToList();
            MoveAnItemToAnotherFolder();
            MoveAnItemToAnotherFolder(true);

            DriveItem renamedItem = RenameAnyItem(true);
            MoveAnItemToAnotherFolder(true, renamedItem,null);

            DriveItem renamedItem1 = RenameAnyItem(true);
            MoveAnItemToAnotherFolder(true, null, renamedItem1);



        }

        /// <summary>
        /// actualItem overrides random selection. A target picked here has an id different from the
        /// item's parentId, so the item leaves its current folder. An explicitly passed toFolder is
        /// not checked.
        /// </summary>
        public void MoveAnItemToAnotherFolder(bool moveAFolder = false, DriveItem actualItem = null, DriveItem toFolder = null)
        {

            DriveItem itemToMove = new DriveItem();


            if (actualItem == null)
            {
                if (moveAFolder)
                    itemToMove = selectRandomItem(allFolders);
                else
                    itemToMove = selectRandomItem(allFiles);
            }
            else
            {
                itemToMove = actualItem;
            }
            if (toFolder == null)
                toFolder = selectRandomItem(allFolders, itemToMove.parentId);

            FileOperation(operations.Move, itemToMove, toFolder);

        }

        /// <summary>
        /// A random file is drawn first even when a folder or actualItem is wanted, so allFiles
        /// must be non-empty. actualItem takes priority over both random picks.
        /// </summary>
        public DriveItem RenameAnyItem(bool renameAFolder = false, DriveItem actualItem = null)
        {
            DriveItem renameItem = selectRandomItem(allFiles);
            if (renameAFolder)
                renameItem = selectRandomItem(allFolders);
            if (actualItem != null)
                renameItem = actualItem;
            FileOperation(operations.Rename, renameItem);
            return renameItem;
        }

        /// <summary>
        /// Picks uniformly at random, retrying while the pick matches the excluded id. With no id
        /// given, the item named root is excluded. Throws if every item has the excluded id or the
        /// list is empty.
        /// </summary>
        public static DriveItem selectRandomItem(List<DriveItem> allItems, string doNotReturnThisItem = null)
        {

            // The root is found by the name root. If none exists, no item is excluded.
            if (doNotReturnThisItem == null)
                doNotReturnThisItem = allItems.Where(x => x.name == "root").FirstOrDefault()?.id;

            DriveItem returnValue = new DriveItem(); ;
            // Example: [root id A, X id B] excludes A, and the loop repeats until X is drawn.
            if (!allItems.Any(x => x.id != (doNotReturnThisItem ?? String.Empty)))
                throw new InvalidOperationException("No item other than the excluded one is available.");
            do
            {
                if (doNotReturnThisItem == null)
                    doNotReturnThisItem = String.Empty;
                Random random = new Random();
                var randomFolderIndex = random.Next(allItems.Count());
                returnValue = allItems[randomFolderIndex];

            } while (returnValue.id == doNotReturnThisItem);

            return returnValue;
        }

        /// <summary>
        /// Targets the fixed drive by item id. Returns false without a request for items with no
        /// parent id. None sets a name, then breaks and returns false without sending anything.
        /// </summary>
        public static bool FileOperation(operations operation, DriveItem actualItem, DriveItem toFolder = null)
        {

            string url = "https://graph.microsoft.com/v1.0/drives/DRIVE_ID_PLACEHOLDER/items/";

            if (actualItem.parentReference.id == null)
                return false;
            url += actualItem.id;
            body bd = new body();

            bool result = false;
            switch (operation)
            {
                case operations.None:
                    bd.name = actualItem.name;
                    break;

                case operations.Delete:
                    bd.name = actualItem.name;
                    result = Tester.send(url, bd, "DELETE");
                    return result;


                case operations.Rename:
                    // Codes 47 to 57 cover '/' and the digits. The first character is bumped by
                    // one: "3report" becomes "4report", "9x" becomes ":x", and "/a" becomes "0a".
                    // Any other first character gets "0" prepended, so "report" becomes "0report".
                    // An empty name throws in First.
                    int ch = actualItem.name.First();
                    if (ch <= 57 && ch >= 47)
                    {
                        ch++;
                        char val = (char)ch;

                        bd.name = val + actualItem.name.Substring(1);
                    }
                    else
                        bd.name = "0" + actualItem.name;

                    result = Tester.send(url, bd, "PATCH");
                    return result;

                // Keeps the name and sets only the parent id, so toFolder must be non-null for
                // Move.
                case operations.Move:
                    bd.name = actualItem.name;
                    bd.parentReference = new Parent();
                    bd.parentReference.id = toFolder.id;
                    result = Tester.send(url, bd, "PATCH");
                    return result;


                // Values outside the four defined ones return false without a request.
                default:
                    return false;
            }

            return false;

        }

    }
}
