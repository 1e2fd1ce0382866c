/*
 * Flattens one SharePoint or OneDrive data-loss-prevention event into a single audit row. The DLP
 * constructor copies the SharePoint metadata, serializes nested parts to JSON, and walks every
 * rule of every policy. Rule ids, names and severities accumulate across rules and action flags OR
 * together, while the other rule fields are overwritten so the last rule's values remain. Unlike
 * the Exchange record, the list properties get their T_ forms here, and Transform only copies From
 * into T_From. The constructor ends by deriving UndoReason from the exception JSON and siteType
 * from the site collection URL.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Office365.MicrosoftTeam.Extensions;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using static Zalmevan.Office365.Operations.Activity.Schema.DLP.PolicyDetail;
using static Zalmevan.Office365.Operations.Activity.Schema.DLP.PolicyDetail.Rule;
using static Zalmevan.Office365.Operations.Activity.Schema.DLP.PolicyDetail.Rule.CondiditonsMatch;

namespace Zalmevan.Office365.Operations.Activity.Schema
{
    public class ComplianceDLPSharePoint : AuditRecord
    {
        /// <summary>
        /// Stays 0 unless SiteCollectionUrl is non-empty; it is set by the URL check at the end of
        /// the DLP constructor.
        /// </summary>
        public virtual int siteType { get; set; }

        public virtual string From { get; set; }

        // JSON Transform
        public virtual string T_From { get; set; }

        // SharePointMetaData of DLP
        public virtual DateTime itemCreationTime { get; set; }

        public virtual Guid SiteCollectionGuid { get; set; }

        public virtual string SiteCollectionUrl { get; set; }
        
        public virtual string FileName { get; set; }

        public virtual string FileOwner { get; set; }

        public virtual string FilePathUrl { get; set; }

        public virtual string DocumentLastModifier { get; set; }

        public virtual string DocumentSharer { get; set; }

        public virtual string UniqueId { get; set; }

        public virtual DateTime LastModifiedTime { get; set; }

        public virtual long FileSize { get; set; }

        public virtual bool IsViewableByExternalUsers { get; set; }

        public virtual bool IsVisibleOnlyToOdbOwner { get; set; }

        public virtual DateTime ItemLastModifiedTime { get; set; }

        public virtual DateTime ItemLastSharedTime { get; set; }

        // Other's MetaData of DLP
        public virtual string SensitivityLabelIds { get; set; }

        public virtual string SharedBy { get; set; }

        public virtual string SiteAdmin { get; set; }


        public virtual string ExceptionInfo { get; set; }

        public virtual string PolicyDetails { get; set; }

        public virtual bool SensitiveInfoDetectionIsIncluded { get; set; }

        public virtual string IncidentId { get; set; }

        //policyId and policyName
        public virtual string policyId { get; set; }

        public virtual string policyName { get; set; }

        //policy rule details
        public virtual string actionParameters { get; set; }

        public virtual List<string> GenerateAlert { get; set; }
        /// <summary>
        /// Each T_ string holds the JSON form of the list above it and is written in the DLP
        /// constructor.
        /// </summary>
        public virtual string T_GenerateAlert { get; set; }

        public virtual List<string> GenerateIncidentReport { get; set; }
        public virtual string T_GenerateIncidentReport { get; set; }

        /// <summary>
        /// Bitwise OR of every parsed action across all rules, so it holds a set of flags rather
        /// than one action.
        /// </summary>
        public virtual long actions { get; set; }

        //conditionsMatched
        public virtual bool ConditionMatchedInNewScheme { get; set; }

        public virtual List<string> SensitiveInformationTypeName { get; set; }
        public virtual string T_SensitiveInformationTypeName { get; set; }

        public virtual List<Guid> SensitiveType { get; set; }
        public virtual string T_SensitiveType { get; set; }

        public virtual string sensitiveInformation { get; set; }

        //policy rule identification section
        public virtual Guid ManagementRuleId { get; set; }

        public virtual List<Guid> RuleId { get; set; }
        public virtual string T_RuleId { get; set; }

        public virtual List<string> RuleName { get; set; }
        public virtual string T_RuleName { get; set; }

        public virtual string RuleMode { get; set; }

        public virtual List<string> severity { get; set; }
        public virtual string T_severity { get; set; }

        //policy rule other details
        public virtual string OtherConditions { get; set; }

        public virtual long OverriddenActions { get; set; }

        /// <summary>
        /// Taken from the Reason entry of the ExceptionInfo JSON; it stays null when there is no
        /// such entry.
        /// </summary>
        public virtual string UndoReason { get; set; }

        public ComplianceDLPSharePoint() : base()
        {
        }

        /// <summary>
        /// dlp, its SharePointMetaData, PolicyDetails, each policy's Rules and each rule's
        /// ConditionsMatched are dereferenced without checks, so they must be non-null; TenantId
        /// and Id are not set here.
        /// </summary>
        public ComplianceDLPSharePoint(DLP dlp)
        {
            From = dlp.SharePointMetaData.From;
            itemCreationTime = dlp.SharePointMetaData.itemCreationTime;
            SiteCollectionGuid = dlp.SharePointMetaData.SiteCollectionGuid;
            SiteCollectionUrl = dlp.SharePointMetaData.SiteCollectionUrl;
            FileName = dlp.SharePointMetaData.FileName;
            FileOwner = dlp.SharePointMetaData.FileOwner;
            FilePathUrl = dlp.SharePointMetaData.FilePathUrl;
            DocumentLastModifier = dlp.SharePointMetaData.DocumentLastModifier;
            DocumentSharer = dlp.SharePointMetaData.DocumentSharer;
            UniqueId = dlp.SharePointMetaData.UniqueId;
            LastModifiedTime = dlp.SharePointMetaData.LastModifiedTime;
            ExceptionInfo = dlp.ExceptionInfo.ToJsonString();
            FileSize = dlp.SharePointMetaData.FileSize;
            IsViewableByExternalUsers = dlp.SharePointMetaData.IsViewableByExternalUsers;
            IsVisibleOnlyToOdbOwner = dlp.SharePointMetaData.IsVisibleOnlyToOdbOwner;
            ItemLastModifiedTime = dlp.SharePointMetaData.ItemLastModifiedTime;
            ItemLastSharedTime = dlp.SharePointMetaData.ItemLastSharedTime;
            SensitivityLabelIds = dlp.SharePointMetaData.SensitivityLabelIds.ToJsonString();
            // Stores an empty string, not JSON, when SharedBy is null or its first entry is null.
            SharedBy = (dlp.SharePointMetaData.SharedBy?.FirstOrDefault() != null) ? dlp.SharePointMetaData.SharedBy.ToJsonString() : "";
            SiteAdmin = dlp.SharePointMetaData.SiteAdmin.ToJsonString();
            PolicyDetails = dlp.PolicyDetails.ToJsonString();

            // Several policies are joined with a comma and a space; policies A and B give "A, B".
            policyId = string.Join(", ", dlp.PolicyDetails.Select(x => x.PolicyId));
            policyName = string.Join(", ", dlp.PolicyDetails.Select(x => x.PolicyName));

            // Created once before the loops, so they collect one entry per rule across all
            // policies; with no rules they stay empty and their T_ strings stay null.
            RuleId = new List<Guid>();
            RuleName = new List<string>();
            severity = new List<string>();

            foreach (var policyDetail in dlp.PolicyDetails)
            {
                foreach (var rule in policyDetail.Rules)
                {
                    // Recreated for each rule, so after the loops these lists and their T_ strings
                    // describe only the last rule; with no rules at all they stay null.
                    GenerateAlert = new List<string>();
                    GenerateIncidentReport = new List<string>();
                    SensitiveInformationTypeName = new List<string>();
                    SensitiveType = new List<Guid>();

                    // Round-trips ActionParameters through JSON to get a list of strings, whatever
                    // collection type it arrives as.
                    var actionParas = rule.ActionParameters.ToJsonString().DeserializeFromJson<List<string>>();

                    if (actionParas != null)
                    {
                        foreach (var actionParameter in actionParas)
                        {
                            // Contains matches the key anywhere in the entry, and the kept value
                            // is the text between the first and second colon, so "GenerateAlert:x"
                            // adds "x".
                            if (actionParameter.Contains("GenerateAlert"))
                                GenerateAlert.Add(actionParameter.Split(':')[1]);

                            if (actionParameter.Contains("GenerateIncidentReport"))
                                GenerateIncidentReport.Add(actionParameter.Split(':')[1]);
                        }
                    }
                    T_GenerateAlert = GenerateAlert.ToJsonString();
                    T_GenerateIncidentReport = GenerateIncidentReport.ToJsonString();

                    if (rule.Actions != null)
                    {
                        foreach (var act in rule.Actions)
                        {
                            // Each action name is parsed as a DlpActions value, with
                            // DlpActions.Unknown passed to the parser, and ORed in; actions is
                            // never reset, so flags from earlier rules stay set.
                            actions = actions | act.longEnumParser<DlpActions>(DlpActions.Unknown, true);
                        }
                    }

                    if (rule.OverriddenActions != null)
                    {
                        foreach (var act in rule.OverriddenActions)
                        {
                            OverriddenActions = OverriddenActions | act.longEnumParser<DlpActions>(DlpActions.Unknown, true);
                        }
                    }

                    // This field, ManagementRuleId, RuleMode and OtherConditions are overwritten
                    // for each rule, so the last rule's values remain.
                    ConditionMatchedInNewScheme = rule.ConditionsMatched.ConditionMatchedInNewScheme;

                    sensitiveInformation = rule.ConditionsMatched.SensitiveInformation.ToJsonString();

                    // The null check guards only the loop; sensitiveInformation above is
                    // serialized whether or not the list exists.
                    if (rule.ConditionsMatched.SensitiveInformation != null)
                    {
                        foreach (var conditionMatch in rule.ConditionsMatched.SensitiveInformation)
                        {
                            SensitiveInformationTypeName.Add(conditionMatch.SensitiveInformationTypeName);
                            SensitiveType.Add(conditionMatch.SensitiveType);
                        }
                    }

                    T_SensitiveInformationTypeName = SensitiveInformationTypeName.ToJsonString();
                    T_SensitiveType = SensitiveType.ToJsonString();

                    ManagementRuleId = rule.ManagementRuleId;

                    // Appended for each rule and reserialized every time, so T_RuleId ends as the
                    // JSON of all rule ids in visiting order.
                    RuleId.Add(rule.RuleId);
                    T_RuleId = RuleId.ToJsonString();
                    RuleName.Add(rule.RuleName);
                    T_RuleName = RuleName.ToJsonString();

                    RuleMode = rule.RuleMode;

                    severity.Add(rule.Severity);
                    T_severity = severity.ToJsonString();

                    OtherConditions = rule.ConditionsMatched.OtherConditions.ToJsonString();
                }
            }

            SensitiveInfoDetectionIsIncluded = dlp.SensitiveInfoDetectionIsIncluded;
            IncidentId = dlp.IncidentId;

            // Only the Reason key of the exception JSON is used; other keys are ignored, and
            // ToString gives that value's text form.
            if (ExceptionInfo.IsNotNullOrNonEmpty())
            {
                foreach (var exception in ExceptionInfo.DeserializeFromJson<Dictionary<string, object>>())
                {
                    if (exception.Key == "Reason")
                        UndoReason = exception.Value.ToString();

                }
            }

            if (SiteCollectionUrl.IsNotNullOrNonEmpty())
            {
                // Lowercasing makes the match case-insensitive: a URL containing
                // "-my.sharepoint.com/personal/" marks a OneDrive personal site, and any other URL
                // a SharePoint site.
                if (SiteCollectionUrl.ToLower().Contains("-my.sharepoint.com/personal/"))
                {
                    siteType = (int)Zalmevan.Office365.SharePoint.PersistentObjects.spoSiteType.OneDriveSite;
                }
                else
                {
                    siteType = (int)Zalmevan.Office365.SharePoint.PersistentObjects.spoSiteType.SharepointSite;
                }
            }
        }

        /// <summary>
        /// Compares only TenantId and Id, the same pair GetHashCode combines.
        /// </summary>
        public override bool Equals(object obj)
        {
            var sp = obj as ComplianceDLPSharePoint;
            if (sp?.TenantId == TenantId && sp?.Id == Id)
                return true;
            return false;
        }

        public override int GetHashCode()
        {
            return string.Join("|", new List<object> { TenantId, Id })
                .GetHashCode();
        }

        /// <summary>
        /// Only From needs copying here because the other T_ strings were written by the DLP
        /// constructor; any failure is logged and swallowed.
        /// </summary>
        public override void Transform()
        {
            try
            {
                base.Transform();

                T_From = From;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }
    }
}
