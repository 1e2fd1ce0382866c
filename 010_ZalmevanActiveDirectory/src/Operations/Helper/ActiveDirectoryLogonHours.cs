/*
 * Turns a comma-separated weekly logon-hours value into one readable sentence and writes it to the
 * object's decodeStrLogonHours field. decodeLogonHours drives the flow. It splits the value into
 * per-day strings of '0'/'1' hour flags and, for a non-zero offset, rotates them with
 * logonHoursGovernor. It then asks getShape for a shared daily time window and logonhourDay for a
 * day-range description, and picks a sentence from those two results. When either helper returns
 * an irregular sentinel constant, countDayandhours supplies day or hour totals instead, and
 * logonHoursUpdate hands the final text to ADObjectTransformer.AdDbUpdate.
 */
using System;
using System.DirectoryServices;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.ActiveDirectory.AD.PersistentObject;

namespace Zalmevan.ActiveDirectory.Operations.Helper
{
    public class ActiveDirectoryLogonHours
    {
        /// <summary>
        /// Builds the logon-hours sentence for objname from value, shifted by biasMins, and stores
        /// it; a null value is reported as unrestricted logon.
        /// </summary>
        public static void decodeLogonHours(Object value, Object objname, int biasMins)
        {
            if (value != null)
            {
                string day = null;
                string timeshape = null;

                ArrayList days = new ArrayList();
                // The loop below reads entries 0 to 6, so the split value must yield at least
                // seven day strings.
                string[] rawdata = Convert.ToString(value).Split(',');
                if (biasMins != 0)
                    rawdata = logonHoursGovernor(rawdata, biasMins);

                timeshape = getShape(rawdata);

                int numOfDays = 7;
                for (int i = 0; i < numOfDays; i++)
                {
                    // Day numbers are stored one-based (Sun = 1 … Sat = 7) so that 0 can mean "no
                    // permitted hour that day"; logonhourDay subtracts 1 to map back to Days.
                    var isInDay = rawdata[i].Contains("1");
                    days.Add(isInDay ? (i + 1) : 0);
                }

                day = logonhourDay(days);
                // Four cases come from the two sentinels, e.g. "Logon Permitted on Mon-Fri (09:00
                // AM to 05:00 PM)", "Logon Permitted on Mon-Fri 40-Hours", "Logon Permitted on
                // 4-Days (09:00 AM to 05:00 PM)", or day and hour totals when both are irregular.
                if (timeshape != IrregularTimePeriod && day != irregulardaydata)
                {
                    if (timeshape == "NotPermitted" && day == NotPermitted)
                        logonHoursUpdate("Not Permitted to Logon", objname);
                    else if (timeshape == "Logon Any Time")
                        logonHoursUpdate("Logon Any Time", objname);
                    else
                        logonHoursUpdate("Logon Permitted on " + day + " (" + timeshape + ")", objname);
                }
                else if (timeshape == IrregularTimePeriod && day != irregulardaydata)
                    logonHoursUpdate("Logon Permitted on " + day + " " + countDayandhours(rawdata, false).ToString() + "-Hours", objname);
                else if (timeshape != IrregularTimePeriod && day == irregulardaydata)
                    logonHoursUpdate("Logon Permitted on " + countDayandhours(rawdata, true).ToString() + "-Days (" + timeshape + ")", objname);
                else
                    logonHoursUpdate("Logon Permitted on " + countDayandhours(rawdata, true).ToString() + "-Days " + countDayandhours(rawdata, false).ToString() + "-Hours", objname);
            }
            else
            {
                logonHoursUpdate("Logon Any Time", objname);
            }
        }

        public static void logonHoursUpdate(string valueForUpdate, Object pointedObject)
        {
            // The dynamic cast defers the choice of AdDbUpdate overload to run time, based on the
            // actual type of pointedObject.
            ADObjectTransformer.AdDbUpdate((dynamic)pointedObject, "decodeStrLogonHours", valueForUpdate);
        }

        /// <summary>
        /// Values equal zero-based day positions; logonhourDay relies on ToString() names,
        /// including the literal "Sun" and "Sat" check.
        /// </summary>
        private enum Days
        {
            Sun = 0,
            Mon = 1,
            Tue = 2,
            Wed = 3,
            Thu = 4,
            Fri = 5,
            Sat = 6
        }

        /// <summary>
        /// Maps an hour index to a 12-hour label; getShape looks up a start hour and an exclusive
        /// end hour, and an end of midnight is stored as 0, giving "12:00 AM".
        /// </summary>
        static Dictionary<int, string> logonHoursData = new Dictionary<int, string>
                                                                {
                                                                    {0, "12:00 AM"},
                                                                    {1, "01:00 AM"},
                                                                    {2, "02:00 AM"},
                                                                    {3, "03:00 AM"},
                                                                    {4, "04:00 AM"},
                                                                    {5, "05:00 AM"},
                                                                    {6, "06:00 AM"},
                                                                    {7, "07:00 AM"},
                                                                    {8, "08:00 AM"},
                                                                    {9, "09:00 AM"},
                                                                    {10, "10:00 AM"},
                                                                    {11, "11:00 AM"},
                                                                    {12, "12:00 PM"},
                                                                    {13, "01:00 PM"},
                                                                    {14, "02:00 PM"},
                                                                    {15, "03:00 PM"},
                                                                    {16, "04:00 PM"},
                                                                    {17, "05:00 PM"},
                                                                    {18, "06:00 PM"},
                                                                    {19, "07:00 PM"},
                                                                    {20, "08:00 PM"},
                                                                    {21, "09:00 PM"},
                                                                    {22, "10:00 PM"},
                                                                    {23, "11:00 PM"},
                                                                };

        #region 

        /// <summary>
        /// Returns "HH to HH" when every day with any permitted hours shares the same start, end
        /// and hour count, "NotPermitted" if all days are empty, "Logon Any Time" if all days are
        /// full, otherwise IrregularTimePeriod.
        /// </summary>
        public static string getShape(string[] logOnHoursDetail)
        {
            ArrayList startingPoint = new ArrayList();
            ArrayList endPoint = new ArrayList();
            ArrayList counts = new ArrayList();
            int notPermit = 0;
            int alwaysLogOn = 0;

            for (int i = 0; i < logOnHoursDetail.Length; i++)
            {
                // Joining the characters with commas and splitting again yields one string per
                // hour flag.
                string[] hours = string.Join(",", logOnHoursDetail[i].ToCharArray()).Split(',');
                int start = Array.FindIndex(hours, s => s == "1");
                int end = Array.FindLastIndex(hours, s => s == "1");
                int count;

                // A day starting at hour 0 may be a window that wraps past midnight. For flags at
                // hours 0, 1 and 23, start becomes 23 and end becomes 1, later 2, i.e. "11:00 PM
                // to 02:00 AM"; for hours 0–3 only, no later '1' exists and start stays 0.
                if (start == 0)
                {
                    int offsetCount = hours.Count(s => s == "1");
                    if (offsetCount != 24)
                    {
                        for (int j = 0; j < hours.Length; j++)
                        {
                            end = j - 1;
                            if (hours[j] == "0")
                            {
                                for (int k = j; k < hours.Length; k++)
                                {
                                    if (hours[k] == "1")
                                    {
                                        start = k;
                                        break;
                                    }
                                }
                                break;
                            }
                        }
                    }
                }


                // Converts end to an exclusive hour; a last permitted hour of 23 wraps to 0, so a
                // full 24-hour day ends with start 0 and end 0.
                if (end != 23) end = end + 1;
                else { end = 0; }
                count = hours.Count(s => s == "0");
                // Empty days are counted, not recorded, so a Mon–Fri pattern with blank weekends
                // can still yield one shared window.
                if (count == 24)
                    notPermit++;
                else if (start == 0 && end == 0)
                    alwaysLogOn++;
                else if (start != -1 && end != -1)
                {
                    counts.Add(hours.Count(s => s == "1"));
                    startingPoint.Add(start);
                    endPoint.Add(end);
                }
            }

            if (notPermit == 7)
                return "NotPermitted";
            else if (alwaysLogOn == 7)
                return "Logon Any Time";
            else if (alwaysLogOn != 0)
                return IrregularTimePeriod;

            // Comparing counts separates days whose first and last hours match but whose permitted
            // hours between them differ.
            if (allAreElementsEqual(startingPoint) && allAreElementsEqual(endPoint) && allAreElementsEqual(counts))
                return logonHoursData[(int)startingPoint[0]] + " to " + logonHoursData[(int)endPoint[0]];

            return IrregularTimePeriod;
        }

        /// <summary>
        /// Rotates the whole week of hour flags by whole hours and re-splits it into seven
        /// 24-character day strings; the input must total 168 characters.
        /// </summary>
        public static string[] logonHoursGovernor(string[] logOnHoursDetail, int biasMins)
        {
            // Integer division runs before the double conversion, so 90 gives 1 and -30 or 59 give
            // 0.
            double fraction = ((biasMins) / 60);
            int bias = (int)Math.Truncate((double)fraction);

            var set = (string.Concat(logOnHoursDetail));
            var arr = set.ToCharArray();
            var size = arr.Length;
            var newarr = (char[])arr.Clone();

            // When bias is 0 neither branch runs and newarr keeps the unshifted hours.
            // decodeLogonHours calls this for any non-zero offset, including ones under
            // 60 minutes in either direction.
            if (bias > 0)
            {
                bias = bias % size;
                for (int i = 0; i < size; i++)
                {
                    // Shifts each hour later; with bias 2, index 0 moves to 2 and the last index,
                    // 167, wraps to 1.
                    newarr[(i + bias) % size] = arr[i];
                }
            }

            else if (bias < 0)
            {
                bias = (-bias) % size;
                for (int i = 0; i < size; i++)
                {
                    // Shifts each hour earlier; with bias 2, index 0 wraps to 166.
                    newarr[(i - bias + size) % size] = arr[i];
                }
            }

            string[] allDays = new string[7];
            int cnt = 1;
            int dayIndex = 0;

            // cnt counts 1–24 within a day; after the 24th character it resets and dayIndex moves
            // to the next slot.
            foreach (char ch in newarr)
            {
                if (cnt <= 24)
                {
                    allDays[dayIndex] = (allDays[dayIndex] != null) ? allDays[dayIndex] + ch : ch.ToString();
                    if (cnt == 24)
                    {
                        cnt = 0;
                        dayIndex++;
                    }
                }
                cnt++;

            }
            return allDays;

        }


        /// <summary>
        /// Turns seven one-based day numbers (0 = none) into runs such as "Mon-Fri", single days
        /// such as "Wed", or "Always" for Sun through Sat.
        /// </summary>
        public static string logonhourDay(ArrayList list)
        {
            int startable = 0;
            int endable = 0;
            int nopermit = 0;
            string permitArray = null;
            string alwaysArray = null;

            for (int i = 0; i < list.Count; i++)
            {
                if ((int)list[i] != 0)
                {
                    if (startable == 0)
                        startable = (int)list[i];
                    // Extends the run while days stay non-zero; i is moved so the outer loop
                    // resumes at the day that ended the run.
                    for (int j = i + 1; j < list.Count; j++)
                    {
                        if ((int)list[j] != 0)
                        {
                            if (j != (list.Count - 1))
                                endable = (int)list[j];
                            else
                            {
                                endable = (int)list[j];
                                i = j;
                                break;
                            }
                        }
                        else
                        {
                            i = j - 1;
                            break;
                        }
                    }

                    // A run starting Sunday and ending Saturday covers the whole week; a run of
                    // one day leaves endable at 0 and is listed as a single day.
                    if (((Days)(startable - 1)).ToString() == "Sun" && ((Days)(endable - 1)).ToString() == "Sat")
                        alwaysArray = "Always";
                    else if (endable == 0)
                        alwaysArray = alwaysArray == null ? ((Days)(startable - 1)).ToString() : alwaysArray + " , " + ((Days)(startable - 1)).ToString();
                    else
                        permitArray = permitArray == null ? ((Days)(startable - 1)).ToString() + "-" + ((Days)(endable - 1)).ToString() : permitArray + " , " + ((Days)(startable - 1)).ToString() + "-" + ((Days)(endable - 1)).ToString();
                    startable = 0;
                    endable = 0;
                }
                else
                {
                    nopermit++;
                }
            }
            // Counts single days and ranges by splitting on commas, e.g. "Mon , Wed" counts as two
            // single days.
            int alwayHoursCount = alwaysArray == null ? 0 : alwaysArray.Split(',').Count();
            int permitHoursCount = permitArray == null ? 0 : permitArray.Split(',').Count();

            // Accepts no days, one range plus one single day, up to three single days, or up to
            // two ranges; any other mix is irregulardaydata.
            if (alwayHoursCount == 0 && permitHoursCount == 0)
                return NotPermitted;
            else if (alwayHoursCount == 1 && permitHoursCount == 1)
                return permitArray + " , " + alwaysArray;
            else if (alwayHoursCount <= 3 && permitHoursCount == 0)
                return alwaysArray;
            else if (alwayHoursCount == 0 && permitHoursCount <= 2)
                return permitArray;
            return irregulardaydata;
        }

        public static bool allAreElementsEqual(ArrayList arrayList)
        {
            var genericList = new List<object>(arrayList.ToArray());
            if (arrayList.Count <= 1)
            {
                return true;
            }
            // Equals compares boxed ints by value, so equal hours stored as separate objects still
            // match.
            return genericList.TrueForAll(x => x.Equals(arrayList[0]));
        }

        /// <summary>
        /// Totals permitted hours or counts days with any permitted hour; Mon with 8 hours and Tue
        /// with 4 gives 2 days or 12 hours.
        /// </summary>
        public static int countDayandhours(string[] rawData, bool dayOrTime)
        {
            //== true for day
            int Day = 0;
            int Time = 0;
            for (int i = 0; i < rawData.Length; i++)
            {
                string[] hours = string.Join(",", rawData[i].ToCharArray()).Split(',');
                int count = hours.Count(s => s == "1");
                Time = Time + count;
                if (count != 0)
                {
                    Day++;
                }
            }
            if (dayOrTime)
                return Day;
            else
                return Time;
        }

        #endregion

        #region AD Integration
        /// <summary>
        /// Sentinel strings that getShape and logonhourDay return and decodeLogonHours compares
        /// against; NotPermitted must match the literal "NotPermitted" used in both.
        /// </summary>
        const string NotPermitted = "NotPermitted";
        const string IrregularTimePeriod = "IrregularTimePeriod";

        const string irregulardaydata = "irregulardaydata";
        
        #endregion
    }
}
