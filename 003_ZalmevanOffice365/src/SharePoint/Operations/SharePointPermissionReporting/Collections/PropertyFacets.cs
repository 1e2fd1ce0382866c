/*
 * Plain classes that hold the nested facet objects of a deserialized item, with property names
 * that Json.NET matches to the JSON keys. Several of them also expose a static
 * GetComponentMapAction returning an NHibernate component-mapping lambda, so an owning entity's
 * map can store that facet inline in its own table. Each such lambda builds column names by
 * appending a member name to a caller-supplied prefix and passing the result through
 * CamelCaseToUnderscroreCase, so the prefix keeps columns of different components apart. Classes
 * without that method carry data but are not mapped by this file.
 */
using System.Linq.Expressions;
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using Newtonsoft.Json;
using System;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections
{
    /// <summary>
    /// Neither Bundle nor Album has a mapping method; Album nests inside Bundle as its album
    /// member.
    /// </summary>
    public class Bundle
    {
        public int childCount { get; set; }
        public Album album { get; set; }
    }
    public class Album
    {
        public string converImageItemId { get; set; }
    }
    public class GeoCoordinates
    {
        public double altitude { get; set; }
        public double latitude { get; set; }
        public double longitude { get; set; }
    }
    public class Identity
    {
        public string displayName { get; set; }
        public string id { get; set; }
        public string thumbnails { get; set; }
        public string email { get; set; }
		public string loginName { get; set; }
        /// <summary>
        /// Each column name is the prefix plus the member name with its first letter raised, then
        /// converted by CamelCaseToUnderscroreCase; thumbnails has no entry, so this mapping does
        /// not persist it.
        /// </summary>
        public static System.Action<IComponentMapper<Identity>> GetComponentMapAction(string prefix = "Identity")
        {
            return y =>
            {
                y.Property(x => x.displayName, x => { x.Column(StringUtil.CamelCaseToUnderscroreCase(prefix + StringUtil.FirstCharToUpper("displayName"))); x.Length(4001); });
                y.Property(x => x.email, x => { x.Column(StringUtil.CamelCaseToUnderscroreCase(prefix + StringUtil.FirstCharToUpper("email"))); x.Length(4001); });
                y.Property(x => x.loginName, x => { x.Column(StringUtil.CamelCaseToUnderscroreCase(prefix + StringUtil.FirstCharToUpper("loginName"))); x.Length(4001); });
                y.Property(x => x.id, x => { x.Column(StringUtil.CamelCaseToUnderscroreCase(prefix + StringUtil.FirstCharToUpper("id"))); x.Length(4001); });
            };
        }
    }
    /// <summary>
    /// Sizes are held as long; with no GetComponentMapAction, a Quota is not stored by any mapping
    /// in this file.
    /// </summary>
    public class Quota
    {
        public long deleted { get; set; }
        public long remaining { get; set; }
        public string state { get; set; }
        public StoragePlanInformation storagePlanInformation { get; set; }
        public long total { get; set; }
        public long used { get; set; }
    }
    public class StoragePlanInformation
    {
        public bool UpgradeAvailable { get; set; }
    }
    public class SharepointIds
    {
        public string listId { get; set; }
        public string listItemId { get; set; }
        public string listItemUniqueId { get; set; }
        public virtual Guid siteId { get; set; }
        public string siteUrl { get; set; }
        public string tenantId { get; set; }
        public Guid webId { get; set; }
        /// <summary>
        /// String members get Length(4001); the two Guid members, siteId and webId, get only a
        /// column name.
        /// </summary>
        public static System.Action<IComponentMapper<SharepointIds>> GetComponentMapAction(string prefix = "SharepointIds")
        {
            return y =>
            {
                y.Property(x => x.listId, x => { x.Column(StringUtil.CamelCaseToUnderscroreCase(prefix + StringUtil.FirstCharToUpper("listId"))); x.Length(4001); });
                y.Property(x => x.listItemId, x => { x.Column(StringUtil.CamelCaseToUnderscroreCase(prefix + StringUtil.FirstCharToUpper("listItemId"))); x.Length(4001); });
                y.Property(x => x.listItemUniqueId, x => { x.Column(StringUtil.CamelCaseToUnderscroreCase(prefix + StringUtil.FirstCharToUpper("listItemUniqueId"))); x.Length(4001); });
                y.Property(x => x.siteId, x => { x.Column(StringUtil.CamelCaseToUnderscroreCase(prefix + StringUtil.FirstCharToUpper("siteId"))); });
                y.Property(x => x.siteUrl, x => { x.Column(StringUtil.CamelCaseToUnderscroreCase(prefix + StringUtil.FirstCharToUpper("siteUrl"))); x.Length(4001); });
                y.Property(x => x.tenantId, x => { x.Column(StringUtil.CamelCaseToUnderscroreCase(prefix + StringUtil.FirstCharToUpper("tenantId"))); x.Length(4001); });
                y.Property(x => x.webId, x => { x.Column(StringUtil.CamelCaseToUnderscroreCase(prefix + StringUtil.FirstCharToUpper("webId"))); });
            };
        }
    }
    public class Deleted
    {
        public string state { get; set; }
        /// <summary>
        /// Produces a single column, named from the prefix and state.
        /// </summary>
        public static System.Action<IComponentMapper<Deleted>> GetComponentMapAction(string prefix = "Deleted")
        {
            return y =>
            {
                y.Property(x => x.state, x => x.Column(StringUtil.CamelCaseToUnderscroreCase(prefix + StringUtil.FirstCharToUpper("state"))));
            };
        }
    }
    /// <summary>
    /// Declares no members, so an instance carries no data.
    /// </summary>
    public class SystemClass
    {
    }
    public class Audio
    {
        public string album { get; set; }
        public string albumArtist { get; set; }
        public string artist { get; set; }
        /// <summary>
        /// These numeric and bool members are non-nullable, so a key absent from the JSON leaves 0
        /// or false, which cannot be told apart from a real zero.
        /// </summary>
        public int bitrate { get; set; }
        public string composers { get; set; }
        public string copyright { get; set; }
        public int disc { get; set; }
        public int discCount { get; set; }
        public int duration { get; set; }
        public string genre { get; set; }
        public bool hasDrm { get; set; }
        public bool isVariableBitrate { get; set; }
        public string title { get; set; }
        public int track { get; set; }
        public int trackCount { get; set; }
        public int year { get; set; }
    }
    public class Content
    {
        /// <summary>
        /// The JSON key contains an @ and a dot, which a C# identifier cannot, so the attribute
        /// binds it to OdataType.
        /// </summary>
        [JsonProperty("@odata.type")]
        public string OdataType { get; set; }
    }
    public class Hashes
    {
        public string crc32Hash { get; set; }
        public string sha1Hash { get; set; }
        public string sha256Hash { get; set; }
        public string quickXorHash { get; set; }
        /// <summary>
        /// None of these columns sets a length, so the mapping's default string length applies to
        /// all four hashes.
        /// </summary>
        public static System.Action<IComponentMapper<Hashes>> GetComponentMapAction(string prefix = "Hashes")
        {
            return y =>
            {
                y.Property(x => x.crc32Hash, x => { x.Column(StringUtil.CamelCaseToUnderscroreCase(prefix + StringUtil.FirstCharToUpper("crc32Hash"))); });
                y.Property(x => x.sha1Hash, x => { x.Column(StringUtil.CamelCaseToUnderscroreCase(prefix + StringUtil.FirstCharToUpper("sha1Hash"))); });
                y.Property(x => x.sha256Hash, x => { x.Column(StringUtil.CamelCaseToUnderscroreCase(prefix + StringUtil.FirstCharToUpper("sha256Hash"))); });
                y.Property(x => x.quickXorHash, x => { x.Column(StringUtil.CamelCaseToUnderscroreCase(prefix + StringUtil.FirstCharToUpper("quickXorHash"))); });
            };
        }
    }
    public class File
    {
        public Hashes hashes { get; set; }
        public string mimeType { get; set; }
        /// <summary>
        /// Only mimeType is mapped; the hashes member is not part of this component, so storing
        /// hashes needs the owner to map them separately, for example with
        /// Hashes.GetComponentMapAction.
        /// </summary>
        public static System.Action<IComponentMapper<File>> GetComponentMapAction(string prefix = "File")
        {
            return y =>
            {
                y.Property(x => x.mimeType, x => { x.Column(StringUtil.CamelCaseToUnderscroreCase(prefix + StringUtil.FirstCharToUpper("mimeType"))); });
            };
        }
    }
    public class FileSystemInfo
    {
        /// <summary>
        /// DateTime is non-nullable, so a timestamp missing from the JSON becomes DateTime.MinValue
        /// rather than null.
        /// </summary>
        public DateTime createdDateTime { get; set; }
        public DateTime lastAccessedDateTime { get; set; }
        public DateTime lastModifiedDateTime { get; set; }
        /// <summary>
        /// Unlike the other mappers with a default, this prefix starts lowercase and the suffixes
        /// are literal capitalized strings rather than FirstCharToUpper results; with the default
        /// prefix, createdDateTime's name before conversion is "fileSystemInfoCreatedDateTime".
        /// </summary>
        public static System.Action<IComponentMapper<FileSystemInfo>> GetComponentMapAction(string prefix = "fileSystemInfo")
        {
            return y =>
            {
                y.Property(x => x.createdDateTime, x => { x.Column(StringUtil.CamelCaseToUnderscroreCase(prefix + "CreatedDateTime")); });
                y.Property(x => x.lastAccessedDateTime, x => { x.Column(StringUtil.CamelCaseToUnderscroreCase(prefix + "LastAccessedDateTime")); });
                y.Property(x => x.lastModifiedDateTime, x => { x.Column(StringUtil.CamelCaseToUnderscroreCase(prefix + "LastModifiedDateTime")); });
            };
        }
    }
    /// <summary>
    /// Mapped nowhere in this file; it appears only as Folder.view, which Folder's mapping skips.
    /// </summary>
    public class View
    {
        public string sortBy { get; set; }
        public string sortOrder { get; set; }
        public string viewType { get; set; }
    }
    public class Folder
    {
        public int childCount { get; set; }
        public View view { get; set; }
        /// <summary>
        /// prefix has no default, so each caller must supply one; only childCount is mapped, and
        /// view is not stored.
        /// </summary>
        public static System.Action<IComponentMapper<Folder>> GetComponentMapAction(string prefix)
        {
            return y =>
            {
                y.Property(x => x.childCount, x => { x.Column(StringUtil.CamelCaseToUnderscroreCase(prefix + StringUtil.FirstCharToUpper("childCount"))); });
            };
        }
    }
    public class Image
    {
        public int width { get; set; }
        public int height { get; set; }
    }
    public class Location
    {
        public double altitude { get; set; }
        public double latitude { get; set; }
        public double longitude { get; set; }
    }
    public class Package
    {
        public string type { get; set; }
    }
    public class PendingContentUpdate
    {
        public string queuedDateTime { get; set; }
    }
    public class PendingOperations
    {
        public PendingContentUpdate pendingContentUpdate { get; set; }
    }
    public class Photo
    {
        public string cameraMake { get; set; }
        public string cameraModel { get; set; }
        public double exposureDenominator { get; set; }
        public double exposureNumerator { get; set; }
        public double fNumber { get; set; }
        public double focalLength { get; set; }
        public int iso { get; set; }
        public int orientation { get; set; }
        public string takenDateTime { get; set; }
    }
    public class Publication
    {
        public string level { get; set; }
        public string versionId { get; set; }
    }
}
