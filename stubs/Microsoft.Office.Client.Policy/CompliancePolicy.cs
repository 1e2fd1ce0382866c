// Stands in for Microsoft.Office.Client.Policy (SharePoint Online CSOM compliance policy: retention labels published to
// sites, Microsoft.SharePoint.Client.CompliancePolicy), which is not served. Only the members the callers use; the
// labels are kept per tenant, with the sites of the stand-in (FarmState.cs).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Client;

namespace Microsoft.SharePoint.Client.CompliancePolicy
{
    public class ComplianceTag
    {
        public Guid TagId { get; set; }
        public string TagName { get; set; }
        public bool IsRecordLabel { get; set; }
        public int TagDuration { get; set; }
        public string TagRetentionBasedOn { get; set; }

        public override bool Equals(object obj) => obj is ComplianceTag other && other.TagId == TagId;

        public override int GetHashCode() => TagId.GetHashCode();
    }

    public static class SPPolicyStoreProxy
    {
        /// <summary>Retention labels published in each tenant.</summary>
        internal static readonly ConcurrentDictionary<string, List<ComplianceTag>> published = new ConcurrentDictionary<string, List<ComplianceTag>>();

        internal static void Publish(string tenantName, ComplianceTag tag) => published.GetOrAdd(tenantName, _ => new List<ComplianceTag>()).Add(tag);

        /// <summary>The labels that can be applied in the site; the list is filled when the context executes.</summary>
        public static IList<ComplianceTag> GetAvailableTagsForSite(ClientRuntimeContext context, string siteUrl)
        {
            var tags = new List<ComplianceTag>();
            context.Enqueue(() =>
            {
                if (SharePointOnlineFarm.FindSite(siteUrl) == null)
                    throw new ServerException($"Cannot get site {siteUrl}.", -2147024894);
                if (published.TryGetValue(SharePointOnlineFarm.TenantName(siteUrl), out var list))
                    tags.AddRange(list.ToList());
            });
            return tags;
        }
    }
}
