/*
 * Returns script text as an MVC content result with the application/javascript content type.
 */
using Microsoft.AspNetCore.Mvc;

namespace Zalmevan.Common.Models;

public class JavaScriptResult : ContentResult
{
    private const string ScriptContentType = "application/javascript";

    public JavaScriptResult(string script)
    {
        Content = script;
        ContentType = ScriptContentType;
    }
}
