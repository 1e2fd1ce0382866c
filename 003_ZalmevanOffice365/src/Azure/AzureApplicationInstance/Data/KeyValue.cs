/*
 * Key and value strings with an optional OData type and extra untyped data stored by name.
 */
using System.Collections.Generic;

namespace Zalmevan.Office365.Azure.AzureApplicationInstance.Data;

public class KeyValue
{
    public string key { get; set; }
    public string value { get; set; }
    public IDictionary<string, object> additionalData { get; set; }
    public string oDataType { get; set; }
}
