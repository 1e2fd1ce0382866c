/*
 * Classifies SharePoint and OneDrive data for permission and audit reporting: it maps file names
 * and MIME types to SPFileTypes, builds NHibernate criteria for drive items, permissions and
 * versions, calls Microsoft Graph for items and permissions, and sorts user ids into anonymous,
 * system, external or internal. DriveItem records get reporting booleans derived from their stored
 * bitmasks and permission lists. The permission-list overload must run before the bitmask overload
 * for the combined View-and-Edit flags to be set in the same pass. Audit-row helpers read the row
 * through dynamic or reflection and forward to the static classifiers. The last two methods check
 * audit tables for rows missing SiteType or UserVisibility, and the first of them also patches
 * SiteType with raw SQL.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.MonitoringEntities.PersistentObjects;
using Zalmevan.Office365.Operations.Activity;
using Zalmevan.Office365.Operations.Activity.Schema;
using Zalmevan.Office365.Operations.Graph;
using Zalmevan.Office365.Operations.LocalCache;
using Zalmevan.Office365.Operations.Sync;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Extensions;
using Zalmevan.Office365.Util;
using Zalmevan.ProductCore;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence;
using Microsoft.Azure.ActiveDirectory.GraphClient.Extensions;
using Microsoft.Graph.Models;
using Microsoft.Identity.Client;
using Newtonsoft.Json;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Persister.Entity;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Directory = System.IO.Directory;


namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main
{
    /// <summary>
    /// Instance methods here keep no state: each reads only its arguments and forwards to a static
    /// helper or to getSiteTypeByWorkload.
    /// </summary>
    public class SpodUtil
    {
        /// <summary>
        /// The file types DriveItem gives a folder: a plain folder is SPFileTypes.Folders, and a
        /// folder that is a OneNote notebook package is a shortcut to the notebook, counted as OneNote.
        /// </summary>
        public enum fileType
        {
            Folder = SPFileTypes.Folders,
            InternetShortcut = SPFileTypes.Ms_OneNote
        }



        /// <summary>
        /// Parses one enum name of T into its int value, returning 0 when the name doesn't parse.
        /// With Enum.Parse, a comma-separated string such as "A, B" yields both flags OR-ed
        /// together, and a numeric string yields that number even if no member has it.
        /// </summary>
        public static int getflag<T>(string data)
        {
            var flag = 0;
            try
            {
                // Any failure, including a null or unknown name, is swallowed and leaves flag at
                // 0. The match is case-sensitive because no ignoreCase argument is passed.
                var value = Enum.Parse(typeof(T), data);
                flag |= (int)value;
            }
            catch (Exception)
            {
            }

            return flag;
        }

        /// <summary>
        /// Works like the single-string overload but folds every element into one mask: for flags
        /// A=1 and C=4, ["A", "Nope", "C"] gives 5, and the bad entry adds nothing. A null array
        /// throws, since only the parse sits inside the try.
        /// </summary>
        public static int getflag<T>(string[] data)
        {
            var flag = 0;
            foreach (var i in data)
            {
                try
                {
                    var value = Enum.Parse(typeof(T), i);
                    flag |= (int)value;
                }
                catch (Exception)
                {
                }
            }

            return flag;
        }

        /// <summary>
        /// Builds the NHibernate restriction set that selects rows of type T belonging to one
        /// drive. DriveItem and DriveItemVersion match the drive's tenant, site and drive ids plus
        /// the given item ids. FilePermissionCollection adds the file ids and can exclude deleted
        /// rows. FilePermissionUser instead keys on the single permission passed in filePermission.
        /// The strings are mapped entity property names, so renaming a mapped property means
        /// changing them here.
        /// </summary>
        public static Conjunction getCriteriaForType<T>(List<string> DriveItemsId, Collections.DriveCollection drive, bool includeDeleted = true, Collections.DriveItem driveItem = null, Collections.FilePermissionCollection filePermission = null,Collections.FilePermissionUser filePermissionUser=null) where T : class
        {
            var criteria = Restrictions.Conjunction();
            // Types are matched by their simple Name; a T matching none of the four branches gets
            // back a conjunction with no restrictions.
            if (typeof(T).Name == typeof(Collections.DriveItem).Name)
            {
                criteria.Add(Restrictions.Eq("tenantIdPk", drive.tenantId));
                criteria.Add(Restrictions.Eq("siteIdPk", drive.siteId));
                criteria.Add(Restrictions.Eq("driveIdPk", drive.driveId));
                criteria.Add(Restrictions.In("id", DriveItemsId));
            }
            
           else if (typeof(T).Name == typeof(Collections.FilePermissionCollection).Name)
            {
                criteria.Add(Restrictions.Eq("tenantIdPk", drive.tenantId));
                criteria.Add(Restrictions.Eq("siteIdPk", drive.siteId));
                criteria.Add(Restrictions.Eq("driveIdPk", drive.driveId));
                // A single id becomes an equality test and several ids an IN list. Either way the
                // drive columns come first, so the lookup stays within one drive.
                if (DriveItemsId.Count()==1)
                    criteria.Add(Restrictions.Eq("fileIdPk", DriveItemsId[0]));
                else
                    criteria.Add(Restrictions.In("fileIdPk", DriveItemsId));
                // includeDeleted only affects this branch; with the default true, rows flagged
                // isDeleted are returned as well.
                if (!includeDeleted)
                    criteria.Add(Restrictions.Eq("isDeleted", false));
            }else if (typeof(T).Name == typeof(Collections.FilePermissionUser).Name)
            {
                // This branch reads only filePermission, taking its tenant, site, drive and file
                // keys plus its id as permissionIdPk, so filePermission must be passed. Neither
                // drive nor DriveItemsId is read here.
                criteria.Add(Restrictions.Eq("tenantIdPk", filePermission.tenantIdPk));
                criteria.Add(Restrictions.Eq("siteIdPk", filePermission.siteIdPk));
                criteria.Add(Restrictions.Eq("driveIdPk", filePermission.driveIdPk));
                criteria.Add(Restrictions.Eq("fileIdPk", filePermission.fileIdPk));
                criteria.Add(Restrictions.Eq("permissionIdPk", filePermission.id));
                
                
            }else if (typeof(T).Name == typeof(Collections.DriveItemVersion).Name)
            {
                criteria.Add(Restrictions.Eq("tenantIdPk", drive.tenantId));
                criteria.Add(Restrictions.Eq("siteIdPk", drive.siteId));
                criteria.Add(Restrictions.Eq("driveIdPk", drive.driveId));
                // Versions link to their item through itemId rather than id.
                criteria.Add(Restrictions.In("itemId", DriveItemsId));
            }
            return criteria;
        }

        /// <summary>
        /// Returns the text after the last dot: "report.final.docx" gives "docx", a name with no
        /// dot is returned whole, and a trailing dot gives an empty string.
        /// </summary>
        public static string GetExtensionFromName(string fileName)
        {
            try

            {
                var splittedFile = fileName.Split('.');
                int n = splittedFile.Count();
                var extension = splittedFile[n - 1];
                return extension;
            }
            catch
            {
                // A null fileName throws in Split and lands here, giving "bin".
                return "bin";
            }
        }

        /// <summary>
        /// Looks up an extension without its dot, ignoring case, so "DOCX" and "docx" both give
        /// Ms_Word. The map is rebuilt on each call.
        /// </summary>
        public static SPFileTypes GetFileTypeFromExtension(string extension)
        {
            IDictionary<string, SPFileTypes> Extension_Map =
                new Dictionary<string, SPFileTypes>(StringComparer.OrdinalIgnoreCase)
                {
                    // Microsoft specific doc types .
                    { "loop" , SPFileTypes.Loop_Components},
                    { "fluid" , SPFileTypes.Loop_Components},
                    { "onetoc2" , SPFileTypes.Ms_OneNoteSection },
                    { "ics" , SPFileTypes.Calender },
                    { "mdb" , SPFileTypes.Ms_Access },
                    { "accdb" , SPFileTypes.Ms_Access },
                    { "doc" , SPFileTypes.Ms_Word },
                    { "docx" , SPFileTypes.Ms_Word },
                    { "dot" , SPFileTypes.Ms_Word },
                    { "dotx" , SPFileTypes.Ms_Word },
                    { "json" , SPFileTypes.Json },
                    { "one" , SPFileTypes.Ms_OneNote },
                    { "onepkg" , SPFileTypes.Ms_OneNote },
                    { "pdf" , SPFileTypes.Pdf },
                    { "xls" , SPFileTypes.Ms_Excel },
                    { "xlsx" , SPFileTypes.Ms_Excel },
                    { "xlsm" , SPFileTypes.Ms_Excel },
                    { "xlsb" , SPFileTypes.Ms_Excel },
                    { "xltm" , SPFileTypes.Ms_Excel },
                    { "xltx" , SPFileTypes.Ms_Excel },

                    { "pbix" , SPFileTypes.Ms_PowerBi },


                    { "ppt" , SPFileTypes.Ms_PowerPoint },
                    { "pptx" , SPFileTypes.Ms_PowerPoint },
                    { "pptm" , SPFileTypes.Ms_PowerPoint },
                    { "ppsx" , SPFileTypes.Ms_PowerPoint },
                    { "ppsm" , SPFileTypes.Ms_PowerPoint },

                    { "pub" , SPFileTypes.Ms_Publish },
                    { "vsd" , SPFileTypes.Ms_Visio },
                    { "vsdx" , SPFileTypes.Ms_Visio },
                    { "vsdm" , SPFileTypes.Ms_Visio },

                    // Generic audio types .
                    { "mp3" , SPFileTypes.Audio },
                    { "wav" , SPFileTypes.Audio },
                    { "wma" , SPFileTypes.Audio },
                    { "aac" , SPFileTypes.Audio },
                    { "flac" , SPFileTypes.Audio },
                    { "ogg" , SPFileTypes.Audio },
                    { "m4a" , SPFileTypes.Audio },

                    // Generic image types .
                    { "jpg" , SPFileTypes.Image },
                    { "jpeg" , SPFileTypes.Image },
                    { "png" , SPFileTypes.Image },
                    { "gif" , SPFileTypes.Image },
                    { "bmp" , SPFileTypes.Image },
                    { "tif" , SPFileTypes.Image },
                    { "tiff" , SPFileTypes.Image },
                    { "webp" , SPFileTypes.Image },
                    { "ico" , SPFileTypes.Image },
                    { "svg" , SPFileTypes.Image },

                    //Generic text types
                    { "txt" , SPFileTypes.Text },
                    { "md" , SPFileTypes.Text},
                    { "log" , SPFileTypes.Text },





                    //Generic video files
                    { "mp4" , SPFileTypes.Video },
                    { "mov" , SPFileTypes.Video },
                    { "avi" , SPFileTypes.Video },
                    { "wmv" , SPFileTypes.Video },
                    { "mkv" , SPFileTypes.Video },
                    { "flv" , SPFileTypes.Video },
                    { "webm" , SPFileTypes.Video },
                    { "csv" , SPFileTypes.Text_Csv },

                    {"html",SPFileTypes.Text_Html },
                    {"htm",SPFileTypes.Text_Html },
                    { "css", SPFileTypes.Text_Css }
                };

            // An unknown extension throws KeyNotFoundException and a null one throws
            // ArgumentNullException; both end as Others. Passing ".pdf" with the dot also misses.
            try
            {
                return Extension_Map[extension];
            }
            catch (Exception)
            {
                return SPFileTypes.Others;
            }
        }

        /// <summary>
        /// Tries the MIME type first and falls back to the extension of fileName only when that
        /// lookup fails. For example, "application/octet-stream" with "q3.xlsx" misses MIME_TYPE
        /// and resolves to Ms_Excel through the extension. Without a fileName, a miss yields
        /// Others.
        /// </summary>
        public static SPFileTypes GetFileTypeFromMimeType(string mimeType, string fileName = null)
        {
            try
            {
                // MIME_TYPE uses the default case-sensitive comparer, so "Application/PDF" misses
                // here even though "application/pdf" is mapped. A null mimeType also throws and
                // takes the fallback.
                return MIME_TYPE[mimeType];
            }
            catch
            {
                if (fileName != null)
                {
                    return GetFileTypeFromExtension(GetExtensionFromName(fileName));
                }
                else
                {
                    return SPFileTypes.Others;

                }
            }
        }

        /// <summary>
        /// Requests the permissions of one drive item from Graph v1.0, asking for every property
        /// plus sharepointids, for the item's tenantIdPk. The response object from GetV2 is
        /// returned unchanged, so callers check its value themselves.
        /// </summary>
        public static GraphResponse<Collections.FilePermissionCollection> GetFilePermissionForItem(Collections.DriveItem item)
        {
            Uri uri = new Uri(
                "https://graph.microsoft.com/v1.0/Drives/" + item.driveId + "/items/" +
                item.id + "/permissions?select=*,sharepointids");

            GraphResponse<Collections.FilePermissionCollection> res =
                MSGraphApiHttpClient.GetV2<Collections.FilePermissionCollection>(item.tenantIdPk, uri.ToString(), null, null);
            return res;
        }

        /// <summary>
        /// Fetches several drive items of one drive in a single Graph batch. Each id becomes a
        /// request keyed by that id with a relative Drives/{driveId}/items/{id} path, and the batch
        /// is POSTed to the $batch endpoint for the tenant.
        /// </summary>
        public static IEnumerable<Collections.SingleObjectResponse<Collections.DriveItem>> GetItemsFromGraph(int tenantId,List<string> items,string driveId)
        {
            List<KeyValuePair<string, string>> urls = new List<KeyValuePair<string, string>>();
            items.ForEach(x => { urls.Add(new KeyValuePair<string, string>(x, "Drives/" + driveId + "/items/" + x)); });
            var response = MSGraphApiHttpClient.GetBatchWithPagingForSingleObject<Collections.DriveItem>(tenantId,
                HttpMethod.Post, "https://graph.microsoft.com/v1.0/$batch", urls, 0);
          
            return response;
        }

        /// <summary>
        /// Separates out one failure case: if the first item of the response exists but Graph
        /// returns no permission list for it, the result is NoPermissionForRoot. Every other
        /// outcome, including a null response, an empty value or a thrown exception, is Unknown.
        /// </summary>
        public static SharepointAnalyticsError isKnownError(GraphResponse<Collections.DriveItem> driveItemResponse,
            Collections.DriveCollection drive)
        {
            try
            {
                var driveItem =  driveItemResponse?.value?[0];
                if (driveItem!=null)
                {
                    // This makes a live Graph request, so each call costs one round trip.
                    var permission = GetFilePermissionForItem(driveItem);
                    
                    if(permission.value==null)
                        return SharepointAnalyticsError.NoPermissionForRoot;
                        
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return SharepointAnalyticsError.Unknown;
        }

        /// <summary>
        /// Turns the stored bitmask and counter fields of a DriveItem into the boolean flags used
        /// by statistics. It only sets flags to true and never clears them, so a flag already true
        /// stays true; run it on fresh values. The ViewAndEdit flags at the end read flags that the
        /// permission-list overload sets, so that overload has to run first on the same object.
        /// </summary>
        public static void setRequiredFieldsForStatsCalculation(Collections.DriveItem file)
        {
            if (file == null)
                return;
            // This is an exact comparison with 4, not a flag test: a sharedSources value holding 4
            // plus any other bit leaves hasOnlyRootPermissions untouched.
            if (file.sharedSources == 4)
                file.hasOnlyRootPermissions = true;
            
            // createdByFlag is read as SPIdentitySetEnum bits. A creator can be both a user and an
            // application, and only the user path checks for an external identity.
            if (((SPIdentitySetEnum)file.createdByFlag).HasFlag(SPIdentitySetEnum.User))
            {
                file.createdByUser = true;
                // IsExternal receives the creator's email and display name; with both null it
                // returns false.
                if (IsExternal(file.tenantIdPk,file.createdBy?.user?.email,file?.createdBy?.user?.displayName))
                    file.createdByExternalUser = true;
            }
            if (((SPIdentitySetEnum)file.createdByFlag).HasFlag(SPIdentitySetEnum.Application))
                file.createdByApplication = true;

           
            if (((SPIdentitySetEnum)file.lastModifiedByFlag).HasFlag(SPIdentitySetEnum.Application))
                file.lastModifiedByApplication = true;

            if (((SPIdentitySetEnum)file.lastModifiedByFlag).HasFlag(SPIdentitySetEnum.User))
            {
                file.lastModifiedByUser = true;
                if (IsExternal(file.tenantIdPk,file.lastModifiedBy?.user?.email,file.lastModifiedBy?.user?.displayName))
                    file.lastModifiedByExternalUser = true;
            }

            // Each group bit sets the general sharedWithGroups flag as well as its specific one,
            // so sharedWithGroups is true when either group kind is present.
            if (file.sharedWithMemberType > 0)
            {
                var type = (SPMemberType)file.sharedWithMemberType;
                if (type.HasFlag(SPMemberType.Group))
                {
                    file.sharedWithGroups = true;
                    file.sharedWithO365Groups = true;
                }

                if (type.HasFlag(SPMemberType.SharepointGroup))
                {
                    file.sharedWithGroups = true;
                    file.sharedWithSharepointGroups = true;
                }
                
            }

            // A value with both the organization and users bits sets both "only" flags.
            if (file.onlyHasLinkWithScope > 0)
            {
                var linkType = (SPFilePermissionLinkType)file.onlyHasLinkWithScope;
                if(linkType.HasFlag(SPFilePermissionLinkType.organization))
                    file.hasOnlyOrganizationLinks = true;
                if(linkType.HasFlag(SPFilePermissionLinkType.users))
                    file.hasOnlySpecificPeopleLinks = true;
            }

            // A count below two on either tag counts as never modified: cTagCount 5 with eTagCount
            // 1 still sets neverModified.
            if(file.cTagCount < 2 || file.eTagCount < 2 )
                file.neverModified = true;

            // A null folder makes the lifted comparison false, so only items with folder data, a
            // child count of zero and isFile false are marked empty.
            if (file.folder?.childCount == 0 && !file.isFile)
                file.isEmptyFolder = true;

            // View combined with either Edit or Review counts as view-and-edit; these inputs come
            // from the permission-list overload.
            if (file.hasExternalUsersInAnonymousLinksView &&
                (file.hasExternalUsersInAnonymousLinksEdit || file.hasExternalUsersInAnonymousLinksReview))
                file.hasExternalUsersInAnonymousLinksViewAndEdit = true;

            if (file.hasExternalUsersInSpecificPeopleLinksView &&
                (file.hasExternalUsersInSpecificPeopleLinksEdit || file.hasExternalUsersInSpecificPeopleLinksReview))
                file.hasExternalUsersInSpecificPeopleLinksViewAndEdit = true;
            
        }

        /// <summary>
        /// Walks the permission list and raises file flags describing where external users get
        /// access: through inheritance, through sharing links (anonymous or specific-people, by
        /// role, password, expiry and download blocking) or through direct permissions. Only
        /// permissions with externalUsersCount above zero affect the file. Flags accumulate across
        /// the list, so one anonymous View link and one anonymous Edit link together set both
        /// flags. A null file or a null or empty list returns without changes.
        /// </summary>
        public static void setRequiredFieldsForStatsCalculation(Collections.DriveItem file,List<Collections.FilePermissionCollection> permissions)
        {
            if (file == null || permissions == null || permissions.Count == 0)
                return;
            foreach (var item in permissions)
            {
                // This marks the permission object itself, so the caller's list is changed too and
                // later readers see isLink set.
                if (item.linkType > 0)
                    item.isLink = true;
                // Everything below concerns external users; permissions without any only get the
                // isLink marking above.
                if (item.externalUsersCount > 0)
                {
                    // isInheritedFromRoot alone chooses between these two flags; isInherited is
                    // not consulted here.
                    if(item.isInheritedFromRoot)
                        file.hasExternalUsersInheritedFromSites = true;
                    else
                        file.hasExternalUsersInheritedFromParent = true;
                    if(item.isInherited)
                        file.hasInheritedExternalUsers = true;
                    // Link permissions are classified by inheritance and role, then by link type;
                    // non-link permissions go to the direct-permission flags in the else branch.
                    if (item.isLink)
                    {
                        
                            if (item.isInherited)
                        {
                            // linkRole is compared with 1, 2 and 4 separately, each setting its
                            // own flag, so any other value sets none of them.
                            if (item.linkRole == 1)
                            {
                                file.hasInheritedExternalUsersView = true;
                            }
                            if (item.linkRole == 2)
                            {
                                file.hasInheritedExternalUsersEdit = true;
                            }
                            if (item.linkRole == 4)
                            {
                                file.hasInheritedExternalUsersReview = true;
                            }
                        }
                        else
                        {
                            if (item.linkRole == 1)
                            {
                                file.hasExplicitExternalUsersView = true;
                            }
                            if (item.linkRole == 2)
                            {
                                file.hasExplicitExternalUsersEdit = true;
                            }
                            if (item.linkRole == 4)
                            {
                                file.hasExplicitExternalUsersReview = true;
                            }
                        }
                        // Anonymous links are the only ones checked for password and expiry.
                        if (item.linkType == (int) SPFilePermissionLinkType.anonymous_users)
                        {
                            if (item.isInherited)
                            {
                                file.hasExternalUsersInheritedFromAnonymousLinks = true;
                            }
                            else
                            {
                                file.hasExternalUsersInAnonymousLinksExplicitly = true;
                            }
                            if (item.linkRole == 1)
                            {
                                file.hasExternalUsersInAnonymousLinksView = true;
                            }
                            if (item.linkRole == 2)
                            {
                                file.hasExternalUsersInAnonymousLinksEdit = true;
                            }
                            if (item.linkRole == 4)
                            {
                                file.hasExternalUsersInAnonymousLinksReview = true;
                            }

                            // Every anonymous link with external users sets exactly one flag of
                            // the password pair and one of the expiry pair; across several links,
                            // both flags of a pair can end up true.
                            if(item.hasPassword)
                                file.hasExternalUsersInAnonymousLinksWithPassword = true;
                            else
                                file.hasExternalUsersInAnonymousLinksWithoutPassword = true;
                            if(item.expirationDateTime.IsSet())
                                file.hasExternalUsersInAnonymousLinksExpires = true;
                            else
                                file.hasExternalUsersInAnonymousLinksNeverExpires = true;
                        }

                        // Specific-people links record whether download is blocked; other link
                        // types, such as organization links, set no type-specific flags here.
                        if (item.linkType == (int) SPFilePermissionLinkType.users)
                        {
                            
                            if (item.isInherited)
                                file.hasExternalUsersInheritedFromSpecificPeopleLinks = true;
                            else
                                file.hasExternalUsersInSpecificPeopleLinksExplicitly = true;
                            
                            if (item.linkRole == 1)
                            {
                                file.hasExternalUsersInSpecificPeopleLinksView = true;
                            }
                            if (item.linkRole == 2)
                            {
                                file.hasExternalUsersInSpecificPeopleLinksEdit = true;
                            }
                            if (item.linkRole == 4)
                            {
                                file.hasExternalUsersInSpecificPeopleLinksReview = true;
                            }
                            if (item.link_PreventsDownload)
                                file.hasExternalUsersInSpecificPeopleLinksBlockDownload = true;
                            else
                                file.hasExternalUsersInSpecificPeopleLinksNoBlockDownload = true;
                        }
                    }
                    else
                    {
                        // Direct permissions set the general hasExternalUsersInDirectPermissions
                        // flag plus one inheritance flag and, for role 1, 2 or 4, one role flag.
                        // Here role is read instead of linkRole.
                        if (item.isInherited)
                            file.hasExternalUsersInheritedFromDirectPermissions = true;
                        else
                            file.hasExternalUsersInDirectPermissionsExplicitly = true;
                        file.hasExternalUsersInDirectPermissions = true;
                        if (item.role == 1)
                            file.hasExternalUsersInDirectPermissionsRead = true;
                        if (item.role == 2)
                            file.hasExternalUsersInDirectPermissionsWrite = true;
                        if (item.role == 4)
                            file.hasExternalUsersInDirectPermissionsOwner = true;
                    }
                }
            } 
            
        }

        /// <summary>
        /// Logs one progress line per file with its hex path, new-file and sharing-changed markers,
        /// and the elapsed time of sw when given. Deleted and moved files are left out of that
        /// line.
        /// </summary>
        public static void PrintFiles(Collections.DriveItem file,Stopwatch sw=null)
        {
            String msgs=$"{file.hexFilePath} -> {file.isNewFile} -> {file.sharedChanged} -> {sw?.Elapsed}";
            if(!file.isDeleted && !file.isMoved)
                Log.Enabled(msgs);
            
            // Restored files get an extra line of their own, even when deleted or moved.
            if (file.isRestrored)
            {
                Log.Enabled( file.name+"->"+file.id+"->File Restored"+sw?.Elapsed.ToString());
                
            }
        }

        /// <summary>
        /// Performs a blocking GET against a Graph URL with a fresh HttpClient and an app token for
        /// the tenant's Graph scope, and returns the raw body text. The body is returned whatever
        /// the status code; null comes back only when the response has no content.
        /// </summary>
        public static string Get__HttpResponse(Uri url,int tenantId)
        {
            string responseBody = null;
            using HttpClient client = new HttpClient();
            // The token is requested from ServiceApplicationInfoCache on each call, for the
            // ZalmeVan service application.
            var acessToken = ServiceApplicationInfoCache.GetAuthToken(tenantId,
                MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(tenantId), false,
                ServiceApplicationName.ZalmeVanServiceApplication, true);
            client.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", acessToken);
            // The three delta preferences go as one comma-separated Prefer header and apply to
            // every request this client sends.
            client.DefaultRequestHeaders.Add("Prefer", "deltashowsharingchanges,deltatraversepermissiongaps,deltashowremovedasdeleted");
            // .Result blocks the calling thread until the request completes, and failures surface
            // wrapped in AggregateException.
            var result = client.GetAsync(url);
            using var response = result.Result;

            if (response.Content != null)
            {
                responseBody = response.Content.ReadAsStringAsync().Result;
            }

            return responseBody;
        }

        /// <summary>
        /// Decides whether an identity is outside the tenant. An email with '@' is checked against
        /// the tenant's accepted domains, and that answer is returned directly. The "#ext#" marker
        /// decides only when there is no '@' or the domain lookup throws. Without a usable email,
        /// the display name counts as external when it contains "guest contributor" in any case.
        /// </summary>
        public static bool IsExternal(int tenantId,string email,string displayName=null)
        {
            if (email != null)
            {
                if (email.Contains('@'))
                {
                    try
                    {
                        return !AcceptedDomainCache.DoesMatchEmailId(tenantId, email);
                    }
                    catch (Exception)
                    {
                    }
                }

                // Guest accounts carry "#ext#" in their id; the check ignores case.
                if (email.ToLower().Contains("#ext#"))
                    return true;
            }

            return displayName!=null && displayName.ToLower().Contains("guest contributor");
        }

        /// <summary>
        /// Sorts a user id into one of the SharepointEntity user-type codes, testing in a fixed
        /// order: null is Unknown, then anonymous, the fixed system accounts, guest markers and the
        /// tenant's accepted domains; anything left is Internal. For example, "urn:spo:anon#..." is
        /// Anonymous before any external test runs, and a listed system id never reaches the domain
        /// lookup. Any exception gives Unknown after logging.
        /// </summary>
        public static int ClassifyUser(int TenantId,string userId)
        {
            try
            {
                if (userId == null)
                {
                    return SharepointEntity.L_UserType_Unknown;
                }

                if (userId.ToLower().Contains("urn:spo:anon#") || (!userId.ToLower().Contains('@') && userId.ToLower().Contains("anonymous")))
                    return SharepointEntity.L_UserType_Anonymous;
                
                // Exact match against the lowercase system list, so "SHAREPOINT\System" matches
                // but a longer id containing it does not.
                if(system.Contains(userId.ToLower()))
                    return SharepointEntity.L_UserType_System;

                // The guest prefix and the #ext# marker decide External without a domain lookup.
                if (userId.ToLower().Contains("urn:spo:guest#") || userId.ToLower().Contains("#ext#"))
                    return SharepointEntity.L_UserType_External;
                
                // No display name is passed, so an id without '@' or '#ext#' reaches IsExternal's
                // last test with null and is treated as internal.
                if (SpodUtil.IsExternal(TenantId,userId))
                    return SharepointEntity.L_UserType_External;

                return SharepointEntity.L_UserType_Internal;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return SharepointEntity.L_UserType_Unknown;
            }
        }


        /// <summary>
        /// Classifies the acting user of an audit row. The user id goes through string
        /// interpolation, so whatever the dynamic member holds is converted to its string form
        /// first.
        /// </summary>
        public int GetUserType(dynamic newValue, dynamic puTableRow, PuRule puRule, dynamic auditRowObject,
            Type auditLogRecordType)
        {
            return ClassifyUser(auditRowObject.TenantId, $"{auditRowObject.UserId}");
        }

        /// <summary>
        /// Applies the same classification to the row's TargetUserOrGroupName.
        /// </summary>
        public int GetTargetUserType(dynamic newValue, dynamic puTableRow, PuRule puRule, dynamic auditRowObject,
            Type auditLogRecordType)
        { 
            return ClassifyUser(auditRowObject.TenantId, $"{auditRowObject.TargetUserOrGroupName}");
        }

        public bool IsSiteCollection(PuRule puRule, dynamic auditRowObject, Type auditLogRecordType)
        {
            try
            {
                return $"{auditRowObject.ObjectId}".Split('/').Length <= 5;
            }
            catch (Exception ex)
            {
                // A failure, such as the row having no ObjectId member, is logged at info level
                // and answered false.
                Log.Info(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Entries are lowercase because ClassifyUser compares them with the lowercased id.
        /// </summary>
        private static string[] system = { "app@sharepoint", @"sharepoint\system", @"microsoft\serviceoperator", @"sharepoint\siteprovisioningaccount"};

        public static string? getDomainName(int tenantId, string userId)
        {
            // ClassifyUser sits outside the try but catches its own exceptions.
            int type = ClassifyUser(tenantId, userId);
            try
            {
                // An external user without #ext#, found through the domain lookup, skips this
                // branch and takes the email path below.
                if (type == SharepointEntity.L_UserType_External && userId.ToLower().Contains("#ext#"))
                    return userId.Substring(0, userId.IndexOf("#ext#", StringComparison.OrdinalIgnoreCase)).Split('_').Last().ToLower();
                else if (type == SharepointEntity.L_UserType_Anonymous || type == SharepointEntity.L_UserType_System)
                    return "Others";

                return ParseUtil.GetDomainNameFromEmail(userId).ToLower();
            }
            catch (Exception ex)
            {
                return "Others";
            }
        }

        /// <summary>
        /// Reports the domain of the row's acting user, passing TenantId and UserId as read from
        /// the dynamic row.
        /// </summary>
        public string GetDomain(dynamic newValue, dynamic puTableRow, PuRule puRule, dynamic auditRowObject,
            Type auditLogRecordType)
        {
            return getDomainName(auditRowObject.TenantId, auditRowObject.UserId);
        }

        /// <summary>
        /// Works like GetDomain but for the row's target user or group.
        /// </summary>
        public string GetDomainFromTargetUserOrGroup(dynamic newValue, dynamic puTableRow, PuRule puRule, dynamic auditRowObject,
            Type auditLogRecordType)
        {
            return getDomainName(auditRowObject.TenantId, auditRowObject.TargetUserOrGroupName);
        }


        /// <summary>
        /// Gives the site type for the row's Workload.
        /// </summary>
        public int GetSiteType(dynamic newValue, dynamic puTableRow, PuRule puRule, dynamic auditRowObject,
            Type auditLogRecordType)
        {
            return getSiteTypeByWorkload(auditRowObject.Workload);
        }

        /// <summary>
        /// Only the exact, case-sensitive "OneDrive" workload is Personal; every other value,
        /// including "onedrive", counts as an office site.
        /// </summary>
        public int getSiteTypeByWorkload(String workload)

        {
            if (workload.Equals("OneDrive"))
                return SharepointEntity.L_SiteType_Personal;
            else
                return SharepointEntity.L_SiteType_OfficeSites;
        }


        public static
            bool isActivityByOneDriveOwner(string user, string site, string workload)
        {
            if (workload.Equals("OneDrive"))
            {
                return $"{(user.Replace(' ', '_').Replace('.', '_').Replace('@', '_'))}".Equals(
                    $"{site.Split('/', StringSplitOptions.RemoveEmptyEntries).Last()}");
            }
            else
                return false;
           
        }

        /// <summary>
        /// Applies isActivityByOneDriveOwner to the row's UserId, SiteUrl and Workload.
        /// </summary>
        public bool isOwnerOfOneDrive(dynamic newValue, dynamic puTableRow, PuRule puRule, dynamic auditRowObject,
            Type auditLogRecordType)
        {

            return isActivityByOneDriveOwner(auditRowObject.UserId, auditRowObject.SiteUrl,
                auditRowObject.Workload);
        }
        /// <summary>
        /// Upgrades an unknown user type for an audit rule. A type already known is kept, an admin
        /// in UserIdCache becomes Admin, a #ext# or "tenantanon#" id becomes GuestUser, and
        /// anything else stays unknown. TenantId and UserId are read by reflection, so any row type
        /// exposing those properties works. On error the rule id is logged and the incoming
        /// newValue is returned unchanged.
        /// </summary>
        public static dynamic GetUserTypeForPurule(dynamic newValue, dynamic puTableRow, PuRule puRule, dynamic auditRowObject,
            Type auditLogRecordType)
        {
            try
            {
                // newValue must be convertible to int; otherwise the cast throws and the catch
                // returns newValue as it came.
                int userType = (int)newValue;
                if (userType != AuditRecordDetail.UserTypeUnknown)
                    return userType;
                var type = auditRowObject.GetType();
                // A row type without a TenantId property makes GetProperty return null, the call
                // throws, and control ends in the catch.
                var tenantId =  (int)type.GetProperty("TenantId").GetValue(auditRowObject);

                string userId = (string)type.GetProperty("UserId").GetValue(auditRowObject);
                if (userId.IsNullOrEmpty())
                    return userType;
                // The admin check comes before the guest markers, so an admin id that also
                // contains #ext# is reported as Admin.
                if (userType == AuditRecordDetail.UserTypeUnknown &&
                    UserIdCache.IsAdminUser(tenantId, userId.ToLower()))
                    return AuditRecordDetail.UserTypeAdmin;
                if (userId.ToLower().Contains("#ext#") || userId.ToLower().Contains("tenantanon#"))
                    return AuditRecordDetail.UserTypeGuestUser;
                return userType;
            }
            catch (Exception ex)
            {
                SpodLogger.SpodLog.Exception(ex, $"Exception in Rule - {puRule.id}", true);
                return newValue;
            }
        }

        /// <summary>
        /// Returns true as soon as the fetch yields one row matching crtieria for the given
        /// persistent type, and false when it yields none. The null test comes from the criteria
        /// callers pass, which include an Eq restriction against null.
        /// </summary>
        public static bool CheckIsNewPropertyIsNull( Type sourcePersistent, ICriterion crtieria)
        {

            // The loop returns on its first element, so at most one row is examined.
            foreach (dynamic res in DBService.FetchDatabaseItemsForType(sourcePersistent, crtieria, null, 10))
            {
                return true;

            }

            return false;

        }
        /// <summary>
        /// Fills the SiteType column of audit rows of sourcePeristentType that were inserted after
        /// startTime, match the data-analytics context and still have no SiteType. SharePoint
        /// entities get L_SiteType_OfficeSites and OneDrive entities get L_SiteType_Personal; other
        /// entity types are left alone. An existence check with NHibernate criteria runs first, and
        /// only when it finds such a row is a raw SQL update issued through DbPatchHelper. Failures
        /// are logged as rule errors and swallowed.
        /// </summary>
        public static void UpdateSiteTypeForAuditPersistentModel( ResyncEntityParam param, DataAnalyticsContext dataAnalyticsContext,  DateTime startTime, Type sourcePeristentType)
        {
            try
            {
                if (param.entityType == typeof(SharepointEntity) ||
                    param.entityType == typeof(OneDriveEntity))
                {
                    int siteType = param.entityType == typeof(SharepointEntity) ? SharepointEntity.L_SiteType_OfficeSites : SharepointEntity.L_SiteType_Personal;
                    string whereClause = string.Empty;
                    var andCriteria = new Conjunction();
                    // When a startTime is given, the update joins to the audit table with the
                    // source table under the alias "spod", so the context's SQL condition prefixes
                    // its columns with "spod."; without a startTime no join is built and no prefix
                    // is used.
                    var siteWhereQueryPrefix = startTime == default ? string.Empty : $"spod.";
                    // Item1 is the criteria for the existence check. The same call also writes
                    // text into whereClause through ref, which the update below uses as its
                    // condition.
                    var criteriaBasedOnDataAnalyticsContext = PuRuleUtil.CreateCriteriaForDataAnalyticsContext(
                                sourcePeristentType, dataAnalyticsContext, ref whereClause, param.entityType,
                                siteWhereQueryPrefix);
                    var criteria = criteriaBasedOnDataAnalyticsContext.Item1;
                    andCriteria.Add(criteria);
                    // With a default startTime, this filter admits every row inserted after
                    // DateTime.MinValue.
                    andCriteria.Add(Restrictions.Gt("InsertTime", startTime));
                    // The text form drops fractions of a second, so the SQL filter compares at
                    // whole-second precision; for example, 10:15:30.750 becomes '10:15:30'.
                    string newInsertTime = startTime.ToString("yyyy-MM-dd HH:mm:ss");
                    andCriteria.Add(Restrictions.Eq("SiteType", null));
                    // When no row qualifies, the SQL patch is not issued at all.
                    if (CheckIsNewPropertyIsNull(sourcePeristentType, andCriteria))
                    {
                        if (startTime != default)
                        {

                            var audirRecordMetaData = PersistentManager.NHibernatePersistentManager.GetSessionFactory().GetClassMetadata(typeof(AuditRecord)) as AbstractEntityPersister;
                            var spoAuditRecordMetaData = PersistentManager.NHibernatePersistentManager.GetSessionFactory().GetClassMetadata(sourcePeristentType) as AbstractEntityPersister;
                            // The join pairs each source row with its audit record on tenant id
                            // and id. Audit table column names are derived from property names in
                            // underscore form, while the source table uses the property names as
                            // they are.
                            var fromQuery = $"FROM {spoAuditRecordMetaData.TableName} as spod JOIN {audirRecordMetaData.TableName} as audit ON spod.{nameof(AuditRecord.TenantId)} = audit.{StringUtil.CamelCaseToUnderscroreCase(nameof(AuditRecord.TenantId))} AND spod.{nameof(AuditRecord.Id)} = audit.{nameof(AuditRecord.Id)}";
                            // On the joined path, the insert-time test runs on the audit table's
                            // column and is appended to the context condition with "and".
                            whereClause += $" and  audit.{StringUtil.CamelCaseToUnderscroreCase(nameof(AuditRecord.InsertTime))} > '{newInsertTime}' ";
                            whereClause = $"{fromQuery} WHERE {whereClause}";
                        }
                        else
                        {
                            // Without a startTime, the condition is used on its own, with no
                            // insert-time filter in the SQL.
                            whereClause = $" WHERE {whereClause}";
                        }
                        // The final string, either "FROM ... WHERE ..." or " WHERE ...", goes to
                        // DbPatchHelper as the row condition for setting SiteType.
                        DbPatchHelper.UpdateDefaultValueForColumn(sourcePeristentType, nameof(SharePointFileOperation.SiteType), siteType, conditionInString: whereClause);
                    }
                }
            }
            catch (Exception ex)
            {
                // param.entity is serialized into the message alongside the exception.
                Log.PuruleError($"SiteType Updation failed {ex.ToJsonString()} entity {param.entity.ToJsonString()}");
            }
        }
        /// <summary>
        /// Reports whether any audit row of sourcePeristentType that matches the data-analytics
        /// context and was inserted after startTime still lacks UserVisibility. It issues no update
        /// itself, so the caller acts on a true result. Only SharePoint and OneDrive entity types
        /// are checked; other types and any exception give false.
        /// </summary>
        public static bool updateNewPropertiesForSPODAuditPersistentModel( ResyncEntityParam param, DataAnalyticsContext dataAnalyticsContext,  DateTime startTime, Type sourcePeristentType)
        {
            try
            {
            if (param.entityType == typeof(SharepointEntity) ||
                param.entityType == typeof(OneDriveEntity))
            {
                string whereClause = string.Empty;
                var andCriteria = new Conjunction();
                var siteWhereQueryPrefix = startTime == default ? string.Empty : $"spod.";
                var criteriaBasedOnDataAnalyticsContext = PuRuleUtil.CreateCriteriaForDataAnalyticsContext(
                            sourcePeristentType, dataAnalyticsContext, ref whereClause,param.entityType,
                            siteWhereQueryPrefix);
                var criteria = criteriaBasedOnDataAnalyticsContext.Item1;
                andCriteria.Add(criteria);
                andCriteria.Add(Restrictions.Gt("InsertTime", startTime));
                    // The null UserVisibility restriction is what the existence check looks for.
                    andCriteria.Add(Restrictions.Eq("UserVisibility", null));
                    if (CheckIsNewPropertyIsNull(sourcePeristentType,andCriteria))
                    {
                        return true;
                }
            }
            }
            catch (Exception ex)
            {
                Log.PuruleError($"Updating default value for New Properties for spo audit persitentModel failed {ex.ToJsonString()}");
            }

            return false;
        }



        /// <summary>
        /// Shared MIME type map read by GetFileTypeFromMimeType. It uses the default case-sensitive
        /// comparer, so a key like "application/vnd.ms-excel.sheet.macroEnabled.12" must match
        /// exactly in case. It is a public static mutable dictionary, so an entry added anywhere is
        /// seen by every later lookup.
        /// </summary>
        public static IDictionary<string, SPFileTypes> MIME_TYPE = new Dictionary<string, SPFileTypes>(){
            // Microsoft specific doc types .
            { "application/msaccess" , SPFileTypes.Ms_Access},
            { "application/msaccess.addin" , SPFileTypes.Ms_Access },
            { "application/msaccess.cab" , SPFileTypes.Ms_Access },
            { "application/msaccess.ftemplate" , SPFileTypes.Ms_Access },
            { "application/msaccess.runtime" , SPFileTypes.Ms_Access },
            { "application/msaccess.webapplication" , SPFileTypes.Ms_Access },
            { "application/msword" , SPFileTypes.Ms_Word },
            { "application/json" , SPFileTypes.Json },
            
            { "application/onenote"  , SPFileTypes.Ms_OneNote },
            { "application/msonenote"  , SPFileTypes.Ms_OneNote },
            { "application/pdf" , SPFileTypes.Pdf },
            { "application/vnd.ms-excel" , SPFileTypes.Ms_Excel },
            { "application/vnd.ms-excel.addin.macroEnabled.12" , SPFileTypes.Ms_Excel },
            { "application/vnd.ms-excel.sheet.binary.macroEnabled.12" , SPFileTypes.Ms_Excel },
            { "application/vnd.ms-excel.sheet.macroEnabled.12" , SPFileTypes.Ms_Excel },
            { "application/vnd.ms-excel.template.macroEnabled.12" , SPFileTypes.Ms_Excel },

            { "application/vnd.ms-powerbi.desktop" , SPFileTypes.Ms_PowerBi },


            { "application/vnd.ms-powerpoint" , SPFileTypes.Ms_PowerPoint },
            { "application/vnd.ms-powerpoint.addin.macroEnabled.12" , SPFileTypes.Ms_PowerPoint },
            { "application/vnd.ms-powerpoint.presentation.macroEnabled.12" , SPFileTypes.Ms_PowerPoint },
            { "application/vnd.ms-powerpoint.slide.macroEnabled.12" , SPFileTypes.Ms_PowerPoint },
            { "application/vnd.ms-powerpoint.slideshow.macroEnabled.12" , SPFileTypes.Ms_PowerPoint },
            { "application/vnd.ms-powerpoint.template.macroEnabled.12" , SPFileTypes.Ms_PowerPoint },

            { "application/vnd.ms-publisher" , SPFileTypes.Ms_Publish },
            { "application/vnd.ms-visio.drawing" , SPFileTypes.Ms_Visio },
            { "application/vnd.ms-visio.drawing.macroEnabled.main+xml" , SPFileTypes.Ms_Visio },
            { "application/vnd.ms-visio.stencil" , SPFileTypes.Ms_Visio },
            { "application/vnd.ms-visio.template" , SPFileTypes.Ms_Visio },
            { "application/vnd.ms-visio.viewer" , SPFileTypes.Ms_Visio },
            { "application/vnd.ms-word.document.macroEnabled.12" , SPFileTypes.Ms_Word },
            { "application/vnd.openxmlformats-officedocument.presentationml.presentation" , SPFileTypes.Ms_PowerPoint },
            { "application/vnd.openxmlformats-officedocument.presentationml.slide" , SPFileTypes.Ms_PowerPoint },
            { "application/vnd.openxmlformats-officedocument.presentationml.slideshow" , SPFileTypes.Ms_PowerPoint },

            { "application/vnd.openxmlformats-officedocument.presentationml.template" , SPFileTypes.Ms_PowerPoint },
            { "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" , SPFileTypes.Ms_Excel },
            { "application/vnd.openxmlformats-officedocument.spreadsheetml.template" , SPFileTypes.Ms_Excel },
            { "application/vnd.openxmlformats-officedocument.wordprocessingml.document" , SPFileTypes.Ms_Word },
            { "application/vnd.openxmlformats-officedocument.wordprocessingml.template" , SPFileTypes.Ms_Word },
            { "application/vnd.visio" , SPFileTypes.Ms_Visio },
            { "application/vnd.visio.stencil" , SPFileTypes.Ms_Visio },
            { "application/vnd.visio.template" , SPFileTypes.Ms_Visio },









            // Generic audio types .
            { "audio/aac" , SPFileTypes.Audio },
            { "audio/ac3" , SPFileTypes.Audio },
            { "audio/aiff" , SPFileTypes.Audio },
            { "audio/audible" , SPFileTypes.Audio },
            { "audio/basic" , SPFileTypes.Audio },
            { "audio/mp3" , SPFileTypes.Audio },
            { "audio/m4a" , SPFileTypes.Audio },
            { "audio/m4b" , SPFileTypes.Audio },
            { "audio/m4p" , SPFileTypes.Audio },
            { "audio/mid" , SPFileTypes.Audio },
            { "audio/mpeg" , SPFileTypes.Audio },
            { "audio/scpls" , SPFileTypes.Audio },
            { "audio/vnd.audible.aax" , SPFileTypes.Audio },
            { "audio/vnd.dlna.adts" , SPFileTypes.Audio },
            { "audio/wav" , SPFileTypes.Audio },
            { "audio/x-aiff" , SPFileTypes.Audio },
            { "audio/x-caf" , SPFileTypes.Audio },
            { "audio/x-gsm" , SPFileTypes.Audio },
            { "audio/x-m4r" , SPFileTypes.Audio },
            { "audio/x-mpegurl" , SPFileTypes.Audio },
            { "audio/x-ms-wax" , SPFileTypes.Audio },
            { "audio/x-ms-wma" , SPFileTypes.Audio },
            { "audio/x-pn-realaudio" , SPFileTypes.Audio },
            { "audio/x-pn-realaudio-plugin" , SPFileTypes.Audio },
            { "audio/x-sd2" , SPFileTypes.Audio },
            { "audio/x-smd" , SPFileTypes.Audio },








            // Generic image types .
            { "image/bmp" , SPFileTypes.Image },
            { "image/cis-cod" , SPFileTypes.Image },
            { "image/gif" , SPFileTypes.Image },
            { "image/ief" , SPFileTypes.Image },
            { "image/jpeg" , SPFileTypes.Image },
            { "image/pict" , SPFileTypes.Image },
            { "image/pjpeg" , SPFileTypes.Image },
            { "image/png" , SPFileTypes.Image },
            { "image/tiff" , SPFileTypes.Image },
            { "image/vnd.ms-photo" , SPFileTypes.Image },
            { "image/vnd.rn-realflash" , SPFileTypes.Image },
            { "image/vnd.wap.wbmp" , SPFileTypes.Image },
            { "image/x-cmu-raster" , SPFileTypes.Image },
            { "image/x-cmx" , SPFileTypes.Image },
            { "image/x-icon" , SPFileTypes.Image },
            { "image/x-jg" , SPFileTypes.Image },
            { "image/x-macpaint" , SPFileTypes.Image },
            { "image/x-portable-anymap" , SPFileTypes.Image },
            { "image/x-portable-bitmap" , SPFileTypes.Image },
            { "image/x-portable-graymap" , SPFileTypes.Image },
            { "image/x-portable-pixmap" , SPFileTypes.Image },
            { "image/x-quicktime" , SPFileTypes.Image },
            { "image/x-rgb" , SPFileTypes.Image },
            { "image/x-xbitmap" , SPFileTypes.Image },
            { "image/x-xpixmap" , SPFileTypes.Image },
            { "image/x-xwindowdump" , SPFileTypes.Image },


            // Generic text types .
            { "text/css" , SPFileTypes.Text_Css },
            { "text/csv" , SPFileTypes.Text_Csv },
            { "text/dlm" , SPFileTypes.Text },
            { "text/h323" , SPFileTypes.Text },
            { "text/html" , SPFileTypes.Text_Html },
            { "text/iuls" , SPFileTypes.Text },
            { "text/jscript" , SPFileTypes.Text },
            { "text/markdown" , SPFileTypes.Text },
            { "text/plain" , SPFileTypes.Text },
            { "text/richtext" , SPFileTypes.Text },
            { "text/scriptlet" , SPFileTypes.Text },
            { "text/sgml" , SPFileTypes.Text },
            { "text/tab-separated-values" , SPFileTypes.Text },
            { "text/vbscript" , SPFileTypes.Text },
            { "text/vnd.wap.wml" , SPFileTypes.Text },
            { "text/vnd.wap.wmlscript" , SPFileTypes.Text },
            { "text/vtt" , SPFileTypes.Text },
            { "text/webviewhtml" , SPFileTypes.Text },
            { "text/x-batch" , SPFileTypes.Text },
            { "text/x-component" , SPFileTypes.Text },
            { "text/x-c++src" , SPFileTypes.Text },
            { "text/x-csrc" , SPFileTypes.Text },
            { "text/x-hdml" , SPFileTypes.Text },
            { "text/x-html-insertion" , SPFileTypes.Text },
            { "text/xml" , SPFileTypes.Text },
            { "text/x-java-source" , SPFileTypes.Text },
            { "text/x-python" , SPFileTypes.Text },
            { "text/x-perl" , SPFileTypes.Text },
            { "text/x-ruby" , SPFileTypes.Text },
            { "text/x-php" , SPFileTypes.Text },
            { "text/x-ms-contact" , SPFileTypes.Text },
            { "text/x-ms-group" , SPFileTypes.Text },
            { "text/x-ms-iqy" , SPFileTypes.Text },
            { "text/x-ms-odc" , SPFileTypes.Text },
            { "text/x-ms-rqy" , SPFileTypes.Text },
            { "text/x-setext" , SPFileTypes.Text },
            { "text/x-vcard" , SPFileTypes.Text },








            // Generic video types .
            { "video/3gpp" , SPFileTypes.Video },
            { "video/3gpp2" , SPFileTypes.Video },
            { "video/mp4" , SPFileTypes.Video },
            { "video/mpeg" , SPFileTypes.Video },
            { "video/quicktime" , SPFileTypes.Video },
            { "video/vnd.dlna.mpeg-tts" , SPFileTypes.Video },
            { "video/x-dv" , SPFileTypes.Video },
            { "video/x-flv" , SPFileTypes.Video },
            { "video/x-ivf" , SPFileTypes.Video },
            { "video/x-la-asf" , SPFileTypes.Video },
            { "video/x-m4v" , SPFileTypes.Video },
            { "video/x-ms-asf" , SPFileTypes.Video },
            { "video/x-msvideo" , SPFileTypes.Video },
            { "video/x-ms-wm" , SPFileTypes.Video },
            { "video/x-ms-wmp" , SPFileTypes.Video },
            { "video/x-ms-wmv" , SPFileTypes.Video },
            { "video/x-ms-wmx" , SPFileTypes.Video },
            { "video/x-ms-wvx" , SPFileTypes.Video },
            { "video/x-sgi-movie" , SPFileTypes.Video },


        };


    }


}
