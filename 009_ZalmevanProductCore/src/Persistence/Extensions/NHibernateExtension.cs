/*
 * Tags NHibernate queries, criteria and raw SQL with a JSON block comment holding a timeout in
 * seconds and a cancellable flag, and strips block comments from raw SQL. The IQuery and ICriteria
 * overloads also apply the timeout, while the string overload only puts the comment in front of
 * the text.
 */
using NHibernate;

namespace Zalmevan.ProductCore.Persistence.Extensions
{
    public static class NHibernateExtension
    {
        public static IQuery SetTimeoutWithComment(this IQuery Query, int Seconds, bool Cancellable = true)
        {
            var _comment = new { timeout = Seconds, cancellable = Cancellable };

            var json_comment = System.Text.Json.JsonSerializer.Serialize(_comment);

            return Query.SetTimeout(Seconds).SetComment(json_comment);
        }

        public static ICriteria SetTimeoutWithComment(this ICriteria Criteria, int Seconds, bool Cancellable = true)
        {
            var _comment = new { timeout = Seconds, cancellable = Cancellable };

            var json_comment = System.Text.Json.JsonSerializer.Serialize(_comment);

            return Criteria.SetTimeout(Seconds).SetComment(json_comment);
        }

        public static string SetTimeoutComment(this string RawQuery, int Seconds, bool Cancellable = true)
        {
            var _comment = new { timeout = Seconds, cancellable = Cancellable };

            var json_comment = System.Text.Json.JsonSerializer.Serialize(_comment);

            var comment = "/* " + json_comment + " */ ";

            return comment + RawQuery;
        }

        public static string RemoveComment(this string RawQuery)
        {
            var pattern = @"\/\*.*?\*\/";

            var query = System.Text.RegularExpressions.Regex.Replace(RawQuery, pattern, string.Empty, System.Text.RegularExpressions.RegexOptions.Singleline);

            return query;
        }
    }
}
