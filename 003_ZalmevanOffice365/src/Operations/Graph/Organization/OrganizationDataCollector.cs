/*
 * Copies a tenant's company-branding localizations from Microsoft Graph into fresh partitions and
 * reads the stored branding back for display. Collect builds an instance bound to one tenant id,
 * and both instance methods use that tenantId field. CollectOrganizatiionInfo creates new
 * partitions, fetches the localization list, calls CollectLogo once per image of each
 * localization, inserts each record, and only then drops the old partitions. getBrandingData
 * stands apart from that flow: it queries the current CompanyBranding and TenantDetail partitions.
 * CollectOrganizatiionInfo, CollectLogo and getBrandingData log and swallow exceptions.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Common.Extensions;

using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.Persistence;
using Newtonsoft.Json;
using System.Linq;
using NHibernate.Criterion;

using Zalmevan.ProductCore.Essentials.Caching;

using Zalmevan.Office365.Operations.Auth;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.Office365.Operations.Reporting;
using Zalmevan.Office365.Util;





namespace Zalmevan.Office365.Operations.Graph.Organization
{
    public class OrganizationDataCollector
    {
        
        private int tenantId;
        public OrganizationDataCollector(int tenantId)
        {
            this.tenantId=tenantId;
        }

        public static void Collect(int TenantId)
        {
            OrganizationDataCollector instance = new OrganizationDataCollector(TenantId);
            instance.CollectOrganizatiionInfo();
        }

         private void CollectOrganizatiionInfo()
        {
            Log.Info($"T:{tenantId} Starting Organization Data collection...");
            try
            {
                // A null endpoint becomes an empty string, so the URL then starts directly with
                // '/' and the tenant GUID.
                string endpoint = MicrosoftEndpointUtil.GetOrganizationEndpoint(tenantId)??"";
                // The new partitions are created before any record is inserted, and the old ones
                // are removed only after the loop.
                MultiTenantTableManager.CreateNewPartition<OrganizationInfo>(tenantId);
                MultiTenantTableManager.CreateNewPartition<CompanyBranding>(tenantId);
                GraphResponse<CompanyBranding> graphResponse = null;
                string tenantGuid=ScopeInfoCache<TenantInfo>.GetScopeGuid(tenantId).ToString();
                string url = endpoint + "/" + tenantGuid + "/branding/localizations";                

                Dictionary<string, string> headers = new Dictionary<string, string>()
                        {
                            { "Authorization", "Bearer " + AzureAppInfo.GetTokenForAzureSync(tenantId, MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(tenantId)) }
                        };

               
                graphResponse = GraphClient.GetWithRetry<CompanyBranding>(tenantId, url, null, headers, true, true, 5, false, 0, ServiceApplicationName.ZalmeVanServiceApplication);
                // A null response or a null value list inserts nothing, but the old partitions are
                // still deleted below.
                if (graphResponse != null && graphResponse.value != null)
                {
                    foreach (CompanyBranding company in graphResponse.value)
                    {
                        company.TenantId = tenantId;
                        company.Transform();
                        // Each image URL extends the localization URL with the record id and an
                        // image name: id '0' gives '.../branding/localizations/0/backgroundImage'.
                        // A failed fetch leaves that field null, and the record is still inserted.
                        var path=url+ "/"+ company.id +"/backgroundImage";
                        company.backgroundImage=CollectLogo(path);
                        path=url+ "/"+ company.id +"/squareLogo";
                        company.squareLogo=CollectLogo(path);
                        path= url+ "/"+ company.id +"/bannerLogo";
                        company.bannerLogo=CollectLogo(path);
                        path= url+ "/"+ company.id +"/headerLogo";
                        company.headerLogo=CollectLogo(path);

                        DBService.InsertPartitionRecord(company);
                    }
                }
               

                
                // This is reached only if nothing above threw. Any exception jumps to the catch
                // and leaves the old partitions in place beside the new ones.
                MultiTenantTableManager.DeleteOldPartition<OrganizationInfo>(tenantId);
                MultiTenantTableManager.DeleteOldPartition<CompanyBranding>(tenantId);
            }
            catch (Exception ex)
            {
                Log.Exception(ex, null, true);
            }
        }
		 /// <summary>
		 /// Fetches one image resource with a freshly requested bearer token per call and returns
		 /// the response's data member. Any exception is logged and turns into a null result,
		 /// including the one thrown when a null response is dereferenced at graph.data.
		 /// </summary>
		 private string CollectLogo(string Url)
        {
           string result = null;
            try
            {
                Dictionary<string, string> headers = new Dictionary<string, string>()
                        {
                            { "Authorization", "Bearer " + AzureAppInfo.GetTokenForAzureSync(tenantId, MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(tenantId)) }
                        };

               
                 GraphResponse<object> graph = GraphClient.GetWithRetry<object>(tenantId, Url, null, headers, true, false, 5, false, 0, ServiceApplicationName.ZalmeVanServiceApplication);
                 
                result=graph.data;
                return result; 
            }
            catch (Exception ex)
            {
                Log.Exception(ex, null, true);
                return null;
            }
        }
			
		/// <summary>
		/// Returns a Dictionary&lt;string, string&gt; typed as object, or null if anything throws.
		/// A key is filled only when its query finds a row, so with no stored data the result is an
		/// empty dictionary.
		/// </summary>
		public static object getBrandingData(int tenantId)
		{
		    try{
			using (var session = DBService.GetSession())
            {

					
					var data = new Dictionary<string, string>();
					var crit = session.CreateCriteria<CompanyBranding>();
					// Only the localization with id '0' for this tenant is read, within the
					// partition returned by GetUpdatedPartitionId.
					crit.Add(Restrictions.And(
						  Restrictions.Eq("id", "0"),
						  Restrictions.Eq("TenantId",tenantId)));
					crit.Add(Restrictions.Eq("partitionId",PartitionRecordManager.GetUpdatedPartitionId<CompanyBranding>()));
					
					ProjectionList proj = Projections.ProjectionList();
					proj.Add(Projections.Property("bannerLogo"));
					proj.Add(Projections.Property("backgroundImage"));
					proj.Add(Projections.Property("squareLogo"));
					proj.Add(Projections.Property("headerLogo"));

					crit.SetProjection(proj);
					var result1 = crit.List<object>(); 
					
					if (result1 != null && result1.Count > 0)
				    {
						// A multi-property projection yields one object[] per row, in the order
						// the properties were added. The keys array must therefore keep the same
						// order as the four Projections.Property calls above.
						object[] first = (object[])result1.First();
						string[] keys = new string[] { "bannerLogo", "backgroundImage", "squareLogo","headerLogo" };
						for (int i = 0; i < keys.Length; i++)
						{
							// Non-empty values get a PNG data-URL prefix, so a stored 'abc'
							// becomes 'data:image/png;base64,abc'; null or empty values become ''.
							data[keys[i]] =
							(string.IsNullOrEmpty(first[i]?.ToString()) ? "" : "data:image/png;base64,"+first[i]?.ToString());
						}
						
						
				    }
					var critDisplayName = session.CreateCriteria<Operations.Reporter.Azure.DirectoryObject.TenantDetail>();
					critDisplayName.Add(Restrictions.Eq("tenantId", tenantId));
					critDisplayName.Add(Restrictions.Eq("partitionId",PartitionRecordManager.GetUpdatedPartitionId<Operations.Reporter.Azure.DirectoryObject.TenantDetail>()));
					ProjectionList displayNameProj = Projections.ProjectionList();
					displayNameProj.Add(Projections.Property("displayName"));
					displayNameProj.Add(Projections.Property("technicalNotificationMails"));
					critDisplayName.SetProjection(displayNameProj);
					var result2 = critDisplayName.List<object>(); 
					if (result2 != null && result2.Count > 0)
				    {
						// Index 0 is displayName and index 1 is technicalNotificationMails,
						// matching the projection order; a null column is stored as null.
						object[] obj=(object[])result2.First();
						data["displayName"]=obj[0]?.ToString();
						data["technicalNotificationMails"]=obj[1]?.ToString();
				    }
					return data;
			}
			
		}
		catch (Exception ex)
            {
                Log.Exception(ex, null, true);
                return null;
            }
			
		
			}
			
		
			
			

    }
}
