/*
 * Holds one tenant's SharePoint sync position: a continuation index, completion flags per site
 * collection and the DataUpdater in use; the constructor sets only TenantId.
 */
using Zalmevan.Office365.SharePoint.PersistentObjects;
using System.Collections.Generic;

namespace Zalmevan.Office365.SharePoint.Operations.Reporting
{
	public class SharePointSyncProgressInfo
	{
		public int TenantId { get; set; }

		public string NextStartIndexFromSharePoint { get; set; }

		public Dictionary<string, bool> SiteCollectionCompletionStatus { get; set; }

		public DataUpdater DataUpdater { get; set; }
		public SharePointSyncProgressInfo(int tenantId)
		{
			TenantId = tenantId;
		}
	}
}
