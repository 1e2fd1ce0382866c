/*
 * Folds a set of values with a combiner supplied by the caller after dropping nulls, and returns
 * the type's default when no value remains.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.Office365.MicrosoftTeam.Extensions
{
    public class NullableExtension
    {
        ///<summary>Aggregate method returning the default value for empty collections</summary>
        public static T AggregateWithNullSafe<T>(Func<T, T, T> aggregate, params T[] values)
        {
            // IgnoreNull is lazy, so Count, First and the foreach each run the null filter over
            // values again.
            var validValues = IgnoreNull(values);
            if (validValues.Count() == 0)
                return default(T);
            T result = validValues.First();
            // The first non-null value seeds the fold. With values 2, null and 5 and an adding
            // combiner, the result is 7.
            validValues = validValues.Skip(1);
            foreach (T value in validValues)
                result = aggregate(result, value);
            return result;
        }

        ///<summary>Returns only those values which are not null</summary>
        public static IEnumerable<T> IgnoreNull<T>(params T[] values)
        {
            // A non-nullable struct value is never null, so for such T every element passes.
            foreach (T value in values)
                if (value != null)
                    yield return value;
        }
    }
}
