/*
 * Builds an HTML unordered list by wrapping each string, in list order, in li tags inside ul; an
 * empty list gives "<ul></ul>".
 */
using System.Text;

namespace Zalmevan.Common.Utils
{
    public class HtmlUtil
    {
        public static string UnorderedList(List<string> list)
        {
            var sb = new StringBuilder();
            sb.Append("<ul>");
            foreach (var item in list)
            {
                sb.Append($"<li>{item}</li>");
            }
            sb.Append("</ul>");
            return sb.ToString();
        }
    }
}
