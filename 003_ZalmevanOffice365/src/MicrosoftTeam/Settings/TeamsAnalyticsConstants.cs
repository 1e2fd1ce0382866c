/*
 * Holds fixed tuning values for Teams analytics: a sliding time window and its step, and
 * thresholds in seconds for starting, continuing and merging work shifts.
 */
namespace Zalmevan.Office365.MicrosoftTeam.Settings
{
    using Zalmevan.Office365.Util;

    public class TeamsAnalyticsConstants
    {
        /// <summary>
        /// A 3-hour window that moves in 30-minute steps covers 6 steps per window length.
        /// </summary>
        public static readonly int dateTimeTravelWindowSizeInHours = 3;
        public static readonly int dateTimeTravelWindowSlidingStepSizeInMinutes = 30;

        public static readonly int minimumActiveSecondsToStartShift = 3600;//60mins
        public static readonly int minimumActiveSecondsToContinueShift = 1800;//30mins
        /// <summary>
        /// 4 * 60 * 60 = 14400 seconds.
        /// </summary>
        public static readonly int maximumIntervalBetweenPreviousAndCurrentShiftToMergeInSecs = 4 * 60 * 60;
        /// <summary>
        /// 16 * 60 * 60 = 57600, a count of seconds.
        /// </summary>
        public static readonly int mergingShiftMaximumHours = 16 * 60 * 60;
        public static readonly int eligibleTimeAfterEntityAddedToStartShiftPrediction = 4;
        
    }
}
