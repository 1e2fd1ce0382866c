/*
 * Two flags: whether to fetch a result count and whether to send that count in the response.
 */
using System;

namespace Zalmevan.ProductCore.Essentials.Reporting.Configuration
{
    /// <summary>
    /// settings
    /// </summary>
    public class ResultCountSettings
    {
        public Boolean getCount { get; set; }
        public Boolean sendCountInResponse { get; set; } 
    }
}
