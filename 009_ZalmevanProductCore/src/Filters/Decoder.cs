using System;

namespace Zalmevan.ProductCore.Filters
{
    /// <summary>
    /// The request side of the web client's wire encoding (RequestTransformerMiddleware). The
    /// encoding and its key belong to the web client, which is not part of this source: with
    /// encoding on, an encoded request body can't be read and the request fails. The shipped
    /// app.config turns encoding off ("disableEncode").
    /// </summary>
    public static class Decoder
    {
        public static string CustomDecode(string text)
        {
            throw new NotSupportedException("The web client's wire encoding is not part of this source; set disableEncode in app.config.");
        }
    }
}
