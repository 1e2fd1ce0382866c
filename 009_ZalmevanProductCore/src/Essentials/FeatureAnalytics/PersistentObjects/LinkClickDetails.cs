/*
 * Records clicks on links shown in search results, with one row per UTC day for each combination
 * of product, feature, search paths, unique string, row position and facets; totalCount holds the
 * number of clicks. Save looks up today's row through GetCriteria and either counts it up or
 * inserts a new row with a count of 1. IsExistsInTable and Merge serve table syncing through
 * ISyncTable: they find the stored row an incoming row matches and add the incoming count to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.ProductSearch;
using Zalmevan.ProductCore.Essentials.TableSync;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Impl;

namespace Zalmevan.ProductCore.Essentials.FeatureAnalytics.PersistentObjects
{
    public class LinkClickDetails : ISyncTable
    {
        public static readonly object @syncLock = new Object();

        /// <summary>
        /// Both constructors give each instance a new Guid.
        /// </summary>
        public virtual Guid id { get; set; }
        public virtual DateTime date { get; set; }
        public virtual string productName { get; set; }
        public virtual string featureName { get; set; }
        public virtual string linkName { get; set; }
        public virtual string searchAttemptPaths { get; set; }
        public virtual string uniqueString { get; set; }
        public virtual string linkUrl { get; set; }
        public virtual int displayedRowNo { get; set; }
        public virtual int totalCount { get; set; }
        public virtual bool isGlobalData { get; set; }
        public virtual string facets { get; set; }

        public LinkClickDetails()
        {
            this.id = Guid.NewGuid();
        }

        /// <summary>
        /// Builds a first click with a count of 1 and the date set to the UTC date at midnight, so
        /// every click on the same UTC day meets the date restriction in GetCriteria. Facets and
        /// search paths are stored as JSON text, and null facets stay null.
        /// </summary>
        public LinkClickDetails(SearchQueryParams searchQueryParams, string uniqueString, string linkName,
                    string linkUrl, int displayedRowNo)
        {
            id = Guid.NewGuid();
            featureName = searchQueryParams.featureName;
            productName = searchQueryParams.productName;
            isGlobalData = LinkDetailsTransformer.GetIsGlobalDataFlag("LinkClickDetails", searchQueryParams.featureName,
                            searchQueryParams.productName);
            this.uniqueString = uniqueString;
            facets = searchQueryParams.facets?.ToJsonString();
            searchAttemptPaths = searchQueryParams.searchAttemptPaths.ToJsonString();
            this.linkName = linkName;
            this.linkUrl = linkUrl;
            this.displayedRowNo = displayedRowNo;
            date = DateTime.UtcNow.Date;
            totalCount = 1;
        }

        /// <summary>
        /// Matches on search paths, unique string and row position ignoring case, and on exact
        /// facets, where two null facets match.
        /// </summary>
        public virtual ISyncTable IsExistsInTable<T>(ISyncTable incomingRow, Object tableResults)
        {
            // Returns the first stored row that matches, or null, so the caller knows which row to
            // merge into. Product and feature names are not compared here.
            var row = (LinkClickDetails)incomingRow;
            var tableData = (List<LinkClickDetails>)tableResults;
            foreach (var prop in tableData)
            {
                if (prop.searchAttemptPaths.Equals(row.searchAttemptPaths, StringComparison.OrdinalIgnoreCase) &&
                    prop.uniqueString.Equals(row.uniqueString, StringComparison.OrdinalIgnoreCase) &&
                    prop.displayedRowNo == row.displayedRowNo && string.Equals(prop.facets, row.facets))
                {
                    return prop;
                }
            }
            return null;
        }

        /// <summary>
        /// Adds the source row's count to this one: 4 stored clicks merged with 2 incoming clicks
        /// gives 6.
        /// </summary>
        public virtual void Merge(ISyncTable source)
        {
            LinkClickDetails currentRow = (LinkClickDetails)source;
            this.totalCount += currentRow.totalCount;
        }

        /// <summary>
        /// Returns false only when an exception was caught and logged. If several rows match, only
        /// the first is counted up. The session only runs the lookup; the update or insert goes
        /// through DBService.
        /// </summary>
        public static bool Save(SearchQueryParams searchQueryParams, string uniqueString, string linkName, string linkUrl, int displayedRowNo)
        {
            try
            {
                using (var session = DBService.GetSession())
                {
                    var criteria = session.CreateCriteria<LinkClickDetails>();
                    GetCriteria(criteria as CriteriaImpl, null, searchQueryParams, uniqueString, displayedRowNo);
                    var linkClickDetailsList = criteria.List<LinkClickDetails>();
                    if (linkClickDetailsList != null && linkClickDetailsList.Count > 0)
                    {
                        var linkClickDetails = linkClickDetailsList.First();
                        linkClickDetails.totalCount = linkClickDetails.totalCount + 1;
                        DBService.Update(linkClickDetails);
                    }
                    else
                    {
                        var linkClickDetails = new LinkClickDetails(searchQueryParams, uniqueString, linkName, linkUrl, displayedRowNo);
                        DBService.Insert(linkClickDetails, false);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// The date restriction uses today's UTC date, so the first click on a new day creates a
        /// new row instead of counting into the previous day's row.
        /// </summary>
        public static void GetCriteria(CriteriaImpl criterion, LinkClickDetails linkClickDetails, SearchQueryParams searchQueryParams,
                                        string uniqueString, int displayedRowNo)
        {
            // A null facets value matches the stored rows whose facets are null, so clicks
            // without facets count into the same row.
            criterion
                .Add(Restrictions.Eq("facets", searchQueryParams.facets?.ToJsonString()))
                .Add(Restrictions.Eq("productName", searchQueryParams.productName))
                .Add(Restrictions.Eq("featureName", searchQueryParams.featureName))
                .Add(Restrictions.Eq("searchAttemptPaths", searchQueryParams.searchAttemptPaths.ToJsonString()))
                .Add(Restrictions.Eq("uniqueString", uniqueString))
                .Add(Restrictions.Eq("displayedRowNo", displayedRowNo))
                .Add(Restrictions.Eq("date", DateTime.UtcNow.Date));
        }

        /// <summary>
        /// A null argument is unequal. Otherwise the ids must match along with date, product,
        /// feature and row position, so two separately built instances differ by their Guids.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            var other = (LinkClickDetails)obj;
            return this.id == other.id && this.date == other.date
                && this.productName == other.productName && this.featureName == other.featureName &&
                this.displayedRowNo == other.displayedRowNo;
        }

        /// <summary>
        /// Hashes the same fields that Equals compares, joined with '|'.
        /// </summary>
        public override int GetHashCode()
        {
            var hashables = new List<dynamic>();
            hashables.Add(id);
            hashables.Add(date);
            hashables.Add(productName);
            hashables.Add(featureName);
            hashables.Add(displayedRowNo);
            var hashingValue = string.Join("|", hashables).GetHashCode();
            return hashingValue;
        }
    }
}
