
namespace Zalmevan.Office365.Mgmt.Functions.SharePoint
{
    /// Class for managing distinct document library of a SharePoint site.
    /// <seealso cref="TenantMgmt" />
    public class SiteDocumentLibraryManagement : SiteLevelListManagement
    {
        /// Overload constructor to find the management object of library from servername ,sitename and library name .
        ///<param name="tenantMgmt">tenant management object <para /> Note: For more info about Creating Tenant Management object <see cref="TenantMgmt.Connect(string, string, string)"/> </param>    
        ///<param name="siteUrl">Resource site URL</param>        
        ///<param name="libraryName">Target library name</param>
        public SiteDocumentLibraryManagement(TenantMgmt tenantMgmt, string siteUrl, string libraryName) : base(tenantMgmt, siteUrl, libraryName) { }

        /// Overload constructor to find the management object of drive from servername and sitename .
        ///<param name="tenantMgmt">tenant management object <para /> Note: For more info about Creating Tenant Management object <see cref="TenantMgmt.Connect(string, string, string)"/> </param>    
        ///<param name="siteUrl">Resource site URL</param>                
        public SiteDocumentLibraryManagement(TenantMgmt tenantMgmt, string siteUrl) : base(tenantMgmt, siteUrl) { }

        /// Constructor to create document library management object instance from SiteLevelMgmt object and library name.
        ///<param name="siteLevelMgmt">SiteLevelSharePointManagement object , Eg <see cref="GroupLevelSharePointManagement.Site(string)"/>  </param>
        ///<param name="libraryName">Target library name</param>
        public SiteDocumentLibraryManagement(SiteLevelSharePointManagement siteLevelMgmt, string libraryName) : base(siteLevelMgmt, libraryName) { }

        /// Constructor to create document library management object instance from SiteLevelMgmt object 
        ///<param name="siteLevelMgmt">SiteLevelSharePointManagement object , Eg <see cref="GroupLevelSharePointManagement.Site(string)"/>  </param>
        public SiteDocumentLibraryManagement(SiteLevelSharePointManagement siteLevelMgmt) : base(siteLevelMgmt) { }

        // constructor to create document library management object instance based on existing document library object
        public SiteDocumentLibraryManagement(SiteDocumentLibraryManagement dlMgmt) : base(dlMgmt.tenantId, dlMgmt.siteUrl, dlMgmt.libraryName)
        { }
    }
}
