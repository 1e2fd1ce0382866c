/*
 * Holds two date-to-date functions, one for a window size and one for a step size, plus an alert
 * threshold in seconds.
 */
using System;

namespace Zalmevan.Office365.MicrosoftTeam.Presence.DataAnalysis.Configurations
{
    public class DateTimeTravelSettings
    {
        public Func<DateTime, DateTime> travelWindowSizePredicate;
        public Func<DateTime, DateTime> stepSizePredicate;        
        public int toAlertSecs;       
    }

    
}
