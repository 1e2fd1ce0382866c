/*
 * Holds one process-wide IWebHostEnvironment in a static property, which each new instance
 * overwrites with the environment it is given.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.FileProviders;

namespace Zalmevan.Configurations
{
    public class AppHostedEnvironment
    {
        public static IWebHostEnvironment HostEnvironment { get; set; }

        public AppHostedEnvironment(IWebHostEnvironment webHostEnvironment)
        {
            HostEnvironment = webHostEnvironment;
        }
    }
}
