/*
 * Exception for Microsoft Graph failures that keeps its message and holds a status field starting
 * at zero; ProcessErrorInfo checks for a leading "RCode:" and logs any error raised while
 * checking.
 */
using System;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.Operations.Graph
{
    public class MsGraphException : Exception
    {
        string errorMessageReceived = null;

        int responseStatus = 0;

        public MsGraphException(string exception) : base(exception)
        {
            errorMessageReceived = exception;
        }

        void ProcessErrorInfo()
        {
            try
            {
                if (errorMessageReceived != null)
                {
                    if (errorMessageReceived.StartsWith("RCode:"))
                    {
                        
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error when processing GraphException. - " + ex.Message);
            }
        }
    }
}
