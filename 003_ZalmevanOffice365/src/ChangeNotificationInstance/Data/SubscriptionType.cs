/*
 * Kinds of change-notification subscription; CallRecord is the only one, with value 0.
 */
using Microsoft.Graph;
using Newtonsoft.Json;
using System.Text.Json;
using static System.Net.Mime.MediaTypeNames;

namespace Zalmevan.Office365.ChangeNotificationInstance.Data
{
    public enum SubscriptionType {
        CallRecord
    }
}
