namespace Zalmevan.ProductCore.Essentials.License
{
    /// <summary>
    /// An item that the licence can put on hold (alert policies, scheduled reports): its status and
    /// who added it, the columns that the on-hold notice reports filter on.
    /// </summary>
    public interface ILicenseable
    {
        int status { get; set; }
        long addedBy { get; set; }
    }
}
