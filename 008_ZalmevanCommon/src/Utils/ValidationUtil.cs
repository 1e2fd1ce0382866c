/*
 * Accepts a string only when MailAddress parses it and the parsed address equals it, so
 * display-name forms and null fail.
 */
using System.Net.Mail;

namespace Zalmevan.Common.Utils
{
    public static class ValidationUtil
    {
        public static bool IsValidEmail(this string email)
        {
            try
            {
                MailAddress addr = new MailAddress(email);
                return addr.Address == email;
            }
            catch
            {
                return false;
            }
        }
    }
}
