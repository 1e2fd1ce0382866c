/*
 * Holds one page of results together with its __next string.
 */
using System.Collections.Generic;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService;

public class RwsResult<T>
{
    // ReSharper disable once InconsistentNaming
    public string __next;
    public List<T> results;
}
