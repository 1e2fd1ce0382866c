/*
 * Turns a live ICriteria into a DetachedCriteria and clears the wrapped criteria's session, so it
 * can later run in another session.
 */
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Impl;

namespace Zalmevan.ProductCore.Persistence.Extensions.Paging
{
    public class ConvertedDetachedCriteria : DetachedCriteria
    {
        public ConvertedDetachedCriteria(ICriteria criteria)
         : base((CriteriaImpl)criteria, criteria)
        {
            CriteriaImpl c = (CriteriaImpl)criteria;
            c.Session = null;
        }
    }
}
