/*
 * Exception for a failed schema update that keeps the failing SQL in FailedQuery and also appends
 * it to the message after a newline and "Failed Query: ".
 */
using System;

namespace Zalmevan.ProductCore.Persistence.UpdateSchema
{
    public class SchemaUpdateException : Exception
    {
        public string FailedQuery { get; }

        public SchemaUpdateException(string message, string failedQuery)
            : base(message + "\nFailed Query: " + failedQuery)
        {
            FailedQuery = failedQuery;
        }

        public SchemaUpdateException(string message, string failedQuery, Exception innerException)
            : base(message + "\nFailed Query: " + failedQuery, innerException)
        {
            FailedQuery = failedQuery;
        }
    }
}
