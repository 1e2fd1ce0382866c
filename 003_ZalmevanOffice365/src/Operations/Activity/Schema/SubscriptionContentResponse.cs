/*
 * Holds one content listing entry, its type, id and retrieval URI, plus creation and expiration
 * times, with no behaviour.
 */
using Zalmevan.Common.Utils;
using System;

namespace Zalmevan.Office365.Operations.Activity.Schema
{
    public class SubscriptionContentResponse
    {
        public string contentType { get; set; }
        public string contentId { get; set; }
        public string contentUri { get; set; }


        public DateTime contentCreated { get; set; }
        public DateTime contentExpiration { get; set; }
    }
}
