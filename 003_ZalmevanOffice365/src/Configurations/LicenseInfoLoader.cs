/*
 * Reads the SubscriptionInfo, ServicePlansInfo and ServiceType sheets of one Excel file, passing
 * each row to the Prepare method of its type.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.ExcelToTable;

namespace Zalmevan.Office365.Configurations
{
    public class LicenseInfoLoader
    {
        public static void Load(string configFile)
        {
            ExcelLoader.LoadExcelSheet1<SubscriptionInfo>(configFile, "SubscriptionInfo",  subscriptionInfo =>
            {
                SubscriptionInfo.Prepare(subscriptionInfo);
                return true;
            });
            ExcelLoader.LoadExcelSheet1<ServicePlansInfo>(configFile, "ServicePlansInfo", servicePlanInfo =>
            {
                ServicePlansInfo.Prepare(servicePlanInfo);
                return true;
            });
            ExcelLoader.LoadExcelSheet1<ServiceType>(configFile, "ServiceType", serviceType =>
            {
                ServiceType.Prepare(serviceType);
                return true;
            });
            
            // Runs after the sheets so rows read from the file take precedence; it only adds
            // built-in service types whose id is still missing.
            ServiceType.AddConfigDataInCatch();
        }
    }
}
