/*
 * Fetches the subscribed SKU list from Microsoft Graph's v1.0 subscribedSkus endpoint through
 * GraphApiHttpClient.Get, passing tenant id 1, and returns the result as an untyped object.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.Office365.Util;
using Zalmevan.ProductCore.Persistence;
using HtmlAgilityPack;
using Microsoft.Graph;
using NHibernate.Loader.Custom;
using NHibernate.Mapping;
using NHibernate.SqlCommand;
using Npgsql.PostgresTypes;
using Polly;
using Quartz.Util;

namespace Zalmevan.Office365.Operations.Graph;

public class LicensingClient
{
    public static object GetSubscriptionInfo()
    {
        string url = "https://graph.microsoft.com/v1.0/subscribedSkus";
        return GraphApiHttpClient.Get(tenantId: 1, url);
    }
}
