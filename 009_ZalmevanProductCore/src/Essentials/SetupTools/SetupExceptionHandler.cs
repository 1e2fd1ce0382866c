/*
 * Turns a failed HTTP response during a module setup into a logged error, a recorded progress
 * error and a thrown SetupException.
 */
using System.Net.Http;
using Zalmevan.Common.Utils;

namespace Zalmevan.ProductCore.Essentials.SetupTools;

public class SetupExceptionHandler
{

    private string moduleName;
    
    public SetupExceptionHandler(string moduleName)
    {   
        this.moduleName = moduleName;
    }

    /// <summary>
    /// Never returns normally. The error is stored in progressInfo before the throw, so anyone
    /// reading that progress sees the failed step. The response body is read by blocking on
    /// .Result.
    /// </summary>
    public void ThrowSetupException<T>(string step, HttpResponseMessage response, ProgressInfo<T> progressInfo) where T:new()
    {
        string details = $"{moduleName} setup failed at step '{step}'. HTTP Status Code: {response.StatusCode}. Status response: {response.Content.ReadAsStringAsync().Result}";
        Log.Error(details);
        progressInfo.SetError(step,details);
        throw new SetupException(step, details);
    }
}
