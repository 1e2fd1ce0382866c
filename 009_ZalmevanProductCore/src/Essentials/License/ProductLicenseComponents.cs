namespace Zalmevan.ProductCore.Essentials.License;

using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.EmailHandler;
using Zalmevan.ProductCore.Essentials.Tracking;

/// <summary>
/// Represents the components of a product license in the ZalmeVan application.
/// </summary>
public class ProductLicenseComponents
{
    /// <summary>
    /// Stays null until DefineLicenseComponent runs; Print dereferences it, so calling Print first
    /// throws and the exception is rethrown.
    /// </summary>
    public static LicenseComponent ProductTrial = null;
    public static string ProductTrialPackName = "ProductTrial";

    /// <summary>
    /// Store ProductTrial LicenseComponent values while initializing product to 
    /// ComputedLicenseDetails.LicenseComponents dictionary.
    /// </summary>
    public static void DefineLicenseComponent()
    {
        // Only the first call builds and registers the trial pack; any later call only logs an
        // error with the current stack trace, so the registration is never replaced.
        if (ProductTrial == null)
        {
            ProductTrial = new(
            ProductTrialPackName,
            (x) => { return true; },
            ProductTrialExpiry,
            (x) => { return true; },
            (x) => { return true; },
            (x) => { return true; },
            (x) => { return true; }
            );
            ComputedLicenseDetails.RegisterLicenseComponent(ProductTrial);
        }
        else
        {
            Log.Error($" Need to analyze the reason for e");
            Log.Error("ProductLicenseComponents " + Environment.StackTrace);
        }
    }

    /// <summary>
    /// define additional license compoments & registers with the reference
    /// </summary>
    /// <param name="productName"></param>
    public static void DefineAndRegisterProductTrial(string productName)
    {
        // Unlike DefineLicenseComponent, this builds a fresh component on every call and registers
        // it under the given product name, without touching the static ProductTrial field.
        LicenseComponent licenseComponent =
        new(
             ProductTrialPackName,
            (x) => { return true; },
            ProductTrialExpiry,
            (x) => { return true; },
            (x) => { return true; },
            (x) => { return true; },
            (x) => { return true; }
            );
        ComputedLicenseDetails.RegisterLicenseComponent(productName, licenseComponent);
        Log.Info($"ProductTrial registered for {productName}");
    }


    /// <summary>
    /// Sends product trial expiry email after the trial expiry date is reached
    /// </summary>
    /// <param name="state"></param>
    /// <returns>Returns "true"</returns>
    public static object ProductTrialExpiry(object state)
    {
        try
        {

            MailAppSettings mailAppSettings = MailAppSettings.Get();

            // Checking if the Email-Server Settings have been configured.
            if (!(mailAppSettings.productAccountEmail.IsNullOrEmpty()) && !mailAppSettings.isError)
            {
                Log.Error("Product has configured email to send trial expiry email");
                return true;
            }

            // Checking if the product is trial product
            if (ComputedLicenseDetails.Get().licenseStartDate != default)
            {
                Log.Error("Product has license so product trial expiry email not sent.");
                return true;
            }

            // The state argument must be a LicenseComponent; any other type throws here, which the
            // catch logs and reports to the tracker.
            LicenseComponent productTrialInfo = (LicenseComponent)state;

            bool trialExpiry = productTrialInfo.GetExecuteOnTrialExpiryFlag();
            string payment = trialExpiry ? "Trial" : "License";

            // The notification runs on a thread-pool task and is not awaited, so exceptions thrown
            // inside it never reach the catch below and the method returns before the mail is
            // sent.
            Task.Run(() =>
            {
                if (trialExpiry && !productTrialInfo.isLicensed)
                {
                    LicenseManagement.TrialExpiredNotification(trialExpiry);
                    Log.Info($"ProductTrialExpiry Mail Initiated to send from ");
                }
            });
        }
        catch (Exception e)
        {
            Log.Exception(e);
            Tracker.Notify("ProductTrialExpiry Exception occurred", e.Message);
        }
        // Returns true on every path, including after an exception, so callers cannot tell from
        // the result whether a notice went out.
        return true;
    }

    /// <summary>
    /// Prints the product trial information in JSON format.
    /// </summary>
    public static void Print()
    {
        try
        {
            Log.Info($" ProductTrial {ProductTrial.ToJsonString()}");
        }
        catch (Exception e)
        {

            Log.Exception(e);
            throw;
        }
    }
}
