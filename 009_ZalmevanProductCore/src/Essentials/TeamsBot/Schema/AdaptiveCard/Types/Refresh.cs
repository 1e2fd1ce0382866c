/*
 * Card refresh settings: the execute action to run, an expiry held as text, and the target user
 * ids.
 */
using System.Collections.Generic;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard.Actions;

namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard.Types
{
    public class Refresh
    {
        public ActionExecute Action { get; set; }
        public string Expires { get; set; }
        public List<string> UserIds { get; set; }
    }
}
