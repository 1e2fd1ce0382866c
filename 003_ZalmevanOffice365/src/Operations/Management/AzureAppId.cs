/*
 * Exposes fixed Azure application identifier strings as public static fields, one per service, so
 * other code can refer to a service application by its identifier.
 */
namespace Zalmevan.Office365.Operations.Management
{
    public class AzureAppId
    {
        public static string WindowsAzureActiveDirectory = "00000002-0000-0000-c000-000000000000";
        public static string Office365ManagementAPI = "c5393580-f805-4401-95e8-94b7a6ef2fc2";
        public static string MicrosoftGraph = "00000003-0000-0000-c000-000000000000";
        public static string WindowsAzureServiceManagementAPI = "797f4846-ba00-4fd7-ba43-dac1f8f63013";
        public static string Office365SharepointOnline = "00000003-0000-0ff1-ce00-000000000000";
    }
}
