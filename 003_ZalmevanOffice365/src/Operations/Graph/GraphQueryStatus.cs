namespace Zalmevan.Office365.Operations.Graph
{
    /// <summary>
    /// Values of GraphResponse.status that callers test for: the HTTP status of a good answer, and
    /// -1, which GraphClient sets when a request got no HTTP response at all (a network failure
    /// that is worth trying again).
    /// </summary>
    public static class GraphQueryStatus
    {
        public const int Success = 200;
        public const int Retry = -1;
    }
}
