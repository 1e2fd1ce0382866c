/*
 * Contract for supplying default request headers as value factories, plus an access token.
 */
namespace Zalmevan.Common.FlurlClient.Abstractions;

public abstract class FlurlDefaults
{
    public abstract Dictionary<string,Func<object>> GetDefaultHeader();
    
    public abstract string GetAccessToken();
}
