/*
 * Loads the first persisted row of the entity named by statType, inside a delegation user context
 * that is disposed once the query returns.
 */
using Zalmevan.ProductCore.Essentials.Delegation;
using NHibernate;
using NHibernate.Criterion;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.Reporting.Dashboard {
    class DashboardStatsRetriver {
        public static object Get(string statType) {
            using(DelegationContext.User()) {

            var session = Persistence.DBService.GetSession();
            var stat = session.CreateCriteria(statType).List()[0];
            return stat;
            }
        }
    }
}
