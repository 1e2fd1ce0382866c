/*
 * Runs as an MVC action filter just before an action executes. For POST requests with a non-empty
 * body, it replaces one action argument with a fresh Newtonsoft.Json deserialization of the raw
 * request body. It turns on buffering, rewinds the body, copies it to memory, decodes it as UTF-8,
 * picks a target parameter and writes the result into ActionArguments. The body is rewound again
 * afterwards, and the base handler runs whether parsing succeeds, fails or is skipped.
 */
using Microsoft.AspNetCore.Http;
using Zalmevan.Common.Utils;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc.Filters;
using Newtonsoft.Json;


namespace Zalmevan.ProductCore.MiddleWare
{
    /// <summary>
    /// Action filter that rebinds the body-bound parameter, else the first non-string class-typed
    /// one with no binding source, from the raw JSON body. This replaces whatever model binding
    /// produced. Nulls and unknown members are ignored.
    /// </summary>
    public class BodyParserMiddleware : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            try
            {
                var request = filterContext.HttpContext.Request;
                // Buffering makes the body seekable, so it can be rewound even if model binding
                // has already read it to the end.
                request.EnableBuffering();
                var body = request.Body;
                body.Seek(0, SeekOrigin.Begin);
                try
                {
                    using var memoryStream = new MemoryStream();
                    // The copy is waited on synchronously because this override returns void and
                    // cannot await.
                    body.CopyToAsync(memoryStream).Wait();
                    byte[] rawData = memoryStream.ToArray();
                    var bodyAsText = System.Text.Encoding.UTF8.GetString(rawData);
                    // An empty body leaves the bound arguments untouched; GetString returns an
                    // empty string rather than null for zero bytes, so the empty test is what
                    // decides.
                    if (bodyAsText != null && bodyAsText != string.Empty)
                    {
                        // Lower-casing makes the match case-insensitive, so POST and post both
                        // qualify; every other method keeps its model-bound arguments.
                        if (request.Method.ToLower() == "post")
                        {
                            // A body-bound parameter is preferred; otherwise the first class-typed
                            // parameter that is not a string and not bound from another source.
                            var parameter = filterContext.ActionDescriptor.Parameters.
                                            FirstOrDefault(p => p.BindingInfo?.BindingSource?.Id == "Body")
                                            ?? filterContext.ActionDescriptor.Parameters.
                                            FirstOrDefault(p => p.ParameterType.IsClass
                                            && p.ParameterType != typeof(string)
                                            && p.BindingInfo?.BindingSource == null);
                            // Example: for Save(int id, Order o) with no binding attributes, o is
                            // chosen because int is not a class; for Save([FromBody] Order o,
                            // Extra e), o wins as the body-bound one. With no match, nothing is
                            // rebound.
                            if (parameter != null)
                            {
                                // Ignoring nulls keeps a member's default when the JSON holds null
                                // for it, and ignoring missing members lets extra JSON properties
                                // through without error; malformed JSON still throws and is logged
                                // below.
                                var parameterValue = JsonConvert.DeserializeObject(bodyAsText, parameter.ParameterType, new JsonSerializerSettings
                                {
                                    NullValueHandling = NullValueHandling.Ignore,
                                    MissingMemberHandling = MissingMemberHandling.Ignore
                                });
                                // The indexer adds or overwrites the entry by parameter name, so
                                // the model-bound value is discarded.
                                filterContext.ActionArguments[parameter.Name] = parameterValue;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // On failure the arguments stay as model binding set them, because the write
                    // above is the last step.
                    Log.Error("ERR :::: encountered error in body parser \r\n " + request.GetDisplayUrl() + " \r\n");
                    Log.Exception(ex);
                }
                finally
                {
                    // Rewinding lets anything that reads the body later start from the first byte.
                    body.Seek(0, SeekOrigin.Begin);
                    base.OnActionExecuting(filterContext);
                }
            }
            catch (Exception ex)
            {
                // Reached if buffering or seeking fails; the error is dropped and the action still
                // proceeds.
                base.OnActionExecuting(filterContext);
            }
        }
    }
    
    
}
