using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections
{
    /// <summary>
    /// Where an item sits: its drive, parent id and path, and site.
    /// </summary>
    public class ItemReference
    {
        public string driveId { get; set; }
        public string id { get; set; }
        public string path { get; set; }
        public string siteId { get; set; }
        public static System.Action<IComponentMapper<ItemReference>> GetComponentMapAction(string prefix = "ItemReference")
        {
            return y =>
            {
                y.Property(x => x.driveId, x => { x.Column(StringUtil.CamelCaseToUnderscroreCase(prefix + StringUtil.FirstCharToUpper("driveId"))); x.Length(4001); });
                y.Property(x => x.id, x => { x.Column(StringUtil.CamelCaseToUnderscroreCase(prefix + StringUtil.FirstCharToUpper("id"))); x.Length(4001); });
                y.Property(x => x.path, x => { x.Column(StringUtil.CamelCaseToUnderscroreCase(prefix + StringUtil.FirstCharToUpper("path"))); x.Length(4001); });
                y.Property(x => x.siteId, x => { x.Column(StringUtil.CamelCaseToUnderscroreCase(prefix + StringUtil.FirstCharToUpper("siteId"))); x.Length(4001); });
            };
        }
    }
    /// <summary>
    /// The link of a sharing-link permission.
    /// </summary>
    public class SharingLink
    {
        public string Scope { get; set; }
        public string Type { get; set; }
        public string WebUrl { get; set; }
        public bool PreventsDownload { get; set; }
        public static System.Action<IComponentMapper<SharingLink>> GetComponentMapAction(string prefix = "SharingLink")
        {
            return y =>
            {
                y.Property(x => x.Scope, x => { x.Column(StringUtil.CamelCaseToUnderscroreCase(prefix + "Scope")); x.Length(4001); });
                y.Property(x => x.Type, x => { x.Column(StringUtil.CamelCaseToUnderscroreCase(prefix + "Type")); x.Length(4001); });
                y.Property(x => x.WebUrl, x => { x.Column(StringUtil.CamelCaseToUnderscroreCase(prefix + "WebUrl")); x.Length(4001); });
                y.Property(x => x.PreventsDownload, x => { x.Column(StringUtil.CamelCaseToUnderscroreCase(prefix + "PreventsDownload")); });
            };
        }
    }
    /// <summary>
    /// The invitation of a permission granted by invite.
    /// </summary>
    public class SharingInvitation
    {
        public string email { get; set; }
        public bool signInRequired { get; set; }
        public static System.Action<IComponentMapper<SharingInvitation>> GetComponentMapAction(string prefix = "SharingInvitation")
        {
            return y =>
            {
                y.Property(x => x.email, x => { x.Column(StringUtil.CamelCaseToUnderscroreCase(prefix + StringUtil.FirstCharToUpper("email"))); x.Length(4001); });
                y.Property(x => x.signInRequired, x => { x.Column(StringUtil.CamelCaseToUnderscroreCase(prefix + StringUtil.FirstCharToUpper("signInRequired"))); });
            };
        }
    }
    public class Shared
    {
        public string scope { get; set; }
        public static System.Action<IComponentMapper<Shared>> GetComponentMapAction(string prefix = "Shared")
        {
            return y =>
            {
                y.Property(x => x.scope, x => { x.Column(StringUtil.CamelCaseToUnderscroreCase(prefix + StringUtil.FirstCharToUpper("scope"))); x.Length(4001); });
            };
        }
    }
    /// <summary>
    /// Present when the item was found to contain malware; only its presence is read.
    /// </summary>
    public class Malware
    {
        public string description { get; set; }
    }
    /// <summary>
    /// The facets below are read only for their presence.
    /// </summary>
    public class RemoteItem
    {
    }
    public class SearchResult
    {
    }
    public class SpecialFolder
    {
    }
    public class Video
    {
    }
}
