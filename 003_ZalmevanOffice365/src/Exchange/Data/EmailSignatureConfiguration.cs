/*
 * Signature flags: None is 0, Any is bit 0, and the general and mobile signatures are bits 1-2.
 */
using System;

namespace Zalmevan.Office365.Exchange.Data
{
    [Flags]
    public enum EmailSignatureConfiguration
    {
        None=0,
        Any=1,
        GeneralSignature=2,
        MobileSignature=4
    }
}
