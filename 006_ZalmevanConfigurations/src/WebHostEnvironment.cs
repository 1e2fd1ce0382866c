/*
 * A settable IWebHostEnvironment whose content root and its file provider default to the app base
 * directory. Reassigning ContentRootPath later does not update ContentRootFileProvider, and the
 * other members start null.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.FileProviders;
using System;

namespace Zalmevan.Configurations
{
    public class WebHostEnvironment : IWebHostEnvironment
    {
       public string EnvironmentName { get; set ; }
        public string ContentRootPath { get ; set ; } = AppContext.BaseDirectory;
        public IFileProvider ContentRootFileProvider { get; set; } = 
            new PhysicalFileProvider(AppContext.BaseDirectory);
        public string ApplicationName { get ; set ; }
        public string WebRootPath { get ; set ; }
        public IFileProvider WebRootFileProvider { get ; set ; }
    }
}
