/*
 * Reverses the characters of a string and uppercases the result with the current culture; null
 * input throws.
 */
using Zalmevan.Common;
using System;
using System.Linq;

namespace Zalmevan.ProductCore.Essentials.Mgmt.Input
{
    public static class StringManipulator
    {
        public static string ReverseString(string name)
        {
            var output = string.Join("", name.Reverse());
            output = output.ToUpper();
            return output;
        }
    }
}
