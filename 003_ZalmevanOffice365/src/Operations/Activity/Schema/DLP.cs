/*
 * Models a DLP audit record as an AuditRecord subclass whose payload is a tree of nested classes:
 * SharePoint or Exchange metadata for the item, and policy details that hold rules, which hold
 * matched conditions, which hold sensitive information types and their classification attributes.
 * Identity rests only on the TenantId and Id pair. Equals compares those two values and
 * GetHashCode hashes a string built from them, so records with the same pair act as one key in
 * sets and dictionaries whatever else they contain.
 */
using Zalmevan.Common;
using System;
using System.Collections.Generic;

namespace Zalmevan.Office365.Operations.Activity.Schema
{
    public class DLP : AuditRecord
    {
        public virtual SharePointMetadata SharePointMetaData { get; set; }

        public virtual ExchangeMetadata ExchangeMetaData { get; set; }

        /// <summary>
        /// Typed as object, so the assigned value keeps its runtime type and callers must test that
        /// type before using it.
        /// </summary>
        public virtual object ExceptionInfo { get; set; }

        public virtual List<PolicyDetail> PolicyDetails { get; set; }

        public virtual bool SensitiveInfoDetectionIsIncluded { get; set; }

        public virtual string IncidentId { get; set; }

        /// <summary>
        /// The metadata, policy lists and flags play no part in equality, and because of the as
        /// cast an instance of a class derived from DLP can equal a DLP with the same pair.
        /// </summary>
        public override bool Equals(object obj)
        {
            // A safe cast: a non-DLP argument gives null instead of throwing.
            var audit = obj as DLP;
            // A null or non-DLP argument gives false, because audit is null.
            return (audit != null && audit.TenantId == TenantId && audit.Id == Id);
        }

        /// <summary>
        /// Joins the two values with "|" and hashes the resulting string, which keeps it in step
        /// with Equals: for example, values t1 and 42 give "t1|42" on both records and so the same
        /// hash, and a null value becomes an empty segment.
        /// </summary>
        public override int GetHashCode()
        {
            return string.Join("|",
                new List<object>
                {
                    TenantId, Id
                }).GetHashCode();
        }

        public class SharePointMetadata
        {
            public virtual string From { get; set; }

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

            public virtual List<string> SensitivityLabelIds { get; set; }

            /// <summary>
            /// SensitivityLabelIds, SharedBy and SiteAdmin keep each entry as a separate plain
            /// string.
            /// </summary>
            public virtual List<string> SharedBy { get; set; }

            public virtual List<string> SiteAdmin { get; set; }
        }

        /// <summary>
        /// Recipients are split across the To, CC and BCC lists beside a separate RecipientCount
        /// integer, and nothing here keeps that count equal to the list lengths.
        /// </summary>
        public class ExchangeMetadata
        {
            public virtual string MessageID { get; set; }

            public virtual string From { get; set; }

            public virtual List<string> To { get; set; }

            public virtual List<string> CC { get; set; }

            public virtual List<string> BCC { get; set; }

            public virtual string Subject { get; set; }

            public virtual DateTime Sent { get; set; }

            public virtual int RecipientCount { get; set; }
        }

        /// <summary>
        /// A record holds a list of these, and each one holds a list of rules, so one record can
        /// report several policies with several rules each.
        /// </summary>
        public class PolicyDetail
        {
            public virtual string PolicyId { get; set; }

            public virtual string PolicyName { get; set; }

            public virtual List<Rule> Rules { get; set; }
            public class Rule
            {
                public virtual Guid RuleId { get; set; }

                public virtual string RuleName { get; set; }

                public virtual Guid ManagementRuleId { get; set; }

                public virtual List<string> ActionParameters { get; set; }

                /// <summary>
                /// Actions, OverriddenActions and ActionParameters are independent string lists,
                /// and nothing here links their positions to one another.
                /// </summary>
                public virtual List<string> Actions { get; set; }

                public virtual List<string> OverriddenActions { get; set; }

                public virtual string Severity { get; set; }
                public virtual string RuleMode { get; set; }
                public virtual CondiditonsMatch ConditionsMatched { get; set; }

                /// <summary>
                /// Groups what made a rule match: hits on sensitive information, plus document
                /// properties and other conditions, which are kept as lists of dictionaries with
                /// string keys and untyped values whose contents are set by whatever fills them.
                /// </summary>
                public class CondiditonsMatch
                {
                    public virtual bool ConditionMatchedInNewScheme { get; set; }

                    public virtual List<SensitiveInfo> SensitiveInformation { get; set; }
                    /// <summary>
                    /// Each sensitive type carries its own Confidence and Count and may also list
                    /// attributes with their own Confidence, Count and IsMatch, and nothing here
                    /// keeps the two levels consistent.
                    /// </summary>
                    public class SensitiveInfo
                    {
                        public virtual int Confidence { get; set; }

                        public virtual int Count { get; set; }

                        public virtual Guid SensitiveType { get; set; }

                        public virtual string SensitiveInformationTypeName { get; set; }

                        public virtual List<SensitiveInformationDetailedClassificationAttribute> SensitiveInformationDetailedClassificationAttributes { get; set; }

                        public class SensitiveInformationDetailedClassificationAttribute
                        {
                            public virtual int Confidence { get; set; }

                            public virtual int Count { get; set; }

                            public virtual bool IsMatch { get; set; }

                        }

                    }


                    public virtual List<Dictionary<string, object>> DocumentProperties { get; set; }

                    public virtual List<Dictionary<string, object>> OtherConditions { get; set; }


                }
            }
        }
    }
}
