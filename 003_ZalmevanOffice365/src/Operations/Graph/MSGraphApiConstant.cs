namespace Zalmevan.Office365.Operations.Graph
{
    /// <summary>
    /// Microsoft Graph API versions, as the version segment of a request path.
    /// </summary>
    public static class MSGraphApiConstant
    {
        public const string GraphApiVersionV1 = "v1.0";
    }
}
