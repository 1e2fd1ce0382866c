/*
 * Maps controller routes under an office365 path prefix on a web application, logging and
 * rethrowing any failure, and holds one process-wide token provider slot that callers fill by
 * registering.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Office365.PersistentObjects;
using Microsoft.AspNetCore.Builder;
using System;
using Microsoft.IdentityModel.Tokens;

namespace Zalmevan.Office365
{
    public static class Office365ServiceExtension
    {
        public static WebApplication UseOffice365EndPoint(this WebApplication webApplication, string? DefaultController = null)
        {
            try
            {
                webApplication.UseEndpoints(endpoints => {
                    // For example, office365/Mail/Send/5 reaches the Mail controller's Send action
                    // with id 5, and a missing action falls back to Index.
                    endpoints.MapControllerRoute(
                        "office365",
                        "office365/{controller}/{action=Index}/{id?}"); });
                return webApplication;
            } catch(Exception ex)
            {
                Log.Exception(ex);
                throw;
            }
        }
    }

    public class Services
    {
        /// <summary>
        /// Stays null until registration, and a later registration replaces the earlier provider.
        /// </summary>
        public static ITokenProvider? TokenProvider;

        public static void RegisterTokenProvider(ITokenProvider tokenProvider)
        {
            TokenProvider = tokenProvider;
        }
    }
}
