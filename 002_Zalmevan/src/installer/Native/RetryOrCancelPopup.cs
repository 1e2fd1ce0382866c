/*
 * Shows a PopupMessage in a blocking Win32 message box with Retry and Cancel buttons and maps the
 * user's choice onto RetryOrCancel.
 */
using System;
using System.Runtime.InteropServices;

namespace installer.Native
{
    public class RetryOrCancelPopup
    {
        // Define constants
        private const uint MB_RETRYCANCEL = 0x00000005;
        private const uint MB_ICONERROR = 0x00000010;
        private const int IDRETRY = 4;

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern int MessageBox(IntPtr hWnd, string text, string caption, uint type);

        /// <summary>
        /// Any result other than IDRETRY maps to Cancel, including closing the box or a failed call
        /// that returns zero. No owner window is passed.
        /// </summary>
        public static RetryOrCancel ShowDownloadErrorMessage(PopupMessage popupMessage)
        {
            // Display the message box
            int result = MessageBox(IntPtr.Zero, popupMessage.Message, popupMessage.Title, MB_RETRYCANCEL | MB_ICONERROR);

            // Check if the user selected "Retry"
            if (result == IDRETRY)
            {
                return RetryOrCancel.Retry;
            }
            else
            {
                return RetryOrCancel.Cancel;
            }
        }
    }
}
