/*
 * Closes the two-type PeriodicDataCruncher in two ways: PeriodicDataCruncher<T> uses T for both
 * type arguments, while SubPeriodicDataCruncher<F, T> keeps both open. Each implements
 * IPeriodicDataCruncher and forwards an optional custom key to the base constructor, passing null
 * when none is given.
 */
using NHibernate;
using NHibernate.Transform;
using NHibernate.Linq;
using NHibernate.Criterion;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.PeriodicAggregator.Mapping.ByDecoration;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Persistence;

namespace Zalmevan.ProductCore.Essentials.PeriodicAggregator
{
    public class PeriodicDataCruncher<T> : PeriodicDataCruncher<T, T>, IPeriodicDataCruncher
        where T : class
    {
        public PeriodicDataCruncher() : base(null) { }
        public PeriodicDataCruncher(string customKey) : base(customKey) { }
    }

    public class SubPeriodicDataCruncher<F, T> : PeriodicDataCruncher<F, T>, IPeriodicDataCruncher
         where F : class
         where T : class
    {
        public SubPeriodicDataCruncher() : base(null) { }
        public SubPeriodicDataCruncher(string customKey) : base(customKey) { }
    }
}
