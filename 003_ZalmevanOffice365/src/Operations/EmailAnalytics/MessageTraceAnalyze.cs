/*
 * Classifies each message-trace record as internal or external by checking its sender and
 * recipient domains against the tenant's accepted domains. It writes the domains and a flag value
 * back into the record and passes the message to EmailDataAggregator. InitializeAcceptedDomain
 * must succeed for a tenant before Analyze is called. All three entry points share one lock,
 * because they touch static per-tenant dictionaries here and in EmailDataAggregator.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Exchange.PersistentObjects;
using Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using ComponentModel = System.ComponentModel;
using MailAddress = System.Net.Mail.MailAddress;

namespace Zalmevan.Office365.Operations.EmailAnalytics
{
    public class MessageTraceAnalyze
    {
        /// <summary>
        /// Lower-cased accepted domain names per tenant, compared against lower-cased address
        /// hosts.
        /// </summary>
        static Dictionary<int, HashSet<string>> domains = new();
        /// <summary>
        /// Property descriptors for MessageTrace, used to read and write the record by name because
        /// Analyze receives it as object.
        /// </summary>
        static ComponentModel.PropertyDescriptorCollection _propertyCollection =
            PropertyDescriptorCollectionCache.Get(typeof(MessageTrace));
        private static object lockObject = new object();
        
        public static bool InitializeAcceptedDomain(int tenantId)
        {
            lock (lockObject)
            {
                Zalmevan.Office365.Operations.Reporter.ReportingWebService.DataCollector.EmailLog.Info($"Initializing domain data for the tenant T:{tenantId}...");
                domains[tenantId] = new HashSet<string>();
                // The body runs once: an empty result returns false, and a non-empty one ends the
                // loop.
                do
                {
                    var criterion = Restrictions.And(Restrictions.Eq("TenantId",
                        tenantId), Restrictions.Eq("partitionId",
                        PartitionRecordManager.GetUpdatedPartitionId<AcceptedDomain>()));
                    var domainList = DBService.FetchDatabaseItems<AcceptedDomain>(criterion, null, 1000);
                    foreach (var domain in domainList) domains[tenantId].Add(domain.DomainName.ToLower());
                    if (domains[tenantId].Count == 0)
                    {
                        Zalmevan.Office365.Operations.Reporter.ReportingWebService.DataCollector.EmailLog.Error($"No domain data found for the tenant T:{tenantId}");
                        return false;
                    }
                } while (domains[tenantId].Count == 0);
            
                // Aggregator state is prepared only when domains were found.
                EmailDataAggregator.Initialize(tenantId);
            }

            return true;
        }

        public static int Analyze(int tenantId, object messageTrace)
        {
            var mailFlags = 0;
            var isSenderDomainInternal = false;
            var isReceiverDomainInternal = false;
            lock (lockObject)
            {
                try
                {
                    string sender = (string) _propertyCollection["SenderAddress"].GetValue(messageTrace);
                    string receiver = (string) _propertyCollection["RecipientAddress"].GetValue(messageTrace);
                    var received = (DateTime) _propertyCollection["ReceivedLocal"].GetValue(messageTrace);

                    // Lower-casing both addresses makes the domain lookup and the same-address
                    // test ignore case.
                    sender = sender.ToLower();
                    // When no address is produced, the domain is left unset and that side counts
                    // as external.
                    var address = ExceptionUtil.JustTry(() => new MailAddress(sender), null);
                    if (address != null)
                    {
                        _propertyCollection["SenderDomain"].SetValue(messageTrace, address.Host);
                        isSenderDomainInternal = domains[tenantId].Contains(address.Host);
                    }

                    receiver = receiver.ToLower();
                    address = ExceptionUtil.JustTry(() => new MailAddress(receiver), null);
                    if (address != null)
                    {
                        _propertyCollection["RecipientDomain"].SetValue(messageTrace, address.Host);
                        isReceiverDomainInternal = domains[tenantId].Contains(address.Host);
                    }

                    // Flag bits match the aggregator counter indexes, from 0 for sent to 6 for
                    // self. Internal to internal gives 50 + 1 = 51 (bits 0, 1, 4 and 5), internal
                    // to external gives 4 + 1 = 5 (bits 0 and 2), external to internal gives 10
                    // (bits 1 and 3), and external to external gives 0.
                    if (isSenderDomainInternal)
                    {
                        if (isReceiverDomainInternal)
                            mailFlags += 50;
                        else
                            mailFlags += 4;
                        mailFlags += 1;
                    } else
                    {
                        if (isReceiverDomainInternal)
                            mailFlags += 10;
                    }

                    // The largest value above is 51, so bit 6 is still clear here and the OR adds
                    // exactly 64.
                    if (sender == receiver)
                        mailFlags |= 64;

                    _propertyCollection["MailDetail"].SetValue(messageTrace, mailFlags);
                    EmailDataAggregator.Update(tenantId, sender, receiver, received, mailFlags);
                }
                catch (Exception e)
                {
                    // Errors are logged, and the flags computed so far are returned.
                    Zalmevan.Common.Utils.Log.Exception(e);
                }
            }

            return mailFlags;
        }

        public static void Finalize(int tenantId)
        {
            lock (lockObject)
            {
                EmailDataAggregator.Finalize(tenantId);
            }
        }
    }
}
