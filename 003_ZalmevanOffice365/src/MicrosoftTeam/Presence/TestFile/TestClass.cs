/*
 * Holds ad hoc database helpers. One deletes statistics of a given type for a tenant and period
 * from a start time onward. Another projects two columns of Teams member rows for a fixed tenant
 * and object id and logs each row as JSON.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.MicrosoftTeam.PersistentObjects;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Persistence;
using Npgsql;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Mapping;

namespace Zalmevan.Office365.MicrosoftTeam.Presence.TestFile;


public class TestClass
{
    /// <summary>
    /// Builds an HQL delete against the entity named by T. Period and tenant are written into the
    /// query text, while startTime is a bound parameter. Rows dated at or after startTime are
    /// removed, and ExecuteUpdate returns the count that is logged.
    /// </summary>
    private static void RemoveStaleStat<T>(int tenantId, DateTime startTime, int periodType)
    {
        using (ISession session = DBService.GetSession(false))
        {
            string queryString = $"delete from {typeof(T).Name} " +
                                 $"where {"Period"}={periodType} and {"TenantId"}={tenantId} and {"Date"}>=:startTime";
            var query = session.CreateQuery(queryString)
                .SetParameter("startTime", startTime);
            int ROWS = query.ExecuteUpdate();
            Log.Enabled($"delete query response: {ROWS}");
        }
    }
    private static void print1()
    {
    }
    
    public static void test2()
    {
        // Only assigns a JSON-like literal to a local variable.
        string jsonString = @"{
      'status_code': 200,
      'status_text': 'matches found',
      'data': [{
         'company': {
           'id': '1',
           'value': '20',
           'companyId': '2001',}
         },
         {
         'company': {
           'id': '2',
           'value': '20',
           'companyId': '2002',}
         },
         {
         'company': {
           'id': '3',
           'value': '30',
           'companyId': '2003',}
         },]
       }";
    }
    /// <summary>
    /// Calls test2, then queries TeamsMembersView for tenant 1 and one fixed objectId.
    /// </summary>
    public static void Test1()
    {
        test2();
        Log.Info("test1() called");
        var projectionList = Projections.ProjectionList();
        projectionList.Add(Projections.Property("teamsId"))
            .Add(Projections.Property("objectId"));
        using (ISession session = DBService.GetSession(false))
        {
            var criteria = session.CreateCriteria<TeamsMembersView>();
            criteria.Add(Restrictions.Eq("tenantId", 1))
                .Add(Restrictions.Eq("objectId", new Guid("64a2f8f0-3e1e-40c8-ae77-c08591e5e638")));
        
            // With two projected properties, each result item is an object[] holding teamsId and
            // objectId.
            criteria.SetProjection(projectionList);
            IList<object> list=criteria.List<object>();
            foreach (var i in list)
            {
                var si=(object[])i;
                Log.Info("item : "+i.ToJsonString());
            }
        }

 
        

    }
}
