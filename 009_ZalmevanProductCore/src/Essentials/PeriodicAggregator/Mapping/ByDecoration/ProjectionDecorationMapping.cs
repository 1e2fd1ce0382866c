/*
 * Single-type form of ProjectionDecorationMapping that passes T as both type arguments of the
 * two-parameter base class.
 */
using Zalmevan.Common.Constants;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;

namespace Zalmevan.ProductCore.Essentials.PeriodicAggregator.Mapping.ByDecoration
{
    public class ProjectionDecorationMapping<T> : ProjectionDecorationMapping<T, T> where T : class
    {
        public ProjectionDecorationMapping()
        {
        }
    }


}
