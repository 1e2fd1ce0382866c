/*
 * Groups one tenant's mail-forwarding addresses by the domain of each address. Commit then writes
 * one ExternalForwardingDomainInfo record per domain into a new partition and deletes the old
 * partition. Callers run Add once per user, then Commit once.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Exchange.PersistentObjects;
using Zalmevan.Office365.Operations.Reporting;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using System;



namespace Zalmevan.Office365.Exchange.Operations.Reporting
{
    public class ExternalForwardingAnalyzer
    {
        /// <summary>
        /// Keyed by the lower-case host part of each forwarding address.
        /// </summary>
        private Dictionary<string, ExternalForwardingDomainInfo> info;

        /// <summary>
        /// Add and Commit take no lock themselves. Callers that share an instance can lock on this
        /// object.
        /// </summary>
        public object LockObject
        {
            get { return _lockObject; }
        }

        private object _lockObject = new object();

        private int tenantId;

        public ExternalForwardingAnalyzer(int tenantId)
        {
            this.tenantId = tenantId;
            info = new Dictionary<string, ExternalForwardingDomainInfo>();
        }

        public void Add(string userId, HashSet<string> forwardingIds)
        {
            try
            {
                if (forwardingIds == null) return;

                foreach (var i in forwardingIds)
                {
                    try
                    {
                        var forwardingId = i.ToLower();
                        // MailAddress throws on an address it cannot parse. The inner catch logs
                        // that one id and moves on to the rest.
                        var forwardingDomain = new System.Net.Mail.MailAddress(forwardingId).Host;

                        if (!info.ContainsKey(forwardingDomain)) info[forwardingDomain] = new ExternalForwardingDomainInfo(tenantId, forwardingDomain);

                        info[forwardingDomain].Who.Add(userId.ToLower());
                        info[forwardingDomain].Whom.Add(forwardingId);
                    }
                    catch (Exception ex)
                    {
                        Log.Enabled("Exception occurred forwardingID: " + i);
                        Log.Exception(ex);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Enabled("Exception occurred userId: " + userId);
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// The new partition is created before any insert and the old one is deleted last. If an
        /// insert throws, the error is logged and the old partition is never deleted.
        /// </summary>
        public void Commit()
        {
            try
            {
                MultiTenantTableManager.CreateNewPartition<ExternalForwardingDomainInfo>(tenantId);
                foreach (var k in info.Values)
                {
                    // Transform runs on each record just before it is inserted.
                    k.Transform();
                    DBService.InsertPartitionRecord(k, false);
                }
                MultiTenantTableManager.DeleteOldPartition<ExternalForwardingDomainInfo>(tenantId);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }
    }
}
