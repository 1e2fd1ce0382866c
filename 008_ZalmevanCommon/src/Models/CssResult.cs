/*
 * Returns a string as an MVC content result served with the text/css content type.
 */
using Microsoft.AspNetCore.Mvc;

namespace Zalmevan.Common.Models;

public class CssResult : ContentResult
{
    private const string cssContentType = "text/css";

    public CssResult(string css)
    {
        Content = css;
        ContentType = cssContentType;
    }
}
