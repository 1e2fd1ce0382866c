// Stand-in for System.Data.Services.Client.DataServiceRequestException and DataServiceClientException
// (WCF Data Services client, .NET Framework only). Only the members the product calls. As in the real
// client, a failed save throws DataServiceRequestException whose inner DataServiceClientException holds
// the service's OData error body as its message and the HTTP status code.
using System;

namespace System.Data.Services.Client
{
    public class DataServiceRequestException : InvalidOperationException
    {
        public DataServiceRequestException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public class DataServiceClientException : InvalidOperationException
    {
        public DataServiceClientException(string message, int statusCode) : base(message)
        {
            StatusCode = statusCode;
        }

        public int StatusCode { get; }
    }
}
