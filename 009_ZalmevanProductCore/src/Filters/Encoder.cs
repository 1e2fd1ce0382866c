using System;

namespace Zalmevan.ProductCore.Filters
{
    /// <summary>
    /// The response side of the web client's wire encoding (ResponseTransformerMiddleware). The
    /// encoding and its key belong to the web client, which is not part of this source: with
    /// encoding on, a response can't be encoded and the request fails. The shipped app.config
    /// turns encoding off ("disableEncode").
    /// </summary>
    public static class Encoder
    {
        public static string XorEncryptWithBase64(string text, Type returnType)
        {
            throw new NotSupportedException("The web client's wire encoding is not part of this source; set disableEncode in app.config.");
        }
    }
}
