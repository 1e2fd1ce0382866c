using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.Aggregation
{
    public class AggregationOperations
    {
        /// <summary>
        /// Finds the Max from the source column
        /// T is the data type of the column
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="objectRows"></param>
        /// <param name="sourceType"></param>
        /// <param name="propertyName"></param>
        /// <returns></returns>
        public static T FindMax<T>(List<object> objectRows, Type sourceType, string propertyName) where T : IComparable<T>
        {
            // With no rows the loop never runs, so the result is default(T), for example 0 for
            // int.
            T max = default(T);

            var first = true;

            foreach (var eachRow in objectRows)
            {
                // Each value is converted to T first, so a column of type long can be read as int
                // through Convert.ChangeType.
                var temp = (T)Convert.ChangeType(sourceType.GetProperty(propertyName).GetValue(eachRow), typeof(T));

                max = GetMax(temp, max, first);

                // The first row is taken as is, so the comparison never uses the default(T)
                // starting value.
                if (first) first = false;
            }

            return max;
        }

        /// <summary>
        /// Finds the Min from the source column
        /// T is the data type of the column
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="objectRows"></param>
        /// <param name="sourceType"></param>
        /// <param name="propertyName"></param>
        /// <returns></returns>
        public static T FindMin<T>(List<object> objectRows, Type sourceType, string propertyName) where T : IComparable<T>
        {
            // With no rows the result is default(T), not an error.
            T min = default(T);

            var first = true;

            foreach (var eachRow in objectRows)
            {
                var temp = (T)Convert.ChangeType(sourceType.GetProperty(propertyName).GetValue(eachRow), typeof(T));

                min = GetMin(temp, min, first);
                if (first) first = false;
            }

            return min;
        }

        /// <summary>
        /// Compares the 2 Values and returns the greater
        /// Returns value1 when it is the first value
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="value1"></param>
        /// <param name="value2"></param>
        /// <param name="isfirst"></param>
        /// <returns></returns>
        public static T GetMax<T>(T value1, T value2, bool isfirst) where T : IComparable<T>
        {
            // CompareTo below 1 means less than or equal. On a tie the value already held is kept.
            if (!isfirst && value1.CompareTo(value2) < 1) return value2;
            else return value1;
        }

        /// <summary>
        /// Compares the 2 Values and returns the lower
        /// Returns value2 in default case
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="value1"></param>
        /// <param name="value2"></param>
        /// <param name="isfirst"></param>
        /// <returns></returns>
        public static T GetMin<T>(T value1, T value2, bool isfirst) where T : IComparable<T>
        {
            // On a tie the new value is returned; with equal values either one gives the same
            // result.
            if (isfirst || value1.CompareTo(value2) < 1) return value1;
            else return value2;
        }

        /// <summary>
        /// Finds the sum of the given column
        /// </summary>
        /// <param name="objectList"></param>
        /// <param name="sourceType"></param>
        /// <param name="propertyName"></param>
        /// <returns></returns>
        public static int FindSum(List<object> objectList, Type sourceType, string propertyName)
        {
            // The sum is an int, so a large total can overflow without a checked context.
            int sum = 0;

            foreach (var eachRow in objectList)
            {
                // Each value is turned into text and parsed, so it must be an integer string:
                // "3.5" or a null value throws, and nothing is caught here.
                sum += int.Parse(sourceType.GetProperty(propertyName).GetValue(eachRow)?.ToString());
            }

            return sum;
        }
    }
}
