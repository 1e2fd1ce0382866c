using System;

namespace Zalmevan.Office365.Operations.Activity.Schema
{
    /// <summary>
    /// As defined in the CA classic policies
    /// </summary>
    [Flags]
    public enum SignInNetworkTypes
    {
        /// <summary>
        /// extranet takes 2 implicitly, keeping each member a single bit; unknownFutureValue at
        /// int.MaxValue overlaps every flag.
        /// </summary>
        intranet = 1,
        extranet,
        namedNetwork = 4,
        trusted = 8,
        trustedNamedLocation = 16,
        unknownFutureValue = int.MaxValue
    }
}
