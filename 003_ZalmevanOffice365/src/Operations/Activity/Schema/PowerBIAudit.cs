using System;
using System.Collections.Generic;

using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;

// <summary>
// According to the https://powerbi.microsoft.com/en-us/documentation/powerbi-admin-audit-log-operations/#information, PowerBI audit activities around 270+ but still haven't seen
// any activities that are having all the common fields + Category and Workspace fields. So at schema level, extend from 
// this class and provide the fields which are applicable. Use PowerBIAllAudit map class to generalize mapping from this schema
// Use this Operations view to generate the Power View with all the properties that are available from PowerBI API in Elastic stack, 
// by this way for further customization (to include ID properties, etc.), we need to extend all the schemas with ID fields and provide the data
// </summary>
namespace Zalmevan.Office365.Operations.Activity.Schema
{
    /// <summary>
    /// Business-analytics audit event. Each operation fills only the fields that apply to it. List
    /// and dictionary fields are turned into JSON text in the T_ fields by Transform before the
    /// record is stored.
    /// </summary>
    public class PowerBIAudit : AuditRecord
    {
        
        public virtual string UserAgent { get; set; }
        /// <summary>
        /// Operation name that this event refers
        /// </summary>
        public virtual string Activity { get; set; }

        /// <summary>
        /// Refering item name in the occurred event 
        /// </summary>
        public virtual string ItemName { get; set; }

        /// <summary>
        /// Refering Workspace name in the occurred event (Which is created recently for this event)
        /// </summary>
        public virtual string WorkSpaceName { get; set; }

        /// <summary>
        /// Refering dataset name in the occurred event
        /// </summary>
        public virtual string DatasetName { get; set; }

        /// <summary>
        /// Refering report name in the occurred event
        /// </summary>
        public virtual string ReportName { get; set; }

        /// <summary>
        /// Refering dashboard name in the occurred event
        /// </summary>
        public virtual string DashboardName { get; set; }

        /// <summary>
        /// DataConnectionMode of the report
        /// </summary>
        public virtual string DataConnectivityMode { get; set; }

        /// <summary>
        /// Member information list
        /// </summary>
        public virtual List<Object> MembershipInformation { get; set; }

        /// <summary>
        /// Transformed MemberInformation list
        /// </summary>
        public virtual string T_MembershipInformation { get; set; }

        /// <summary>
        /// OrgAppPermission
        /// </summary>
        public virtual string OrgAppPermission { get; set; }

        /// <summary>
        /// Workspace ID
        /// </summary>
        public virtual string WorkspaceId { get; set; }

        /// <summary>
        /// Dataset ID
        /// </summary>
        public virtual string DatasetId { get; set; }

        /// <summary>
        /// Report ID
        /// </summary>
        public virtual string ReportId { get; set; }

        /// <summary>
        /// Dashboard ID
        /// </summary>
        public virtual string DashboardId { get; set; }

        /// <summary>
        /// Datasets list
        /// </summary>
        public virtual List<Object> Datasets { get; set; }

        /// <summary>
        /// Transformed Datasets list
        /// </summary>
        public virtual string T_Datasets { get; set; }

        /// <summary>
        /// Sharing Information
        /// </summary>
        public virtual List<Object> SharingInformation { get; set; }

        /// <summary>
        /// Transformed Sharing Information
        /// </summary>
        public virtual string T_SharingInformation { get; set; }

        /// <summary>
        /// Schedules dictionary
        /// </summary>
        public virtual Dictionary<string, object> Schedules { get; set; }

        /// <summary>
        /// Transformed schedules information
        /// </summary>
        public virtual string T_Schedules { get; set; }

        /// <summary>
        /// Updated Name
        /// </summary>
        public virtual string UpdatedName { get; set; }

        /// <summary>
        /// Updated Description
        /// </summary>
        public virtual string UpdatedDescription { get; set; }

        /// <summary>
        /// Applicable to CreatedCompanyBrandingV2
        /// </summary>
        public virtual bool IsSuccess { get; set; }

        /// <summary>
        /// Applicable to CreatedCompanyBrandingV2, UpdatedCompanyBrandingV2
        /// </summary>
        public virtual Guid RequestId { get; set; }

        /// <summary>
        /// Applicable to CreatedCompanyBrandingV2, UpdatedCompanyBrandingV2
        /// </summary>
        public virtual Guid ActivityId { get; set; }

        /// <summary>
        /// Dataflow name
        /// </summary>
        public virtual string DataflowName { get; set; }

        /// <summary>
        /// Dataflow type
        /// </summary>
        public virtual string DataflowType { get; set; }

        /// <summary>
        /// Dataflow ID
        /// </summary>
        public virtual Guid DataflowId { get; set; }

        /// <summary>
        /// Consumption method
        /// </summary>
        public virtual string ConsumptionMethod { get; set; }

        /// <summary>
        /// Set only by the events that carry it and null otherwise, like the other optional strings
        /// here.
        /// </summary>
        public virtual string DistributionMethod { get; set; }

        /// <summary>
        /// ReportType (Applicable to PublishedReportEmbedInfoV2)
        /// </summary>
        public virtual string ReportType { get; set; }

        /// <summary>
        /// App template's PBIX object ID (Applicable to SavedTemplateApp, UpdatedTemplateApp)
        /// </summary>
        public virtual Guid TemplateAppObjectId { get; set; }

        /// <summary>
        /// Template package name (Applicable to SavedTemplateApp, UpdatedTemplateApp)
        /// </summary>
        public virtual string TemplatePackageName { get; set; }

        /// <summary>
        /// App version number (Applicable to SavedTemplateApp, UpdatedTemplateApp)
        /// </summary>
        public virtual Int32 TemplateAppVersion { get; set; }

        /// <summary>
        /// App's tenant object ID (Applicable to SavedTemplateApp, UpdatedTemplateApp)
        /// </summary>
        public virtual Guid TemplateAppOwnerTenantObjectId { get; set; }

        /// <summary>
        /// App's folder object ID (Applicable to SavedTemplateApp, UpdatedTemplateApp)
        /// </summary>
        public virtual Guid TemplateAppFolderObjectId { get; set; }

        /// <summary>
        /// Applicable to UpdatedTemplateApp
        /// </summary>
        public virtual bool IsUpdateAppActivity { get; set; }

        /// <summary>
        /// App name (Appicable to UpdatedTemplateApp)
        /// </summary>
        public virtual string AppName { get; set; }

        /// <summary>
        /// Report ID inside the App (Appicable to ViewedTemplateApp)
        /// </summary>
        public virtual Guid AppReportId { get; set; }

        /// <summary>
        /// Refresh type
        /// </summary>
        public virtual string RefreshType { get; set; }

        /// <summary>
        /// Name of the artifact used (mainly dataset, workbook/workspace that holds artifact)
        /// </summary>
        public virtual string ArtifactName { get; set; }

        /// <summary>
        /// ID of the artifact used
        /// </summary>
        public virtual Guid ArtifactId { get; set; }

        /// <summary>
        /// Applicable to AddedCustomVisualAzureResourceToken
        /// </summary>
        public virtual string CustomVisualAccessTokenResourceId { get; set; }

        /// <summary>
        /// Applicable to AddedCustomVisualAzureResourceToken
        /// </summary>
        public virtual string CustomVisualAccessTokenSiteUri { get; set; }

        /// <summary>
        /// Applicable to AuditedArtifactInformationRequestEvent (converted List<Object>)
        /// </summary>
        public virtual string AuditedArtifactInformation { get; set; }

        /// <summary>
        /// Applicable to UserInvolvedInSensitivityLabelEvent (converted List<Object>)
        /// </summary>
        public virtual string MentionedUsersInformation { get; set; }


        /// <summary>
        /// Applicable to CreateCapacity Operation
        /// </summary>
        public virtual string CapacityName { get; set; }

        /// <summary>
        /// Applicable to CreateCapacity Operation
        /// </summary>
        public virtual string CapacityUsers { get; set; }

        /// <summary>
        /// Applicable to CreateCapacity Operation
        /// </summary>
        public virtual string CapacityState { get; set; }

        /// <summary>
        /// Applicable to CreateCapacity Operation
        /// </summary>
        public virtual Guid CapacityId { get; set; }

        /// <summary>
        /// Applicable to RefreshSchedule Operation
        /// </summary>
        public virtual string ArtifactKind { get; set; }

        /// <summary>
        /// Applicable to RefreshSchedule Operation
        /// </summary>
        public virtual DateTime LastRefreshTime { get; set; }

        /// <summary>
        /// ItemId (Feed)
        /// </summary>
        public virtual Guid ItemId { get; set; }


        /// <summary>
        /// Applicable to HybridDataRefreshEnforcementPolicySet
        /// </summary>
        public virtual string RefreshEnforcementPolicy { get; set; }

        /// <summary>
        /// Applicable to UpdateDatasetDatasourceValidationResult
        /// </summary>
        public virtual string BillingType { get; set; }

        /// <summary>
        /// The pattern check rejects null and other types before the cast, so the null-conditional
        /// on temp can never change the result. Identity is TenantId together with Id.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is PowerBIAudit)
            {
                var temp = (PowerBIAudit)obj;
                if (temp?.TenantId == this.TenantId && this.Id == temp.Id)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Joins the same fields that Equals uses, so equal records hash alike. For example, tenant
        /// 7 with id g gives the text "7|g".
        /// </summary>
        public override int GetHashCode()
        {
            return string.Join("|", new List<object>
            {
                this.TenantId,
                this.Id
            }).GetHashCode();
        }

        /// <summary>
        /// Converts the collection fields into JSON text for storage. Any exception is logged and
        /// swallowed, so the caller never sees a failure. The record may then be left half
        /// transformed.
        /// </summary>
        public override void Transform()
        {
            try
            {
                // A null list leaves its T_ field null rather than the JSON text "null". The raw
                // lists are kept after conversion.
                T_MembershipInformation = MembershipInformation?.ToJsonString();
                T_Datasets = Datasets?.ToJsonString();
                T_SharingInformation = SharingInformation?.ToJsonString();
                T_Schedules = Schedules?.ToJsonString();
                // Only Schedules is cleared once it has been copied. After this point T_Schedules
                // is the sole holder of the schedule data.
                Schedules = null;
                // The base transform runs last. If any of the serializations above throws, the
                // base transform is skipped.
                base.Transform();
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }
    }
}
