/*
 * Rounds an integer to the nearest multiple of a step by choosing the closer of the two
 * surrounding multiples.
 */
using System;

namespace Zalmevan.Office365.MicrosoftTeam.Extensions
{
    public static class IntExtension
    {
        public static int RoundOffByMultiplesOf(this int source, int multiplesOf)
        {
            // For 17 and 5, num1 is 15 and num2 is 20, so the result is 15. A multiplesOf of zero
            // throws DivideByZeroException.
            var num1 = (source / multiplesOf) * multiplesOf;
            var num2 = num1 + multiplesOf;
            return source.RoundOffByNearestNums(num1, num2);
        }

        /// <summary>
        /// Returns the first entry closest to source, because only a strictly smaller difference
        /// replaces it. For example, 15 between 10 and 20 gives 10. An empty array throws at
        /// numbers[0].
        /// </summary>
        public static int RoundOffByNearestNums(this int source, params int[] numbers)
        {
            var difference = Int32.MaxValue;
            var nearestNum = numbers[0];
            foreach (var currentNum in numbers)
            {
                if (Math.Abs(source - currentNum) < difference)
                {
                    difference = Math.Abs(source - currentNum);
                    nearestNum = currentNum;
                }
            }
            return nearestNum;
        }
    }
}
