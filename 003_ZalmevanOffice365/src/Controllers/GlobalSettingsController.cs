/*
 * Reports time zone and week-start settings from the host: all installed time zones, the server's
 * local zone, and the en-GB first weekday.
 */
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Zalmevan.Office365.Controllers;

[Route("api/globalSettings")]
[ApiController]
public class GlobalSettingsController
{
    [AcceptVerbs("GET")]
    [Route("getTimezones")]
    public Object GetTimezones()
    {
        // Each zone becomes an id and label pair, the same shape GetLocalTimezone returns.
        List<Object> timezones = new List<dynamic>();
        foreach (TimeZoneInfo curr in TimeZoneInfo.GetSystemTimeZones())
        {
            timezones.Add(new
            {
                id = curr.Id,
                label = curr.DisplayName,
            });
        }
        return timezones;
    }

    [AcceptVerbs("GET")]
    [Route("getLocalTimezone")]
    public Object GetLocalTimezone()
    {
        TimeZoneInfo localTimezone = TimeZoneInfo.Local;

        var localTimezoneInfo = new
        {
            id = localTimezone.Id,
            label = localTimezone.DisplayName,
        };
        return localTimezoneInfo;
    }

    [AcceptVerbs("GET")]
    [Route("getWeekStartDay")]
    public String GetWeekStartDay()
    {
        // The culture is fixed to en-GB, so the result ignores the server culture and is the
        // DayOfWeek name, for example "Monday".
        CultureInfo ci = new CultureInfo("en-GB");
        return ci.DateTimeFormat.FirstDayOfWeek.ToString();
    }
}
