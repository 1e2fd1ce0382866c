/*
 * Collects a tenant's SharePoint sites, subsites and their drives from Microsoft Graph, stores
 * them, and tracks progress in a per-tenant TenantDeltaLinks record. The constructor uses that
 * record to choose between a full sync and a delta sync. GetSitesAndDrives then starts either at
 * the sites/delta endpoint or at the saved delta or next link. GetSitesSubsitesAndDrives pages
 * through sites, recurses into subsites and gathers site ids into a shared batch; GetAllDrivesFor
 * turns each batch into drive requests, and DriveCollectionParser merges the results with cached
 * drives. Failures become messages and link resets on the delta record, which is marked completed
 * and put back into the cache whether or not the run succeeded.
 */
#pragma warning disable 1998
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.Office365.Operations.Graph;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.Office365.Util;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Cache;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Extensions;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main;
using NHibernate.Criterion;
using static Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main.DriveDataCollector;
using static Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main.MsGraphSharepointConstants;
using static Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main.SpodLogger;
using Zalmevan.Office365.Operations.Auth;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.DataCollectionManager
{
    public class SpodSiteDriveCollector
    {
        /// <summary>
        /// Time stamp written onto each site and drive that Graph returns in this run, as
        /// lastUpdatedTime and syncedTime.
        /// </summary>
        public DateTime _syncDateTime { get; set; }
        private SyncDataUpdater _syncDateUpdater { get; set; }
        private bool _doFullSync { get; set; }
        private bool _isOneDriveSync { get; set; }

        /// <summary>
        /// Query options for the first sites request. It stays null for delta and next links, which
        /// already carry their options, and on failure it is rebuilt with a top entry so the error
        /// message can report that value.
        /// </summary>
        private Dictionary<string , string>? _queryParam { get; set; }

        /// <summary>
        /// Per-tenant paging state: delta link, next link, status and messages. It is replaced by a
        /// fresh record for a full sync and written back through Update and SpodTableCache.
        /// </summary>
        private TenantDeltaLinks _tenantDeltaLinkObject { get; set; }
        private int _tenantId { get; set; }

        public SpodSiteDriveCollector ( int tenantId , bool doFullSync ,SyncDataUpdater SyncInfoUpdater, DateTime syncDateTime )
        {
            this._syncDateTime = syncDateTime;
            this._tenantId = tenantId;
            this._doFullSync = doFullSync;
            _tenantDeltaLinkObject = SpodTableCache.GetTenantDelta( _tenantId );

            // Full sync is forced when the caller asks for it, or when the record holds neither a
            // delta nor a next link, or when an earlier run set lastSyncStatus to dofullSync (for
            // example after a 410 Gone). A missing cached record also lands in the second case,
            // because both null-conditional reads yield null.
            this._doFullSync = doFullSync || (_tenantDeltaLinkObject?.odataDeltaLink == null && _tenantDeltaLinkObject?.odataNextLink == null) || _tenantDeltaLinkObject?.lastSyncStatus == (int)LastSyncStatus.dofullSync;

            this._syncDateUpdater = SyncInfoUpdater;

            // A full sync starts from an empty record so that old links and messages are not
            // carried into it.
            if ( _tenantDeltaLinkObject == null || _doFullSync )
            {
                _tenantDeltaLinkObject = new TenantDeltaLinks( _tenantId );
            }

            // Cleared here and set back to true at the end of GetSitesAndDrives, so the cached
            // record shows a run in progress until then.
            this._tenantDeltaLinkObject.isCompleted = false;
        }

        /// <summary>
        /// Makes the next collector for this tenant run a full sync. It clears both Graph links on
        /// the cached record and notes the current time and the flag in fullSyncInfo, then clears
        /// the tenant's SpodTableCache entries and reinitialises the DrivesDelta table cache.
        /// Failures are only logged, so callers get no signal that the reset did not happen.
        /// </summary>
        public static void CleanTables(int tenantId, bool cleanFilesDataAlso = false)
        {
            try
            {
                var tenantDeltaLinkObject = SpodTableCache.GetTenantDelta( tenantId );
                if ( tenantDeltaLinkObject != null )
                {
                    tenantDeltaLinkObject.odataDeltaLink = null;
                    tenantDeltaLinkObject.odataNextLink = null;
                    tenantDeltaLinkObject.fullSyncInfo = $"{DateTime.Now};{nameof(cleanFilesDataAlso)}-{cleanFilesDataAlso}-Full Sync Triggered;";
                    DBService.Update( tenantDeltaLinkObject, true );
                }

                SpodTableCache.CleanTenant( tenantId );
                TableCache.Initialize<DrivesDelta>();
            }
            catch ( Exception e )
            {
                Log.Error( e.Message );
            }
        }

        /// <summary>
        /// Runs one sync for the tenant. After the site walk, drives are fetched for the last
        /// partial batch (fewer than ten ids). The error path fetches them as well, so sites saved
        /// before a failure still get their drives.
        /// </summary>
        public void GetSitesAndDrives()
        {
            var newSiteConverted = 0;
            
            try
            {
                string requestUrl;
                var allSiteObjects = new SiteCollectionCache();
                List<string>? tempSiteIds = new List<string>();
                if (_doFullSync)
                {
                    requestUrl = MicrosoftEndpointUtil.GetMicrosoftGraphBeta(_tenantId) + "sites/delta";
                    _queryParam = new Dictionary<string, string>()
                                                 {{"select","sharepointIds,createdDateTime,name,weburl,displayName,ispersonalsite,id,sitecollection,root"}};
                }
                else
                {
                    requestUrl = _tenantDeltaLinkObject.odataDeltaLink;
                    // A delta sync resumes from the delta link, or from a saved next link when an
                    // earlier run stopped partway through paging.
                    if ( requestUrl == null && _tenantDeltaLinkObject?.odataNextLink != null )
                    {
                        requestUrl = _tenantDeltaLinkObject.odataNextLink;
                    }
                }

                try
                {
                    newSiteConverted += GetSitesSubsitesAndDrives(requestUrl, _queryParam, false, allSiteObjects, tempSiteIds, $"Tenant: {this._tenantId}");
                    if ( newSiteConverted == -1 ) {
                        Log.Error( $"Error getting data for Tenant: {_tenantId} Skipping..." );
                    }

                    GetAllDrivesFor( allSiteObjects, tempSiteIds );
                    tempSiteIds.Clear();
                }
                catch (Exception ex)
                {
                    GetAllDrivesFor( allSiteObjects, tempSiteIds );
                    // Delta and next link runs set no options, so the top value is read out of the
                    // request URL, only for the error message below.
                    if ( _queryParam == null )
                    {
                        _queryParam = new Dictionary<string , string> ();
                        _queryParam [ "top" ] = GetTopValueFromUrl( requestUrl );       
                    }

                    _queryParam.TryGetValue( "top" , out var topText );
                    int.TryParse( topText , out var topValue );
                    // Exceptions carry status codes as text (see graphExceptionHandler), so
                    // matching is done on strings. A NoLicense code becomes "NoLicense", a "_Dev"
                    // timeout message keeps its text plus the top value, and anything else becomes
                    // "InternalError".
                    if (ex.Message == ((int)SiteExceptions.NoLicense).ToString())
                    {
                        _tenantDeltaLinkObject.message  = "NoLicense";
                    }
                    else
                    {
                        this._tenantDeltaLinkObject.message = "InternalError";
                        if ( ex.Message.StartsWith( "_Dev" ) ) this._tenantDeltaLinkObject.message = ex.Message + "top - " + topValue;
                    }

                    // 410 Gone means the saved link can no longer be used; flagging dofullSync
                    // makes the next constructor start a full sync.
                    if ( ex.Message == ((int)HttpStatusCode.Gone).ToString() )
                    {
                        this._tenantDeltaLinkObject.lastSyncStatus = (int)LastSyncStatus.dofullSync;
                    }

                    if ( this._tenantDeltaLinkObject.Update( true ) ) { Log.Info( "Tenant Delta Updated Successfully, But Sync failed" ); }
                    else Log.Enabled( "Tenant DeltaLink Not Updated Successfully, Failed Sync" );
                }
            }
            catch ( Exception e )
            {
                Log.Exception( e , isNotifyErrorToAppsTech: true );
            }

            try
            {
                // Reached after success and failure alike, so the cached record ends up marked
                // completed either way.
                _tenantDeltaLinkObject.isCompleted = true;
                SpodTableCache.Put( _tenantDeltaLinkObject , true );
            }
            catch ( Exception e )
            {
                Log.Exception( e , isNotifyErrorToAppsTech: true );
            }
        }

        /// <summary>
        /// Merges one site's drive response into the database. Each returned drive is matched to a
        /// cached drive by tenant, site id and drive id, then transformed, stamped and inserted or
        /// updated, and its match is removed from cachedDrives. Whatever remains in cachedDrives
        /// was not returned, so it is flagged isDeleted. Example: cached A, B, C and returned A, D
        /// gives A updated, D inserted, and B and C marked deleted.
        /// </summary>
        private void DriveCollectionParser ( DeltaCollection<DriveCollection> siteDrives , List<DriveCollection> cachedDrives , SiteCollection siteObj )
        {
            if ( siteDrives == null || siteDrives.value == null ) { Log.Warn( "DriveCollection for site:" + siteObj.webUrl + " is null - returning..." ); return; }

            try
            {
                foreach ( var drive in siteDrives.value )
                {
                    var cachedDrive = cachedDrives.FirstOrDefault( x => x.tenantId == siteObj.tenantId && x.siteIdString == siteObj.id && x.id == drive.id );
                    drive.Transform( siteObj , cachedDrive );
                    drive.syncedTime = this._syncDateTime;
                    DBService.InsertOrUpdate( drive , !drive.IsNewDrive );
                    if ( cachedDrive != null ) cachedDrives.Remove( cachedDrive );
                }
                Log.Info( siteObj.displayName + " - " + siteDrives.value?.Count() );
                foreach ( var cachedDrive in cachedDrives )
                {
                    cachedDrive.isDeleted = true;
                    DBService.InsertOrUpdate( cachedDrive , true );
                }

                if (cachedDrives.Count > 0 )
                {
                    Log.Info( $"{cachedDrives.Count} Drive Is Deleted From The Site" );
                }
            }
            catch ( Exception e )
            {
                Log.Exception( e , isNotifyErrorToAppsTech: true );
            }
        }

        /// <summary>
        /// Requests drives for every site id in the batch through DriveDataCollector.getWithPaging.
        /// Each result's responseReferenceId is a site id, used to find both the cached drives and
        /// the SiteCollection object that GetSitesSubsitesAndDrives placed in sitesCache.
        /// Afterwards the batch's sites are removed from sitesCache so entries do not pile up
        /// across batches.
        /// </summary>
        private void GetAllDrivesFor (SiteCollectionCache allSiteObjects, List<string> siteIds  )
        {
            var requestQueue = DriveDataCollector.getWithPaging<DriveCollection>( this._tenantId , this._isOneDriveSync , siteIds );

            foreach ( var requestResult in requestQueue )
            {            
                // ToList gives DriveCollectionParser its own list to remove matched drives from.
                List<DriveCollection> cachedDrivesListForTheSite = SpodTableCache.GetDrivesForSite( _tenantId, requestResult.responseReferenceId ).ToList();
                var siteObj = allSiteObjects.sitesCache[requestResult.responseReferenceId];
                DriveCollectionParser( requestResult.body!, cachedDrivesListForTheSite , siteObj );
            }

            foreach ( var id in siteIds )
            {
                allSiteObjects.sitesCache.Remove( id );
            }
        }

        /// <summary>
        /// Walks sites page by page and recurses into each site's subsites, which share the same
        /// partialSiteIds batch. Returns the number of top-level sites converted, or -1 on error;
        /// the outermost call rethrows errors other than 400 so the caller can record them.
        /// Only the outermost call (inRecursion false) stores delta links.
        /// </summary>
        private int GetSitesSubsitesAndDrives(string requestUrl, Dictionary<string, string>? queryParam, bool isNextLink, SiteCollectionCache allSiteObjects, List<string> partialSiteIds , string displayName, bool inRecursion = false, int depth = 1)
        {
            Log.Info( "Getting Sites Under " + displayName );
            _syncDateUpdater.UpdateClient( $"Getting Sites Under {displayName}" );
            if ( displayName == "test" )
            {
                return 1;
            }

            GraphResponse<SiteCollection>? response = new GraphResponse<SiteCollection>();
            int totalSitesConverted = 0;
            try
            {
                do
                {
                    // Next links already embed the query options, so the options are dropped for
                    // every page after the first.
                    if (isNextLink)
                    {
                        queryParam = null;
                        Log.Info("NextLink Processing for : " + displayName);
                    }
                    response = GraphClient.GetGraphData<SiteCollection>( this._tenantId, requestUrl.ToString() , queryParam, null, ServiceApplicationName.ZalmeVanServiceApplication, true);
                    // A null response ends paging, and the method then returns the count so far
                    // rather than -1.
                    if ( response == null ) { Log.Error( "Graph error while collecting sites for : " + displayName + " - skipping..." ); break; }
                    // graphExceptionHandler throws for most statuses but returns for 200 and 404,
                    // so a 404 page is still processed as far as it has values.
                    if ( response.hResult != 0 )
                    {
                        this.graphExceptionHandler( response );
                    }

                    if ( response?.value != null && response?.value?.Count > 0 )
                    {
                        // Sites are matched by "siteId,webId" from sharepointIds. Existing
                        // non-deleted rows, up to 1000 per page, are loaded into sitesCache before
                        // each site on the page is put into allSiteObjects.
                        var siteIdString = response?.value.Select( x => $"{x.sharepointIds.siteId},{x.sharepointIds.webId}" ).ToList();
                        var conj = Restrictions.Conjunction();
                        conj.Add( Restrictions.Eq( nameof( SiteCollection.tenantId ) , _tenantId ) );
                        conj.Add( Restrictions.In( "id" , siteIdString! ) );
                        conj.Add( Restrictions.Eq( "isDeleted" , false ) );
                        siteIdString.Clear();
                        foreach ( var siteObject in DBService.FetchDatabaseItems<SiteCollection>( conj , null , 1000 )
                                                             .ToArray() )
                        {
                            allSiteObjects.sitesCache[siteObject.id] = siteObject;
                        }

                        foreach ( var site in response.value )
                        {
                            Log.Info( "-------------" + site.webUrl + "-------------" );
                            site.transform( this._tenantId );
                            site.lastUpdatedTime = this._syncDateTime;
                            allSiteObjects.Put( site , persist: true );

                            // partialSiteIds is shared with the recursive calls, so subsites fill
                            // the same batch. Starting from an empty batch, a site with 12
                            // subsites adds 13 ids: drives are fetched once when the count reaches
                            // ten, and three ids are left for a later flush.
                            partialSiteIds.Add( site.id );
                            totalSitesConverted++;
                            if ( partialSiteIds.Count == 10 )
                            {
                                GetAllDrivesFor( allSiteObjects , partialSiteIds );
                                partialSiteIds.Clear();
                            }

                            // Subsite requests are not next links, so they need the select
                            // options; this restores them after a next-link page cleared them.
                            if ( queryParam == null )
                            {
                                queryParam = new Dictionary<string , string> ()
                                             {{"select","sharepointIds,createdDateTime,name,weburl,displayName,ispersonalsite,id,sitecollection,root"}};
                            }

                            string subsitesToUse = getSubsitesUrl( this._tenantId , site.id );
                            // A nested failure returns -1 and is only logged, so the walk
                            // continues with the next site.
                            var subsiteCount = GetSitesSubsitesAndDrives( subsitesToUse , queryParam , false , allSiteObjects , partialSiteIds , site.webUrl , true , depth + 1 );
                            if ( subsiteCount == -1 ) {  Log.Error( "Error getting data for Site: " + site.webUrl + " skipping..." ); }
                        }
                    }

                    if ( response?.nextLink != null )
                    {
                        Log.Info( $"With NextLink partially got sites under Tenant: {this._tenantId}" );
                        isNextLink = true;
                        requestUrl = response!.nextLink;
                    }
                    else
                    {
                        Log.Info( "Completely Got All sites under " + displayName );
                        Log.Info( "----------------------------------------------------" );
                    }

                    // The links are saved after every page, so a run that stops midway can resume
                    // from the stored next link.
                    if ( !inRecursion )
                    {
                        this._tenantDeltaLinkObject.Transform( response , this._tenantId );
                        this._tenantDeltaLinkObject.Update( false );
                    }
                }
                while ( response?.nextLink != null );
            }
            catch ( Exception e )
            {
                Log.Exception( e , isNotifyErrorToAppsTech: true );

                // A 400 at any depth clears both links and records the reason, so the next run is
                // a full sync, and the method returns -1 instead of rethrowing.
                if ( e.Message == ((int)HttpStatusCode.BadRequest).ToString() )
                {
                    this._tenantDeltaLinkObject.Transform( response , this._tenantId );
                    this._tenantDeltaLinkObject.odataDeltaLink = null;
                    this._tenantDeltaLinkObject.odataNextLink = null;
                    this._tenantDeltaLinkObject.message = "Failed - 400 Bad Request";
                    this._tenantDeltaLinkObject.fullSyncInfo = "Full Sync Needed due to 400 Bad Request";
                    this._tenantDeltaLinkObject.Update( true );
                }
                else if ( !inRecursion )
                {
                    throw;
                }

                return -1;
            }

            return totalSitesConverted;
        }

        /// <summary>
        /// Returns the single character after the first "?top="; for example, "...?top=5&amp;x=1"
        /// gives "5", and a null URL gives null.
        /// </summary>
        private string GetTopValueFromUrl(string value)
        {
            if ( value == null ) return null;
            var valueToFind = "?top=";
            var start = value.IndexOf( valueToFind );
            var c = value.ElementAt<char>( start + valueToFind.Length );
            return $"{c}";
        }

        /// <summary>
        /// Turns a failed Graph status into an exception whose message the callers match on. 504
        /// becomes a "_Dev" message, 400 and every other failing status become the code as text
        /// (such as "410"), and 200 and 404 return normally.
        /// </summary>
        private void graphExceptionHandler<T>( GraphResponse<T> obj ) where T : class
        {
            if ( obj.status == (int)HttpStatusCode.OK ) return;
            if(obj.status == (int)HttpStatusCode.GatewayTimeout)
                throw new Exception( "_Dev: Request TimeOut - Set Top to Minimum" );
            if(obj.status == (int)HttpStatusCode.NotFound) { Log.Warn( "Site not found" ); return; }
            if(obj.status == (int)HttpStatusCode.BadRequest) { Log.Warn( "status 400 - Bad Request, check request url." ); throw new Exception( obj.status.ToString() ); }
            throw new Exception( obj.status.ToString() );
        }
    }
}
