/*
 * Turns a raw domain-connection error message into display text, returns it, and also stores it in
 * the static ErrorInfo, which holds the latest result.
 */
using System;


namespace Zalmevan.ActiveDirectory.Helpers
{
    public class ADConnectionErrorHandler
    {
        public static string ErrorInfo;
        public static string ErrorDisplayINfo(string errorInfo,string errorcode="")
        {
            
            // Matches case-insensitively, with or without a trailing CRLF. errorInfo must not be
            // null, because Equals is called on it.
            if (errorInfo.Equals("The server is not operational.\r\n", StringComparison.OrdinalIgnoreCase)|| errorInfo.Equals("The server is not operational.", StringComparison.OrdinalIgnoreCase))
            {
                ErrorInfo = "Domain connection failed due to an invalid or unreachable DNS. Error code: '" + errorcode + "'" ;
                return ErrorInfo;
            }
            else if (errorInfo.Equals("Domain present", StringComparison.OrdinalIgnoreCase))
            {
                ErrorInfo = "Your Domain is already Present";
                return ErrorInfo;
            }
            else
            {
                // Other messages get the code appended without quotes: "Access is denied." with
                // code "5" gives "Access is denied. Error code: 5".
                ErrorInfo = errorInfo + " Error code: "+ errorcode;
                return ErrorInfo;
            }
                
        }
    }
}
