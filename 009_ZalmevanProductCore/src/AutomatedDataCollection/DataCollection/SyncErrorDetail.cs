namespace Zalmevan.ProductCore.AutomatedDataCollection.DataCollection
{
    /// <summary>
    /// The error found in one value of a collected row. An empty detail (no status) means the value
    /// is fine.
    /// </summary>
    public class SyncErrorDetail
    {
        public StatusCode? statusCode { get; set; }
        public string message { get; set; }

        public SyncErrorDetail()
        {
        }

        public SyncErrorDetail(StatusCode statusCode, string message)
        {
            this.statusCode = statusCode;
            this.message = message;
        }
    }

    public enum StatusCode
    {
        error = 1
    }
}
