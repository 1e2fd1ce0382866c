/*
 * Three result-format flags, each set to true both by the constructor and in the shared Default
 * instance.
 */
using System;

namespace Zalmevan.ProductCore.Essentials.Reporting.Configuration
{
    /// <summary>
    /// settings for required data format 
    /// </summary>
    public class ResultFormatSettings
    {
        public Boolean transform { get; set; }
        public Boolean returnPagedListAlone { get; set; }
        public Boolean getCompactData { get; set; }
        public ResultFormatSettings()
        {
            transform = true;
            returnPagedListAlone = true;
            getCompactData = true;
        }

        /// <summary>
        /// Default is one static instance, so changing its properties changes them for every caller
        /// that reads it.
        /// </summary>
        public static ResultFormatSettings Default = new ResultFormatSettings { transform = true, returnPagedListAlone = true, getCompactData = true };
        
    }
   
}
