/*
 * Opens a database session on construction and builds criteria for the given type with delegation
 * rules applied. Run the criteria before Dispose, because Dispose closes the session the criteria
 * belongs to.
 */
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using System;

namespace Zalmevan.ProductCore.Essentials.Delegation
{
    public class DelegatedCriteria : IDisposable
    {
        private ISession session;
        private Type type;
        public DelegatedCriteria(Type type)
        {
            session = DBService.GetSession();
            this.type = type;
        }

        public ICriteria Criteria()
        {
            var criteria = session.CreateCriteria(type);
            DelegationRuleManager.UpdateDelegationRules(criteria, true);

            return criteria;
        }

        public void Dispose()
        {
            session.Dispose();
        }
    }
}
