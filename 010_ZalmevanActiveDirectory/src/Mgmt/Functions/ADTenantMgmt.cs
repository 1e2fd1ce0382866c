namespace Zalmevan.ActiveDirectory.Mgmt.Functions
{
    /// <summary>
    /// Holds only the domain (tenant) number, which the AD management constructors take in place
    /// of a bare int.
    /// </summary>
    public class ADTenantMgmt
    {
        public int tenantId { get; set; }

        public ADTenantMgmt(int tenantId)
        {
            this.tenantId = tenantId;
        }
    }
}
