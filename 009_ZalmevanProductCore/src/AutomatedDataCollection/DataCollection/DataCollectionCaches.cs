/*
 * Declares a public class that has no fields or methods of its own.
 */
using System.Collections.Concurrent;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;

namespace Zalmevan.ProductCore.AutomatedDataCollection.DataCollection
{
    public class DataCollectionCaches
    {
    }
}
