/*
 * Pages through the results of an Exchange cmdlet by calling OutlookClient.Get and following each
 * response's nextLink until it is empty. ComputeCmdletJson builds the request body that both
 * collectors send with every page. CollectByConfig streams raw PSObjects into a collection the
 * caller supplies and returns a success flag, running the config's post-collection task once every
 * page has arrived. Collect gathers the results into a typed list instead, converting them unless
 * T is PSObject. A request for one of three set cmdlets has some of its hashtable parameters
 * rewritten in place before it is sent.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Exchange.PersistentObjects;
using Zalmevan.Office365.Operations.Outlook;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using System.Collections;
using Zalmevan.Office365.Operations.Reporting;



namespace Zalmevan.Office365.Exchange.Operations.Reporting
{
    public static class ExchRestApiClient
    {
        /// <summary>
        /// Shares the logger of ExchangeDataProcessor, so messages from this class appear in that
        /// log.
        /// </summary>
        static CustomLogger ExchLog = ExchangeDataProcessor.ExchLog;

        /// <summary>
        /// Returns true only when every page arrived. It returns false on a null page or a caught
        /// exception, and by then dataCollection may already hold the earlier pages.
        /// </summary>
        public static bool CollectByConfig<T>(int tenantId, DataCollectionConfig config, System.Management.Automation.PSDataCollection<System.Management.Automation.PSObject> dataCollection, int retryCount = 3, bool throwException = false)
            where T : IPartitionRecord
        {
            // Declared outside the try so the catch block can report how many records were
            // gathered before the failure.
            int responseCount = 0;
            try
            {
                Dictionary<string, string> customHeaders = new Dictionary<string, string> { { "X-CmdletName", config.cmdlet } };
                Dictionary<string, object> cmdletJson = ComputeCmdletJson(config.cmdlet, config.parameters);

                // The first request goes out with a null link. The loop keeps going while a
                // response carries a non-empty nextLink.
                string nextLink = null;
                do
                {
                    // A null page is retried retryCount times; a page that still fails comes back as
                    // null, which is reported as a partial collection.
                    var outlookResponse = OutlookClient.Get(tenantId, nextLink, customHeaders, cmdletJson, retryCount: retryCount, throwException: throwException, retryForNullResponse: true);
                    if (outlookResponse == null)
                    {
                        ExchLog.Error($"Null response returned for '{config.cmdlet}' - '{config.parameters?.ToJsonString()}' , Collected response count = {responseCount} ");
                        return false;
                    }
                    foreach (System.Management.Automation.PSObject PSObject in outlookResponse.psObjects)
                        dataCollection.Add(PSObject);
                    nextLink = outlookResponse.nextLink;
                    // Counted after the objects are added, so the count covers only the pages that
                    // have fully arrived.
                    responseCount += outlookResponse.psObjects.Count();
                } while (!nextLink.IsNullOrEmpty());
                ExchLog.Info($"Data collected for '{config.cmdlet}' - '{config.parameters?.ToJsonString()}' = {responseCount}");
                // Comparing with true makes a null hasPostCollectionTask count as false. The task
                // runs only after the last page.
                if (config.hasPostCollectionTask == true)
                {
                    DataCollectionConfig.PostCollectionTask<T>(tenantId);
                }
                return true;
            }
            catch (Exception e)
            {
                ExchLog.Error($"Collection failed with {responseCount} records for {config.cmdlet} - {config.parameters?.ToJsonString()}");
                // With throwException the error goes to the caller after the count is logged.
                // Otherwise it is logged and false is returned.
                if (throwException) throw e;
                ExchLog.Exception(e);
                return false;
            }
        }

        /*
         * Returns List of T
         * */
        public static List<T> CollectByConfig2<T>(int tenantId, DataCollectionConfig config, int retryCount = 3, int requestTimeOut = 0, bool throwException = false, bool utcTime = true) where T : new()
            => Collect<T>(tenantId, config.cmdlet, config.parameters, requestTimeOut, retryCount, throwException, utcTime);
        
        /// <summary>
        /// Unlike CollectByConfig, this method does not ask for retries on a null page. A null page
        /// ends the loop and returns whatever has been gathered, with nothing to tell the caller
        /// that it is partial.
        /// </summary>
        public static List<T> Collect<T>(int tenantId, string cmdlet, Dictionary<string, object> parameters = null, int requestTimeOut = 0, int retryCount = 3, bool throwException = false, bool utcTime = true, Dictionary<string, string> customHeaders = null) where T : new()
        {
            try
            {
                List<T> result = new List<T>();
                // Copies the caller's headers so that setting X-CmdletName never changes the
                // caller's dictionary. The indexer replaces any X-CmdletName the caller already
                // gave.
                customHeaders = customHeaders != null ? new Dictionary<string, string>(customHeaders) : new Dictionary<string, string>();
                customHeaders["X-CmdletName"] = cmdlet;
                Dictionary<string, object> cmdletJson = ComputeCmdletJson(cmdlet, parameters);
                string nextLink = null;
                do
                {
                    var outlookResponse = OutlookClient.Get(tenantId, nextLink, customHeaders, cmdletJson, requestTimeOut:requestTimeOut, retryCount: retryCount, throwException: throwException);
                    if (outlookResponse == null) return result;
                    // When T is PSObject the raw objects are passed through as they are. Any other
                    // T is converted by ProcessObjects, with utcTime controlling how times are
                    // handled.
                    result.AddRange((typeof(T) == typeof(System.Management.Automation.PSObject)) ? outlookResponse.psObjects as IEnumerable<T> : PowerShellDataParser.ProcessObjects<T>(outlookResponse.psObjects, utcTime));
                    nextLink = outlookResponse.nextLink;
                } while (!nextLink.IsNullOrEmpty());
                return result;
            }
            catch (Exception e)
            {
                if (throwException) throw e;
                ExchLog.Exception(e);
                // Any failure that is not rethrown returns an empty list, so pages already
                // gathered are lost.
                return new List<T>();
            }
        }

        /// <summary>
        /// Example: cmdlet "Get-Mailbox" with {Identity: "x"} gives {"CmdletInput": {"CmdletName":
        /// "Get-Mailbox", "Parameters": {Identity: "x"}}}. With null parameters the Parameters key
        /// is left out.
        /// </summary>
        public static Dictionary<string, object> ComputeCmdletJson(string cmdlet, Dictionary<string, object> parameters = null)
        {
            Dictionary<string, object> CmdletInput = new Dictionary<string, object> { { "CmdletName", cmdlet } };
            // Matches the cmdlet name without regard to case. Only these three set cmdlets get the
            // hashtable conversion.
            if ((cmdlet.ToLower() == "set-mailbox" || cmdlet.ToLower() == "set-distributiongroup" || cmdlet.ToLower() == "set-dynamicdistributiongroup") && parameters != null)
            {
                // The keys are copied to a list first so the loop walks a fixed set of names while
                // it writes values back into parameters.
                foreach (var p in parameters.Keys.ToList())
                {
                    // Parameter names are matched without regard to case. Keys not in this list
                    // are left untouched.
                    if (p.ToLower().EqualsAnyOf(new string[] { "EmailAddresses".ToLower(), "ForwardingSmtpAddress".ToLower(), "ForwardingAddress".ToLower(), "AcceptMessagesOnlyFromSendersOrMembers".ToLower(), "RejectMessagesFromSendersOrMembers".ToLower(), "AuditDelegate".ToLower(), "AuditAdmin".ToLower(), "AuditOwner".ToLower(), "ManagedBy".ToLower(), "AcceptMessagesOnlyFrom".ToLower(), "AcceptMessagesOnlyFromDLMembers".ToLower(), "ModeratedBy".ToLower(), "RejectMessagesFromDLMembers".ToLower(), "RejectMessagesFrom".ToLower(), "GrantSendOnBehalfTo".ToLower(), "BypassModerationFromSendersOrMembers".ToLower() })) {
                            // Only Hashtable values are converted. Strings, arrays and other
                            // values are sent as they are.
                            if (parameters[p] is Hashtable)
                            {
                                Hashtable hs = (Hashtable)parameters[p];
                                var dictionary = hs.Cast<DictionaryEntry>().ToDictionary(entry => entry.Key.ToString(), entry => entry.Value);
                            
                                // Add throws if the hashtable already has an "@odata.type" key.
                                // The exception is not caught here, so it reaches the caller's
                                // try.
                                dictionary.Add("@odata.type", "#Exchange.GenericHashTable");
                            
                                // Replaces the value inside the caller's own dictionary, so the
                                // caller sees the converted value after this call.
                                parameters[p] = dictionary;
                            } 
                    }
                }
            }

            if (parameters != null)
                CmdletInput.Add("Parameters", parameters);

            //Wrap CmdletInput with another CmdletInput
            Dictionary<string, object> Request = new Dictionary<string, object> { { "CmdletInput", CmdletInput } };

            // The body is nested as CmdletInput → CmdletInput → CmdletName and Parameters.
            return Request;
        }
    }
}
