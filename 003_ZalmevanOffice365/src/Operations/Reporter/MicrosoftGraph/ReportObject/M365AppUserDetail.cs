/*
 * Holds one user's row of a per-app, per-platform usage report and flattens the first entry of its
 * details list into typed flags, counters, bitmasks and last-active dates. Transform reads
 * details[0] key by key in a fixed order. For each flag that is true, it bumps the matching
 * counter and copies lastActivityDate into the matching lastActive field. The four platform flags
 * and the six app-wide flags also set bits in platformsFlag and appsFlag. Equals and GetHashCode
 * identify a record by the tenantId and reportRefreshDate it gets from UsageReport, together with
 * userPrincipalName.
 */
using Zalmevan.Common.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject
{
    /// <summary>
    /// Each flag here comes in a triplet: a bool holding the value last read, a counter, and a
    /// last-active date. Transform fills all of them from one dictionary.
    /// </summary>
    public class M365AppUserDetail : UsageReport
    {
        public virtual String userPrincipalName { get; set; }
        public virtual DateTime? lastActivationDate { get; set; }
        public virtual DateTime? lastActivityDate { get; set; }
        /// <summary>
        /// Transform reads only the first dictionary in this list. Every key it needs must be
        /// present there, or the lookup throws and the remaining fields are left untouched.
        /// </summary>
        public virtual List<Dictionary<String, Object>> details { get; set; }
        /// <summary>
        /// Converted with Convert.ToInt32, so a null value becomes 0 and a non-numeric string
        /// throws.
        /// </summary>
        public virtual int reportPeriod { get; set; }
        /// <summary>
        /// Bitmask of the platforms seen: windows 1, mac 2, mobile 4, web 8. For example, windows
        /// and web both true gives 1 | 8 = 9. Bits are only ORed in and never cleared, so a bit set
        /// by an earlier Transform call stays set even if a later row reports false.
        /// </summary>
        public virtual int platformsFlag { get; set; }
        /// <summary>
        /// Holds the value most recently read from details[0], unlike windowsCount, which
        /// accumulates across calls.
        /// </summary>
        public virtual bool windows { get; set; }
        /// <summary>
        /// Incremented once per Transform call that reads windows as true. Calling Transform twice
        /// on the same object therefore counts the row twice.
        /// </summary>
        public virtual int windowsCount { get; set; }
        /// <summary>
        /// Copied from lastActivityDate, since the row carries no per-platform date. It stays null
        /// or unchanged when the flag is false.
        /// </summary>
        public virtual DateTime? lastActiveWindows { get; set; }
        public virtual bool mac { get; set; }
        public virtual int macCount { get; set; }
        public virtual DateTime? lastActiveMac { get; set; }
        public virtual bool mobile { get; set; }
        public virtual int mobileCount { get; set; }
        public virtual DateTime? lastActiveMobile { get; set; }
        public virtual bool web { get; set; }
        public virtual int webCount { get; set; }
        public virtual DateTime? lastActiveWeb { get; set; }
        /// <summary>
        /// Bitmask of the apps seen on any platform: outlook 1, word 2, excel 4, powerPoint 8,
        /// oneNote 16, teams 32. For example, word and teams gives 2 | 32 = 34. As with
        /// platformsFlag, bits accumulate and are never cleared.
        /// </summary>
        public virtual int appsFlag { get; set; }
        public virtual bool outlook { get; set; }
        public virtual int outlookCount { get; set; }
        public virtual DateTime? lastActiveOutlook { get; set; }
        public virtual bool word { get; set; }
        public virtual int wordCount { get; set; }
        public virtual DateTime? lastActiveWord { get; set; }
        public virtual bool excel { get; set; }
        public virtual int excelCount { get; set; }
        public virtual DateTime? lastActiveExcel { get; set; }
        public virtual bool powerPoint { get; set; }
        public virtual int powerPointCount { get; set; }
        public virtual DateTime? lastActivePowerPoint { get; set; }
        public virtual bool oneNote { get; set; }
        public virtual int oneNoteCount { get; set; }
        public virtual DateTime? lastActiveOneNote { get; set; }
        public virtual bool teams { get; set; }
        public virtual int teamsCount { get; set; }
        public virtual DateTime? lastActiveTeams { get; set; }
        /// <summary>
        /// The app-per-platform triplets from here on get a counter and a date from Transform but
        /// contribute no bit to either bitmask.
        /// </summary>
        public virtual bool outlookWindows { get; set; }
        public virtual int outlookWindowsCount { get; set; }
        public virtual DateTime? lastActiveOutlookWindows { get; set; }
        public virtual bool wordWindows { get; set; }
        public virtual int wordWindowsCount { get; set; }
        public virtual DateTime? lastActiveWordWindows { get; set; }
        public virtual bool excelWindows { get; set; }
        public virtual int excelWindowsCount { get; set; }
        public virtual DateTime? lastActiveExcelWindows { get; set; }
        public virtual bool powerPointWindows { get; set; }
        public virtual int powerPointWindowsCount { get; set; }
        public virtual DateTime? lastActivePowerPointWindows { get; set; }
        public virtual bool oneNoteWindows { get; set; }
        public virtual int oneNoteWindowsCount { get; set; }
        public virtual DateTime? lastActiveOneNoteWindows { get; set; }
        public virtual bool teamsWindows { get; set; }
        public virtual int teamsWindowsCount { get; set; }
        public virtual DateTime? lastActiveTeamsWindows { get; set; }
        public virtual bool outlookMac { get; set; }
        public virtual int outlookMacCount { get; set; }
        public virtual DateTime? lastActiveOutlookMac { get; set; }
        public virtual bool wordMac { get; set; }
        public virtual int wordMacCount { get; set; }
        public virtual DateTime? lastActiveWordMac { get; set; }
        public virtual bool excelMac { get; set; }
        public virtual int excelMacCount { get; set; }
        public virtual DateTime? lastActiveExcelMac { get; set; }
        public virtual bool powerPointMac { get; set; }
        public virtual int powerPointMacCount { get; set; }
        public virtual DateTime? lastActivePowerPointMac { get; set; }
        public virtual bool oneNoteMac { get; set; }
        public virtual int oneNoteMacCount { get; set; }
        public virtual DateTime? lastActiveOneNoteMac { get; set; }
        public virtual bool teamsMac { get; set; }
        public virtual int teamsMacCount { get; set; }
        public virtual DateTime? lastActiveTeamsMac { get; set; }
        public virtual bool outlookMobile { get; set; }
        public virtual int outlookMobileCount { get; set; }
        public virtual DateTime? lastActiveOutlookMobile { get; set; }
        public virtual bool wordMobile { get; set; }
        public virtual int wordMobileCount { get; set; }
        public virtual DateTime? lastActiveWordMobile { get; set; }
        public virtual bool excelMobile { get; set; }
        public virtual int excelMobileCount { get; set; }
        public virtual DateTime? lastActiveExcelMobile { get; set; }
        public virtual bool powerPointMobile { get; set; }
        public virtual int powerPointMobileCount { get; set; }
        public virtual DateTime? lastActivePowerPointMobile { get; set; }
        public virtual bool oneNoteMobile { get; set; }
        public virtual int oneNoteMobileCount { get; set; }
        public virtual DateTime? lastActiveOneNoteMobile { get; set; }
        public virtual bool teamsMobile { get; set; }
        public virtual int teamsMobileCount { get; set; }
        public virtual DateTime? lastActiveTeamsMobile { get; set; }
        public virtual bool outlookWeb { get; set; }
        public virtual int outlookWebCount { get; set; }
        public virtual DateTime? lastActiveOutlookWeb { get; set; }
        public virtual bool wordWeb { get; set; }
        public virtual int wordWebCount { get; set; }
        public virtual DateTime? lastActiveWordWeb { get; set; }
        public virtual bool excelWeb { get; set; }
        public virtual int excelWebCount { get; set; }
        public virtual DateTime? lastActiveExcelWeb { get; set; }
        public virtual bool powerPointWeb { get; set; }
        public virtual int powerPointWebCount { get; set; }
        public virtual DateTime? lastActivePowerPointWeb { get; set; }
        public virtual bool oneNoteWeb { get; set; }
        public virtual int oneNoteWebCount { get; set; }
        public virtual DateTime? lastActiveOneNoteWeb { get; set; }
        public virtual bool teamsWeb { get; set; }
        public virtual int teamsWebCount { get; set; }
        public virtual DateTime? lastActiveTeamsWeb { get; set; }

        /// <summary>
        /// Two records are equal when tenantId, reportRefreshDate and userPrincipalName all match.
        /// Every other field, including the counters, is ignored.
        /// </summary>
        public override bool Equals(object obj)
        {
            try
            {
                // The exact-type check makes an instance of any subclass unequal to this class,
                // even when its key fields match.
                if (obj == null || obj.GetType() != typeof(M365AppUserDetail))
                    return false;

                if (!(obj is M365AppUserDetail))
                    return false;

                M365AppUserDetail objRecord = (M365AppUserDetail)obj;

                // The == operator on userPrincipalName is an ordinal, case-sensitive string
                // comparison, so two principal names differing only in letter case make different
                // records.
                if (objRecord?.tenantId == tenantId
                    && objRecord?.reportRefreshDate == reportRefreshDate
                    && objRecord?.userPrincipalName == userPrincipalName)
                    return true;
            }

            catch (Exception) { }

            // Reached both when a key field differs and when the comparison throws, since the
            // catch above swallows the exception.
            return false;
        }

        /// <summary>
        /// Joins the same three key fields that Equals compares with a "|" separator and hashes the
        /// resulting string, so records that are equal under Equals hash alike. string.Join writes
        /// a null element as an empty string, so a null userPrincipalName does not throw here.
        /// </summary>
        public override int GetHashCode()
        {
            return string.Join("|", new List<Object> { tenantId, reportRefreshDate, userPrincipalName }).GetHashCode();
        }

        /// <summary>
        /// Must run after details and lastActivityDate are set, since every date it assigns is
        /// copied from lastActivityDate. On any exception, such as null or empty details, a missing
        /// key or an unparsable value, it stops at that point. Fields already processed keep their
        /// new values, and later fields keep their old ones.
        /// </summary>
        public override void Transform()
        {
            try
            {
                // Each read indexes details[0] again. An empty list throws
                // ArgumentOutOfRangeException before any field changes.
                reportPeriod = Convert.ToInt32(details[0]["reportPeriod"]);

                // Convert.ToBoolean turns a null value into false and accepts bool values or
                // "True"/"False" strings in any case. A string such as "1" throws FormatException
                // and ends the method here.
                windows = Convert.ToBoolean(details[0]["windows"]);
                if (windows)
                {
                    windowsCount++;
                    // Bit 1 records Windows in platformsFlag. The OR keeps any bits already set
                    // for the other platforms.
                    platformsFlag |= 1;
                    lastActiveWindows = lastActivityDate;
                }

                // Same pattern as windows, with bit 2 of platformsFlag.
                mac = Convert.ToBoolean(details[0]["mac"]);
                if (mac)
                {
                    macCount++;
                    platformsFlag |= 2;
                    lastActiveMac = lastActivityDate;
                }

                // Same pattern as windows, with bit 4 of platformsFlag.
                mobile = Convert.ToBoolean(details[0]["mobile"]);

                if (mobile)
                {
                    mobileCount++;
                    platformsFlag |= 4;
                    lastActiveMobile = lastActivityDate;
                }

                // Same pattern as windows, with bit 8 of platformsFlag, the last platform bit.
                web = Convert.ToBoolean(details[0]["web"]);
                if (web)
                {
                    webCount++;
                    platformsFlag |= 8;
                    lastActiveWeb = lastActivityDate;
                }

                // The app-wide flags follow the same pattern as the platforms but set bits in
                // appsFlag. Outlook takes bit 1.
                outlook = Convert.ToBoolean(details[0]["outlook"]);
                if (outlook)
                {
                    outlookCount++;
                    appsFlag |= 1;
                    lastActiveOutlook = lastActivityDate;
                }

                // Word takes bit 2 of appsFlag.
                word = Convert.ToBoolean(details[0]["word"]);
                if (word)
                {
                    wordCount++;
                    appsFlag |= 2;
                    lastActiveWord = lastActivityDate;
                }

                // Excel takes bit 4 of appsFlag.
                excel = Convert.ToBoolean(details[0]["excel"]);
                if (excel)
                {
                    excelCount++;
                    appsFlag |= 4;
                    lastActiveExcel = lastActivityDate;
                }

                // PowerPoint takes bit 8 of appsFlag.
                powerPoint = Convert.ToBoolean(details[0]["powerPoint"]);
                if (powerPoint)
                {
                    powerPointCount++;
                    appsFlag |= 8;
                    lastActivePowerPoint = lastActivityDate;
                }

                // OneNote takes bit 16 of appsFlag.
                oneNote = Convert.ToBoolean(details[0]["oneNote"]);
                if (oneNote)
                {
                    oneNoteCount++;
                    appsFlag |= 16;
                    lastActiveOneNote = lastActivityDate;
                }

                // Teams takes bit 32 of appsFlag. With all six apps true, appsFlag becomes 63.
                teams = Convert.ToBoolean(details[0]["teams"]);
                if (teams)
                {
                    teamsCount++;
                    appsFlag |= 32;
                    lastActiveTeams = lastActivityDate;
                }

                // From here on each app-per-platform key only sets its bool, counter and date.
                // These keys are read after the app-wide ones, so a missing key here leaves both
                // bitmasks already updated.
                outlookWindows = Convert.ToBoolean(details[0]["outlookWindows"]);
                if (outlookWindows)
                {
                    outlookWindowsCount++;
                    lastActiveOutlookWindows = lastActivityDate;
                }

                wordWindows = Convert.ToBoolean(details[0]["wordWindows"]);
                if (wordWindows)
                {
                    wordWindowsCount++;
                    lastActiveWordWindows = lastActivityDate;
                }

                excelWindows = Convert.ToBoolean(details[0]["excelWindows"]);
                if (excelWindows)
                {
                    excelWindowsCount++;
                    lastActiveExcelWindows = lastActivityDate;
                }

                powerPointWindows = Convert.ToBoolean(details[0]["powerPointWindows"]);
                if (powerPointWindows)
                {
                    powerPointWindowsCount++;
                    lastActivePowerPointWindows = lastActivityDate;
                }

                oneNoteWindows = Convert.ToBoolean(details[0]["oneNoteWindows"]);
                if (oneNoteWindows)
                {
                    oneNoteWindowsCount++;
                    lastActiveOneNoteWindows = lastActivityDate;
                }

                teamsWindows = Convert.ToBoolean(details[0]["teamsWindows"]);
                if (teamsWindows)
                {
                    teamsWindowsCount++;
                    lastActiveTeamsWindows = lastActivityDate;
                }

                // Mac variants of the six apps, in the same order and pattern as the Windows ones.
                outlookMac = Convert.ToBoolean(details[0]["outlookMac"]);
                if (outlookMac)
                {
                    outlookMacCount++;
                    lastActiveOutlookMac = lastActivityDate;
                }

                wordMac = Convert.ToBoolean(details[0]["wordMac"]);
                if (wordMac)
                {
                    wordMacCount++;
                    lastActiveWordMac = lastActivityDate;
                }

                excelMac = Convert.ToBoolean(details[0]["excelMac"]);
                if (excelMac)
                {
                    excelMacCount++;
                    lastActiveExcelMac = lastActivityDate;
                }

                powerPointMac = Convert.ToBoolean(details[0]["powerPointMac"]);
                if (powerPointMac)
                {
                    powerPointMacCount++;
                    lastActivePowerPointMac = lastActivityDate;
                }

                oneNoteMac = Convert.ToBoolean(details[0]["oneNoteMac"]);
                if (oneNoteMac)
                {
                    oneNoteMacCount++;
                    lastActiveOneNoteMac = lastActivityDate;
                }

                teamsMac = Convert.ToBoolean(details[0]["teamsMac"]);
                if (teamsMac)
                {
                    teamsMacCount++;
                    lastActiveTeamsMac = lastActivityDate;
                }

                // Mobile variants of the six apps, in the same order and pattern.
                outlookMobile = Convert.ToBoolean(details[0]["outlookMobile"]);
                if (outlookMobile)
                {
                    outlookMobileCount++;
                    lastActiveOutlookMobile = lastActivityDate;
                }

                wordMobile = Convert.ToBoolean(details[0]["wordMobile"]);
                if (wordMobile)
                {
                    wordMobileCount++;
                    lastActiveWordMobile = lastActivityDate;
                }

                excelMobile = Convert.ToBoolean(details[0]["excelMobile"]);
                if (excelMobile)
                {
                    excelMobileCount++;
                    lastActiveExcelMobile = lastActivityDate;
                }

                powerPointMobile = Convert.ToBoolean(details[0]["powerPointMobile"]);
                if (powerPointMobile)
                {
                    powerPointMobileCount++;
                    lastActivePowerPointMobile = lastActivityDate;
                }

                oneNoteMobile = Convert.ToBoolean(details[0]["oneNoteMobile"]);
                if (oneNoteMobile)
                {
                    oneNoteMobileCount++;
                    lastActiveOneNoteMobile = lastActivityDate;
                }

                teamsMobile = Convert.ToBoolean(details[0]["teamsMobile"]);
                if (teamsMobile)
                {
                    teamsMobileCount++;
                    lastActiveTeamsMobile = lastActivityDate;
                }

                // Web variants of the six apps, the last keys read. An exception anywhere before
                // this point leaves all of these fields unchanged.
                outlookWeb = Convert.ToBoolean(details[0]["outlookWeb"]);
                if (outlookWeb)
                {
                    outlookWebCount++;
                    lastActiveOutlookWeb = lastActivityDate;
                }

                wordWeb = Convert.ToBoolean(details[0]["wordWeb"]);
                if (wordWeb)
                {
                    wordWebCount++;
                    lastActiveWordWeb = lastActivityDate;
                }

                excelWeb = Convert.ToBoolean(details[0]["excelWeb"]);
                if (excelWeb)
                {
                    excelWebCount++;
                    lastActiveExcelWeb = lastActivityDate;
                }

                powerPointWeb = Convert.ToBoolean(details[0]["powerPointWeb"]);
                if (powerPointWeb)
                {
                    powerPointWebCount++;
                    lastActivePowerPointWeb = lastActivityDate;
                }

                oneNoteWeb = Convert.ToBoolean(details[0]["oneNoteWeb"]);
                if (oneNoteWeb)
                {
                    oneNoteWebCount++;
                    lastActiveOneNoteWeb = lastActivityDate;
                }

                teamsWeb = Convert.ToBoolean(details[0]["teamsWeb"]);
                if (teamsWeb)
                {
                    teamsWebCount++;
                    lastActiveTeamsWeb = lastActivityDate;
                }
            }
            catch (Exception)
            {
                // The warning carries no exception details, and the method returns normally
                // afterwards. A caller therefore sees no error and gets a partly updated object
                // whose unprocessed fields keep their earlier values.
                Log.Warn("Exception occurred in collecting data for M365AppUserCounts");
            }
        }
    }
}
