using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.Common.Extensions
{
    public static class ListExtensions
    {        
        public static void AddMany<T>(this List<T> list, params T[] elements)
        {
            list.AddRange(elements);
        }

        /// <summary>
        /// <para>Removes duplicates entries in the provided list and returns the modified list</para>
        /// </summary>
        /// <typeparam name="T">Type of list</typeparam>
        /// <param name="list">List, you need to remove the dupluicate records</param>
        public static void RemoveDuplicates<T>(this List<T> list)
        {
            // Keeps the first occurrence of each value and removes later ones, preserving order;
            // cost is quadratic.
            int indx = 0;
            while (indx < list.Count)
            {
                // Remove dupes of this item.
                Predicate<T> match = (obj) => Equals(obj, list[indx]);

                int lastIndex = list.FindLastIndex(match);

                // Only matches after indx are removed, so the current item stays.
                while (lastIndex > indx)
                {
                    // Remove.
                    list.RemoveAt(lastIndex);

                    lastIndex = list.FindLastIndex(match);
                }

                // Next index.
                indx++;
            }
        }

        /// <summary>
        /// Ignores order and counts: {1,1,2} equals {1,2,2} because only size and membership are
        /// checked.
        /// </summary>
        public static bool ListEquals<T>(this List<T> list, List<T> listToCompare)
        {
            // A null list to compare is unequal, but a null receiver throws.
            if (listToCompare == null) return false;

            if (!(list.Count == listToCompare.Count))
                return false;

            foreach (var item in list)
            {
                if (!listToCompare.Contains(item))
                    return false;
            }

            return true;
        }
    }
}
