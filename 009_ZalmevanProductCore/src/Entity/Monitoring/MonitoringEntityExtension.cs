/*
 * Extension methods that use the id property mappings registered with MonitoringEntityManager to
 * read a monitoring entity's mapped id values or to load the single monitored entity those values
 * point to.
 */
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using NHibernate.Criterion;
using System;
using Zalmevan.ProductCore.Entity.Tracking;
using System.Collections.Generic;
using System.Reflection;

namespace Zalmevan.ProductCore.Entity.Monitoring
{
    public static class MonitoringEntityExtension
    {
        public static List<object> GetMappedIdValues<M>(this M mEntity) where M : class, IMonitoringEntity
        {
            List<object> mappedIdValues = new List<object>();
            // Values follow the enumeration order of the mapping's keys, which are the
            // monitoring-side properties.
            foreach (PropertyInfo p in MonitoringEntityManager.GetMappedIdProperties(mEntity.GetType()).Keys)
                mappedIdValues.Add(p.GetValue(mEntity));
            return mappedIdValues;
        }

        public static object MonitoredEntity<M>( this M mEntity) where M : class, IMonitoringEntity
        {
            Type tMonitored = MonitoringEntityManager.GetMonitoredEntityTypeOf<M>();

            using (ISession session = DBService.GetSession(false))
            {
                ICriteria crit = session.CreateCriteria(tMonitored);                
                // The EntityTracker restriction for the entity's ScopeId is combined with one
                // equality per mapped id pair: the monitored property name must equal the
                // monitoring entity's value.
                crit.Add(EntityTracker.GetEntityRestrictionsFor<M>(mEntity.ScopeId));
                foreach (KeyValuePair<PropertyInfo, PropertyInfo> kvp in MonitoringEntityManager.GetMappedIdProperties<M>())
                    crit.Add(Restrictions.Eq(kvp.Value.Name, kvp.Key.GetValue(mEntity)));
                var result = crit.List();
                // Zero matches and more than one match both give null.
                return result != null && result.Count == 1 ? result[0] : null;
            }
        }
    }
}
