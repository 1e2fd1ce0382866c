using System;
using Zalmevan.ProductCore.Essentials.Caching;

namespace Zalmevan.Office365.Helpers.Patch
{
    public partial class Version_4002_to_5000
    {
        /// <summary>
        /// This returns the days left as 30 minus the whole days elapsed since the stored end date.
        /// Example: 29 days after that date it returns 1, and 30 or more days after it returns 0. A
        /// missing key or a MinValue date returns 0.
        /// </summary>
        public static int CheckProTrialEligibility()
        {
            if(CacheManager.HasKey("v5000-Free-Pro-TrialEligibility-Time"))
            {
                var endTime = CacheManager.Get<DateTime>("v5000-Free-Pro-TrialEligibility-Time");
                if (endTime != DateTime.MinValue)
                {
                    int remainingTimeInDays = 30 - (int)DateTime.UtcNow.Date.Subtract(endTime.Date).Days;
                    if (remainingTimeInDays > 0)
                        return remainingTimeInDays;
                }
            }

            return 0;
        }
    }
}
