namespace Zalmevan.ProductCore.Utils
{
    /// <summary>
    /// The HTTP method of a request sent through HttpClientUtil (GetHttpMethod gives its name).
    /// </summary>
    public enum HttpAction
    {
        Get,
        Post,
        Put,
        Patch,
        Delete
    }
}
