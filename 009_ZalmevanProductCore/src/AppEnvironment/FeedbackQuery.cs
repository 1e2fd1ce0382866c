using Zalmevan.Common.Utils;
using System;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.AppEnvironment
{
    /// <summary>
    ///  Class contains the feedback query functionalities
    /// </summary>
    public class FeedbackQuery
    {
        /// <summary>
        /// This collection stores the information about the category selected by the tenant while submitting the question
        /// key -> category, values -> sentRequestTime
        /// </summary>
        public static Dictionary<string, DateTime> feedBackQueryInfo = new Dictionary<string, DateTime>();

        /// <summary>
        /// This function initializes the feedBackQueryInfo from the tenant settings
        /// </summary>
        public static void init()
        {
            try
            {
                // May set the field to null if the property is absent; UpdateFeedBackQueryInfo
                // recreates it.
                feedBackQueryInfo = ProductSettings.GetCustomProperty<Dictionary<string, DateTime>>("feedBackQueryInfo");
            }
            catch (Exception ex) {
                Log.Error("Error on initializing feedbackquery");
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// This function updates the feedback query information
        /// </summary>
        /// <param name="trackerCategory">category</param>
        /// <param name="sentRequestTime"> Time when request is submitted </param>
        public static object UpdateFeedBackQueryInfo(string trackerCategory, DateTime sentRequestTime)
        {
            try
            {
                if(feedBackQueryInfo == null)
                {
                    feedBackQueryInfo = new Dictionary<string, DateTime>();
                }
                // One entry per category; a repeated category overwrites its earlier time.
                feedBackQueryInfo[trackerCategory] = sentRequestTime;
                // Persists the whole map, so the stored times always mirror this static field.
                ProductSettings.SetCustomProperty("feedBackQueryInfo", feedBackQueryInfo);
                return feedBackQueryInfo;
            }
            catch (Exception ex)
            {
                Log.Error("Error on updating feedbackquery");
                Log.Exception(ex);
                return null;
            }
        }
    }
}
