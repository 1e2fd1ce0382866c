/*
 * Exposes two dependency-type names as public static strings, each set by the static constructor
 * to its own field name. Initialize only writes a log line, but calling it runs that constructor
 * first if it has not yet run.
 */
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.Mgmt.Functions.Config
{
    public class Office365DependencyType
    {
        public static string UserIsBeingProvisioned;
        public static string MailboxIsBeingProvisioned;

        static Office365DependencyType()
        {
            UserIsBeingProvisioned = "UserIsBeingProvisioned";
            MailboxIsBeingProvisioned = "MailboxIsBeingProvisioned";
        }

        public static void Initialize()
        {
            Log.Info("Initializing...");

        }
    }
}
