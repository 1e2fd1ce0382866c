/*
 * Pulls JSON settings out of a block comment in a SQL string and returns them with the query text
 * left after every complete block comment is removed. It returns null for blank input, when no
 * comment yields settings, or when anything throws.
 */
using System.Text;
using System.Text.Json;
using Zalmevan.Common.Utils;

public class QueryCommentMetadata
{
    /// <summary>
    /// System.Text.Json matches names case-sensitively by default, so the comment's JSON keys must
    /// be spelled exactly like these properties.
    /// </summary>
    public int timeout { get; set; }
    public bool cancellable { get; set; }
    public string rawQuery { get; set; }
    // parse the sql string with comments, extract and return the comment sections as QueryCommentMetadata object.
    public static QueryCommentMetadata TryParseQuery(string sql)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(sql))
                return null;

            sql = sql.TrimStart();
            var queryWithoutComments = new StringBuilder();
            QueryCommentMetadata metadata = null;
            int i = 0;

            while (i < sql.Length)
            {
                int commentStart = sql.IndexOf("/*", i);
                if (commentStart == -1)
                {
                    queryWithoutComments.Append(sql.Substring(i));
                    break;
                }

                if (commentStart > i)
                {
                    queryWithoutComments.Append(sql.Substring(i, commentStart - i));
                }

                int commentEnd = sql.IndexOf("*/", commentStart + 2);
                if (commentEnd == -1)
                {
                    // An unclosed comment ends the scan, so text from it onward is left out of
                    // rawQuery.
                    break;
                }

                if (metadata == null)
                {
                    string commentContent = sql.Substring(commentStart + 2, commentEnd - commentStart - 2).Trim();
                    if (commentContent.StartsWith("{") && commentContent.EndsWith("}"))
                    {
                        metadata = ExceptionUtil.Try(() => JsonSerializer.Deserialize<QueryCommentMetadata>(commentContent), null);

                    }
                }

                i = commentEnd + 2;
            }
            if (metadata != null) metadata.rawQuery = queryWithoutComments.ToString().Trim();
            return metadata;
        }
        catch (Exception)
        {
        }
        return null;
    }
}
