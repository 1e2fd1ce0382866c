/*
 * QR code kinds are bits 1 and 2, so 3 means both.
 */
using System;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.Data
{
    [Flags]
    public enum AuthQRType
    {
        None,
        standardQRCode,
        temporaryQRCode
    }
}
