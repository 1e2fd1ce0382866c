/*
 * Turns the thread's last Win32 error, as recorded by P/Invoke calls that set it, into a thrown
 * .NET exception. A code of zero means no error, and the method returns without doing anything.
 */
using System.Runtime.InteropServices;

namespace Zalmevan.ProductCore.Essentials.Certificate.Crypto
{
    internal static class Win32ErrorHelper
    {
        internal static void ThrowExceptionIfGetLastErrorIsNotZero()
        {
            int win32ErrorCode = Marshal.GetLastWin32Error();
            if (win32ErrorCode != 0)
            {
                Marshal.ThrowExceptionForHR(HResultFromWin32(win32ErrorCode));
            }
        }

        private static int HResultFromWin32(int win32ErrorCode)
        {
            if (win32ErrorCode > 0)
                win32ErrorCode = (win32ErrorCode & 0x0000FFFF) | (7 << 16) | unchecked((int) 0x80000000);

            return win32ErrorCode;
        }
    }
}
