using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace Zalmevan.Common.Utils
{
    public class RandomUtil
    {
        private const string Lowercase = "abcdefghijklmnopqrstuvwxyz";
        private const string Uppercase = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        private const string Digits = "0123456789";
        private const string Symbols = "!@#$%^&*()-_=+[]{}";

        public static Guid Guid()
        {
            return System.Guid.NewGuid();
        }

        public static string GuidAsString()
        {
            return System.Guid.NewGuid().ToString();
        }

        /// <summary>
        /// A new Guid as URL-safe Base64 text of 22 characters ('-' and '_' in place of '+' and
        /// '/', no padding).
        /// </summary>
        public static string GuidAsBase64()
        {
            return Convert.ToBase64String(System.Guid.NewGuid().ToByteArray())
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// Random password of the given length from a cryptographic source. A length of four or
        /// more holds at least one lower-case letter, upper-case letter, digit and symbol.
        /// </summary>
        public static string GeneratePassword(int length)
        {
            string[] sets = { Lowercase, Uppercase, Digits, Symbols };
            string all = string.Concat(sets);
            var chars = new List<char>(length);
            foreach (var set in sets.Take(length))
            {
                chars.Add(set[RandomNumberGenerator.GetInt32(set.Length)]);
            }
            while (chars.Count < length)
            {
                chars.Add(all[RandomNumberGenerator.GetInt32(all.Length)]);
            }
            // Shuffled so that the one character of each set is not always at the front.
            for (int i = chars.Count - 1; i > 0; i--)
            {
                int j = RandomNumberGenerator.GetInt32(i + 1);
                (chars[i], chars[j]) = (chars[j], chars[i]);
            }
            return new string(chars.ToArray());
        }
    }
}
