/*
 * Data record for an add-in: an optional id, type text and key-value properties.
 */
using System;
using System.Collections.Generic;

namespace Zalmevan.Office365.Azure.AzureApplicationInstance.Data;

public class AddIn
{
    public Guid? id { get; set; }
    public IEnumerable<KeyValue> properties { get; set; }
    public string type { get; set; }
}
