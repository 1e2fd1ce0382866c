/*
 * RPC client locality codes; rcclInvalid is fixed at 0 and the rest follow as 1 to 3.
 */
using Zalmevan.ActiveDirectory.Operations.Activity.Schema;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    public enum RpcCallClientLocalityEnum
    {
        rcclInvalid = 0,    
        rcclLocal,
        rcclRemote,
        rcclClientUnknownLocality
    }
}
