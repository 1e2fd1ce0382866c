/*
 * Models a drive item together with its file, folder, root and parent facet objects and its size
 * and timestamps; ItemGuid is computed from CTag through SPOFileUploadStatusInfo.GetGuidFromTag.
 */
using System;
using Newtonsoft.Json;

using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.Mgmt.ManagementObjects
{
    // https://github.com/OneDrive/onedrive-api-docs/blob/master/resources/driveItem.md
    public class SiteItem
    {
        /// <summary>
        /// Both DateTime fields are skipped by JSON handling, so after deserializing they keep
        /// DateTime.MinValue until set in code.
        /// </summary>
        [JsonIgnore]
        public DateTime CreatedDateTime { get; set; }
        public string Id { get; set; }
        [JsonIgnore]
        public DateTime LastModifiedDateTime { get; set; }
        public string Name { get; set; }
        public string WebUrl { get; set; }
        public string CTag { get; set; }
        public string ETag { get; set; }
        /// <summary>
        /// DefaultValueHandling.Ignore leaves ItemGuid out of output whenever CTag yields
        /// Guid.Empty, and the empty setter discards incoming values.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public Guid ItemGuid { get { return SPOFileUploadStatusInfo.GetGuidFromTag(CTag); } set { } }
        public long Size { get; set; }
        public FileSystemInfo FileSystemInfo { get; set; }
        public File File { get; set; }
        public Folder Folder { get; set; }
        public ParentReference ParentReference { get; set; }
        public Root Root { get; set; }
    }
} 
