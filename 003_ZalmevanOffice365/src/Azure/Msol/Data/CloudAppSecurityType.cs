/*
 * Cloud app security session modes 1-3, with unknownFutureValue at int.MaxValue.
 */
namespace Zalmevan.Office365.Azure.Msol.Data
{
    public enum CloudAppSecurityType
    {
        McasConfigured = 1,
        MonitorOnly =2,
        BlockDownloads =3,
        unknownFutureValue = int.MaxValue
    }
}
