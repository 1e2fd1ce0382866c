/*
 * An internal interface, visible only within its assembly, that pairs a start DateTime with an end
 * DateTime.
 */
using System;

namespace Zalmevan.Office365.MicrosoftTeam.Presence.DataAnalysis.Data
{
    interface IDateTimeDuration
    {
        DateTime startTime { get; set; }

        DateTime endTime { get; set; }
    }
}
