/*
 * Lists each Exchange PowerShell collection to perform. Each entry holds the cmdlet name, the
 * persistent type its results map to, cached property descriptors for that type, the parameters to
 * pass, and whether a post-collection step follows. The static constructor fills the shared Items
 * list in a fixed order before Items is first used. Get-Mailbox appears several times with
 * different switch sets, and all of them map into the same Mailbox type. PostCollectionTask<T>
 * removes a tenant's old partition for T and, for accepted domains, reloads their cache.
 */
using Zalmevan.Common;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Office365.Exchange.PersistentObjects;
using Zalmevan.Office365.Operations.LocalCache;
using Zalmevan.Office365.Operations.Reporting;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Essentials;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.History;
using Zalmevan.ProductCore.Essentials.Reporting.Dashboard;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.Essentials.Tracking;
using NHibernate.Dialect.Function;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;
using System.Management.Automation;
using System.Net.Mail;
using System.Text.Json;

namespace Zalmevan.Office365.Exchange.Operations.Reporting
{
    public class DataCollectionConfig
    {
        public string cmdlet;
        public Type sourceType;
        /// <summary>
        /// Read from sourceType once, at construction, so callers can get and set the target type's
        /// properties by name without reflecting again.
        /// </summary>
        public PropertyDescriptorCollection propertyInfo;
        /// <summary>
        /// This can be null, as it is for the Get-AcceptedDomain entry.
        /// </summary>
        public Dictionary<string, object> parameters;
        public bool hasPostCollectionTask;
        public bool isPSScript = false;
        /// <summary>
        /// Filled by the static constructor, which the runtime runs before Items is first accessed,
        /// so a reader sees every entry listed below.
        /// </summary>
        public static List<DataCollectionConfig> Items = new List<DataCollectionConfig>();
        public DataCollectionConfig(string cmdlet, Type sourceType, Dictionary<string, object> paramS, bool hasPostCollectionTask = false, bool isPsScript = false)
        {
            this.cmdlet = cmdlet;
            this.sourceType = sourceType;
            this.propertyInfo = TypeDescriptor.GetProperties(sourceType);
            this.parameters = paramS;
            this.hasPostCollectionTask = hasPostCollectionTask;
            this.isPSScript = isPsScript;
        }

        static DataCollectionConfig()
        {
            Items.Add(new DataCollectionConfig("Get-AcceptedDomain", typeof(AcceptedDomain), null, true));
            // ResultSize "unlimited" lifts the cmdlet's default cap on the number of results, and
            // IncludeInactiveMailbox adds inactive mailboxes to the regular ones.
            Items.Add(new DataCollectionConfig("Get-Mailbox", typeof(Mailbox), new Dictionary<string, object> {
            { "ResultSize", "unlimited" },
            { "IncludeInactiveMailbox", true } }, false, false));
            // Fetches soft-deleted mailboxes. The filter drops inactive ones, because the previous
            // entry already returns those through IncludeInactiveMailbox.
            Items.Add(new DataCollectionConfig("Get-Mailbox", typeof(Mailbox), new Dictionary<string, object> {
                { "ResultSize", "unlimited" },
                { "SoftDeletedMailbox", true },
                { "Filter", "IsInactiveMailbox -eq 'false'" } }, false, false));
            Items.Add(new DataCollectionConfig("Get-Mailbox", typeof(Mailbox), new Dictionary<string, object> {
            { "ResultSize", "unlimited" },
            { "PublicFolder", true }}, false, false));
            Items.Add(new DataCollectionConfig("Get-Mailbox", typeof(Mailbox), new Dictionary<string, object> {
            { "ResultSize", "unlimited" },
            { "PublicFolder", true },
            { "SoftDeletedMailbox", true }}, false, false));
            Items.Add(new DataCollectionConfig("Get-Mailbox", typeof(Mailbox), new Dictionary<string, object> {
            { "ResultSize", "unlimited" },
            { "GroupMailbox", true }}, false, false));
            Items.Add(new DataCollectionConfig("Get-Mailbox", typeof(Mailbox), new Dictionary<string, object> {
            { "ResultSize", "unlimited" },
            { "GroupMailbox", true },
            { "SoftDeletedMailbox", true }}, false, false));
            Items.Add(new DataCollectionConfig("Get-Mailbox", typeof(Mailbox), new Dictionary<string, object> {
                { "ResultSize", "unlimited" },
            { "Migration", true }}, false, false));

            // The fourth argument is true from this entry on, which flags these entries for the
            // post-collection step, as the accepted-domain entry is flagged.
            Items.Add(new DataCollectionConfig("Get-CASMailbox", typeof(CASMailbox), new Dictionary<string, object> {
            { "ResultSize", "unlimited" } }, true));
        
            Items.Add(new DataCollectionConfig("Get-DynamicDistributionGroup", typeof(DynamicDistributionGroup), new Dictionary<string, object> {
                { "ResultSize", "unlimited" } }, true));
            Items.Add(new DataCollectionConfig("Get-RoleGroup", typeof(RoleGroup), new Dictionary<string, object> {
                { "ResultSize", "unlimited" } }, true));
            // Get-DistributionGroup results map onto the DistributionList type, not onto a type
            // named after the cmdlet.
            Items.Add(new DataCollectionConfig("Get-DistributionGroup", typeof(DistributionList), new Dictionary<string, object> {
                { "ResultSize", "unlimited" } }, true));

            Items.ToJsonString();
        }

        /// <summary>
        /// Calls MultiTenantTableManager.DeleteOldPartition for T and the tenant. Only when T is
        /// AcceptedDomain does it then reinitialize AcceptedDomainCache, so that later lookups such
        /// as DoesMatchEmailId use the newly collected domains.
        /// </summary>
        public static void PostCollectionTask<T>(int tenantId)
        where T : IPartitionRecord
        {
            MultiTenantTableManager.DeleteOldPartition<T>(tenantId);
            if (typeof(AcceptedDomain) == typeof(T))
                AcceptedDomainCache.Initialize();
        }
    }


}
