/*
 * Exception for failed HTTP calls that keeps the status code and the raw body. It reads the body
 * as JSON holding an Error object, whose Message and InnerError give the exception's message and
 * inner exception message. When those are missing, it falls back to the raw content.
 */
using System;
using System.Net;
using Zalmevan.Configurations;
using Zalmevan.Common.Extensions;

namespace Zalmevan.ProductCore.Utils {
    public class HttpClientUtilException : Exception {
        public HttpStatusCode HttpStatusCode { get; set; }
        public string Content { get; set; }
        public Error? Error { get; set; }

        /// <summary>
        /// The body is parsed three times: for the message, for the inner message and for Error. If
        /// Error.Message is "Denied" and InnerError.Message is "Expired", Message is "Denied" and
        /// InnerException.Message is "Expired".
        /// </summary>
        public HttpClientUtilException(HttpStatusCode httpStatusCode, string content) : base(
            GetErrorMessage(content), new Exception(GetInnerErrorMessage(content))) {
            HttpStatusCode = httpStatusCode;
            Content = content;
            Error = GetError(content);
        }

        private static string GetErrorMessage(string content) {
            var error = GetError(content);
            return error?.Message ?? content;
        }

        private static string GetInnerErrorMessage(string content) {
            var error = GetError(content);
            // Falls back from the inner error's message to the outer message, then to the raw
            // content.
            return error?.InnerError?.Message ?? error?.Message ?? content;
        }

        public static Error? GetError(string content) {
            var errorinfo = content.DeserializeFromJson<ErrorInfo>();
            return errorinfo.Error;
        }
    }

    /// <summary>
    /// Matches a JSON body whose top-level Error member holds the error details.
    /// </summary>
    public class ErrorInfo {
        public Error? Error;
    }

    public class Error {
        public string? Code { get; set; }
        public string? Message { get; set; }
        public string? Target { get; set; }
        public IEnumerable<ErrorDetail>? Details { get; set; }
        public Error? InnerError { get; set; }
        public string? ThrowSite { get; set; }

        public string? RequestId { get; set; }
        public string? ClientRequestId { get; set; }
        public IDictionary<string, object>? AdditionalData { get; set; }
    }

    public class ErrorDetail {
        public string? Code { get; set; }
        public string? Message { get; set; }
        public string? Target { get; set; }
        public IDictionary<string, object>? AdditionalData { get; set; }
    }
}
