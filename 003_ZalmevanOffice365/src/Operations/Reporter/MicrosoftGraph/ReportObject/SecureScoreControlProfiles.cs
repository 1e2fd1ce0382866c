/*
 * Stores each recommendation's maximum score for a tenant and partition, and reads those scores
 * back for one tenant. Equality and hashing use the tenant, partition and id together. getMaxScore
 * builds a map from the tenant to its recommendation ids and their max scores, and GetMaxScoreSum
 * adds up every max score stored for the tenant. Both methods open their own session, log and
 * swallow any exception, and then return what they have so far: an empty or partial map, or 0.
 */
using System;
using System.Collections.Generic;
using NHibernate.Criterion;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.Office365.MicrosoftTeam.PersistentObjects;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject
{
    public class SecureScoreControlProfiles : ReportsAPI, IPartitionRecord
    {
        /// <summary>
        /// Field attributes
        /// </summary>
        [SubPartitionId]
        public override int TenantId { get; set; }
        public override long partitionId { get; set; }
        public virtual string id { get; set; }
        public virtual double maxScore { get; set; }
        public override bool Equals(object obj)
        {
            try
            {
                // The exact type check returns false for null and for any other type, derived
                // types included, before the cast can run.
                if (obj == null || obj.GetType() != typeof(SecureScoreControlProfiles)) return false;
                var p = (SecureScoreControlProfiles)(obj);
                if (p?.TenantId == TenantId && p.partitionId == partitionId && p.id == id)
                    return true;
            }
            catch (Exception) { }
            return false;
        }
        public override int GetHashCode()
        {
            // The hash joins the three fields that Equals compares. For example, tenant 5,
            // partition 12 and id "abc" hash the string "5|12|abc".
            return string.Join("|", new List<object>() { TenantId, partitionId, id }).GetHashCode();
        }
        #region Get Max score
        /// <summary>
        /// Get Max Score of each MS recommendations
        /// </summary>
        /// <param name="TenantId"> To retrieve applicable records </param>
        /// <returns> Dictionary of MS recommendations and their corresponding max score</returns> 
        public static Dictionary<int, Dictionary<string, double>> getMaxScore(int TenantId)
        {
            // The outer map only ever gets one key, the requested tenant. When no rows match, it
            // comes back empty.
            Dictionary<int, Dictionary<string, double>> MaxScore = new Dictionary<int, Dictionary<string, double>>();
            // This inner map is added under the tenant on the first row, and later rows reach it
            // through MaxScore[TenantId].
            Dictionary<string, double> ScoreList = new Dictionary<string, double>();
            try
            {
                ProjectionList projectionList = Projections.ProjectionList()
                    .Add(Projections.Property("id"))
                    .Add(Projections.Property("maxScore"));
                SimpleExpression eqClauseTenant = Restrictions.Eq("TenantId", TenantId);
                using (var session = DBService.GetSession(false))
                {
                    var list = session.CreateCriteria<SecureScoreControlProfiles>()
                        .SetProjection(projectionList)
                        .Add(eqClauseTenant)
                        .List<object[]>();
                    foreach (var Score in list)
                    {
                        // After the first row, the indexer is used instead of Add, so a repeated
                        // id does not throw.
                        if (MaxScore.ContainsKey(TenantId))
                        {
                            // A recommendation id seen again under another partition replaces the
                            // earlier value.
                            MaxScore[TenantId][Score[0].ToString()] = Convert.ToDouble(Score[1]);
                        }
                        else
                        {
                            // Add cannot clash here because ScoreList is still empty on the first
                            // row.
                            ScoreList.Add(Score[0].ToString(), Convert.ToDouble(Score[1]));
                            MaxScore.Add(TenantId, ScoreList);
                        }
                    }
                }
            }
            catch (Exception x)
            {
                Log.Info("Exception in Get Max Score in Secure score");
                Log.Warn($"{x.GetBaseException()}");
            }
            return MaxScore;
        }
        /// <summary>
        /// Get sum of all the MaxScore for all recommendations for calculating Category score
        /// </summary>
        /// <param name="tenantId"> To retrieve applicable records </param>
        /// <returns> Sum of maxscore </returns>
        public static double GetMaxScoreSum(int tenantId)
        {
            try
            {
                ProjectionList projectionList = Projections.ProjectionList()
                    .Add(Projections.Sum("maxScore"));
                SimpleExpression eqClauseTenant = Restrictions.Eq("TenantId", tenantId);
                using (var session = DBService.GetSession(false))
                {
                    var sumList = session.CreateCriteria<SecureScoreControlProfiles>()
                        .SetProjection(projectionList)
                        .Add(eqClauseTenant)
                        .List<object>();
                    return Convert.ToDouble(sumList[0]);
                }
            }
            catch (Exception x)
            {
                Log.Info($"Exception occurred on getting the Max Score : {x.GetBaseException()}");
            }
            return 0;
        }
        #endregion
        /// <summary>
        /// The name comes from the mapping class's static field, so the record and its table map
        /// share one name.
        /// </summary>
        public virtual string GetTableName() => SecureScoreControlProfilesMap.tableName;
    }


}
