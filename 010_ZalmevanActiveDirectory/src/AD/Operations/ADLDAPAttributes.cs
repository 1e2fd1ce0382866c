/*
 * Reads every attributeSchema entry in a domain's schema container and files each attribute's LDAP
 * display name into one of two shared lists for that domain, depending on whether the attribute
 * belongs to the partial attribute set. The schema path is built from the domain's dotted name
 * before the search runs.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Net.Sockets;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using System.Linq;
using Zalmevan.ActiveDirectory.AD.PersistentObject;
using Zalmevan.ActiveDirectory.Constants;
using Zalmevan.ProductCore.Essentials.Caching;
using NHibernate;
using NHibernate.Util;
using Zalmevan.ProductCore.Persistence;
using System.DirectoryServices.AccountManagement;
using Zalmevan.ActiveDirectory.Operations.Helper;

namespace Zalmevan.ActiveDirectory.AD.Operations
{
    public class ADLDAPAttributes
    {
        /// <summary>
        /// Keyed by domain id. The search adds to these lists and never creates them, so a caller
        /// must put an entry for the domain id into both dictionaries before calling
        /// getADLDAPAttributes.
        /// </summary>
        public static Dictionary<int, List<string>> attributeDetails = new Dictionary<int, List<string>>();
        public static Dictionary<int, List<string>> nonReplicatedAttributeDetails = new Dictionary<int, List<string>>();

        public static void getADLDAPAttributes(int domainId)
        {
            ADDomains adobjectdetails = TableCache.Get<ADDomains>(domainId.ToString()).DeepCopy();
            string ldapFilter = "objectClass=attributeSchema";

            string schemaPath = BuildSchemaPath(adobjectdetails.DistinguishedName);

            using (DirectoryEntry entry = ADCommonFunctions.rootEntry(adobjectdetails, schemaPath))
            using (DirectorySearcher ds = new DirectorySearcher(entry, ldapFilter))
            {
                ds.PageSize = 1000;
                // SizeLimit of 0 leaves the whole search uncapped, so paging returns every
                // attribute definition in the schema.
                ds.SizeLimit = 0;
                // The collection is disposed in the finally block below, so it is released even
                // when an entry fails to read.
                SearchResultCollection attributeResults = ds.FindAll();
                try
                {
                    foreach(SearchResult attribute in attributeResults)
                    {
                        // Assumes every schema entry has at least one lDAPDisplayName value.
                        string ldapdisplayname = attribute.Properties["lDAPDisplayName"][0].ToString();
                        // A missing isMemberOfPartialAttributeSet counts as false, so the
                        // attribute goes into nonReplicatedAttributeDetails.
                        bool isMemberOfPartialAttributeSet = attribute.Properties.Contains("isMemberOfPartialAttributeSet") && (bool)attribute.Properties["isMemberOfPartialAttributeSet"][0];

                        if (isMemberOfPartialAttributeSet)
                        {
                            attributeDetails[domainId].Add(ldapdisplayname);
                        }
                        else
                        {
                            nonReplicatedAttributeDetails[domainId].Add(ldapdisplayname);
                        }
                    }
                }
                finally
                {
                    attributeResults.Dispose();
                }
            }
        }
        private static string BuildSchemaPath(string domainName)
        {
            // With "corp.example.com" this builds
            // "corp.example.com/CN=Schema,CN=Configuration,DC=corp,DC=example,DC=com" before the
            // result goes to MergeLDAPString.
            string schemaPath = domainName + "/CN=Schema,CN=Configuration";
            string[] domainList = domainName.Split('.');
            foreach (var domain in domainList)
            {
                schemaPath += ",DC=" + domain;
            }
            return ADCommonFunctions.MergeLDAPString(schemaPath);
        }
    }
}
