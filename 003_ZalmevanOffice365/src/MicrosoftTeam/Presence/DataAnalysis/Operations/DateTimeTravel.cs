/*
 * Slides a time window across a user's availability intervals, sorted by start time, and adds up
 * how many seconds of each window each presence activity covers, keeping the clipped pieces as
 * well. A caller sets up a DateTimeTravel with TravelSettings and PauseAt, loads intervals with
 * Feed, then calls Start. Start repeatedly works out a window from the settings, runs Process over
 * it, passes the shared insights object to the pause callback and moves the window's start
 * forward. TravelledTimeInsights holds the per-activity totals, each starting at zero.
 * PresencePredictionControl runs the shift prediction inside one lock shared by the whole process.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Office365.MicrosoftTeam.Presence.DataAnalysis.Configurations;
using Zalmevan.Office365.MicrosoftTeam.Presence.DataAnalysis.Data;
using Zalmevan.Office365.MicrosoftTeam.Presence.PersistentObjects;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.Office365.MicrosoftTeam.Presence.DataAnalysis.Operations
{
    public class DateTimeTravel
    {

        /// <summary>
        /// Feed rebuilds this list in startTime order; Start reads its first and last entries, so
        /// it must hold at least one node.
        /// </summary>
        public List<AvailabilitySet> sortedSet;

        /// <summary>
        /// When null, Start begins at the first interval's start; after each window it holds the
        /// start of the next window.
        /// </summary>
        public DateTime? startTime;

        public Func<TravelledTimeInsights, bool> pauseAt;

        public DateTimeTravelSettings settings;

        public Func<PresenceActivityType, int, int> aggregator;
        /// <summary>
        /// Optional filter set by TravelSettings; Feed applies it before sorting, so TravelSettings
        /// must run before Feed for the filter to have any effect.
        /// </summary>
        private Func<AvailabilitySet, bool> nodeSelector;

        /// <summary>
        /// One object is shared by every window of a run: Process adds to it, and Start passes it
        /// to pauseAt after each window.
        /// </summary>
        public TravelledTimeInsights insights = new TravelledTimeInsights();

        internal void Feed(List<AvailabilitySet> linearOnlyAvailableData)
        {
            // Each call replaces sortedSet rather than appending to it, so data from earlier calls
            // is dropped.
            if (nodeSelector != null)
                sortedSet = linearOnlyAvailableData.Where(nodeSelector).OrderBy(x => x.startTime).ToList();
            else
                sortedSet = linearOnlyAvailableData.OrderBy(x => x.startTime).ToList();
        }

        internal void PauseAt(Func<TravelledTimeInsights, bool> pauseAt)
        {
            this.pauseAt = pauseAt;
        }

        internal void TravelSettings(DateTimeTravelSettings dateTimeTravelSettings, Func<AvailabilitySet, bool> nodeSelector)
        {
            this.settings = dateTimeTravelSettings;
            this.aggregator = aggregator;
            this.nodeSelector = nodeSelector;
        }

        /// <summary>
        /// Feed, TravelSettings and PauseAt must run first: an empty sortedSet throws on index 0,
        /// and a null settings or pauseAt throws on first use.
        /// </summary>
        internal void Start()
        {

            startTime = startTime ?? sortedSet[0].startTime;

            DateTime endTime;
            // Do-while, so at least one window is always processed; the loop stops once a window's
            // end reaches the end time of the last node in start order, which need not be the
            // latest end time.
            do
            {
                endTime = settings.travelWindowSizePredicate(startTime.Value);
                Process(startTime.Value, endTime);

                // The callback gets the shared insights after this window; Start never resets
                // them, so totals build up across windows unless the callback clears them, and the
                // callback's boolean result does not affect the loop.
                pauseAt(insights);
                // The next start comes from the current one; for example, a predicate adding 15
                // minutes, paired with a window predicate adding one hour, gives overlapping
                // one-hour windows.
                startTime = settings.stepSizePredicate(startTime.Value);


            } while (endTime < sortedSet.Last().endTime);

        }

        /// <summary>
        /// Clips each node to the window and adds the clipped length to its activity's total,
        /// recording the clipped piece; nodes that lie outside the window are skipped. Example with
        /// a window of 10:00–11:00: a node at 9:30–10:20 adds 1200 s as 10:00–10:20, a node at
        /// 10:40–11:30 adds 1200 s as 10:40–11:00, and a node at 9:00–12:00 adds 3600 s.
        /// </summary>
        public void Process(DateTime startTime, DateTime endTime)
        {

            foreach (var node in sortedSet)
            {
                if (node.startTime >= startTime && node.endTime <= endTime)
                {
                    // The (int) cast drops fractional seconds; the key is always present because
                    // the TravelledTimeInsights constructor seeds every activity.
                    insights.availabilityTotalTimePair[node.availability] += (int)(node.endTime - node.startTime).TotalSeconds;
                    insights.collectedNodes.Add(new AvailabilitySet()
                    {
                        startTime = node.startTime,
                        endTime = node.endTime,
                        availability = node.availability
                    });
                }
                else if (node.startTime <= startTime && startTime <= node.endTime)
                {
                    // Node starts at or before the window start and reaches into the window; a
                    // node ending exactly at startTime lands here and adds zero seconds and a
                    // zero-length piece.
                    if (node.endTime <= endTime)
                    {
                        insights.availabilityTotalTimePair[node.availability] += (int)(node.endTime - startTime).TotalSeconds;
                        insights.collectedNodes.Add(new AvailabilitySet()
                        {
                            startTime = startTime,
                            endTime = node.endTime,
                            availability = node.availability
                        });
                    }
                    else if (node.endTime >= endTime)
                    {
                        // Node covers the whole window, so the full window length is counted.
                        insights.availabilityTotalTimePair[node.availability] += (int)(endTime - startTime).TotalSeconds;
                        insights.collectedNodes.Add(new AvailabilitySet()
                        {
                            startTime = startTime,
                            endTime = endTime,
                            availability = node.availability
                        });
                    }

                }
                else if (startTime <= node.startTime && endTime >= node.startTime)
                {
                    // Node starts inside the window; it is cut off at endTime unless it ends
                    // first.
                    if (endTime <= node.endTime)
                    {
                        insights.availabilityTotalTimePair[node.availability] += (int)(endTime - node.startTime).TotalSeconds;
                        insights.collectedNodes.Add(new AvailabilitySet()
                        {
                            startTime = node.startTime,
                            endTime = endTime,
                            availability = node.availability
                        });
                    }
                    else if (endTime >= node.endTime)
                    {
                        insights.availabilityTotalTimePair[node.availability] += (int)(node.endTime - node.startTime).TotalSeconds;
                        insights.collectedNodes.Add(new AvailabilitySet()
                        {
                            startTime = node.startTime,
                            endTime = node.endTime,
                            availability = node.availability
                        });
                    }

                }
            }

        }

        /// <summary>
        /// Returns the nodes that overlap the window, using the same three conditions Process
        /// branches on; the Where is lazy, so sortedSet is only read when the result is enumerated.
        /// </summary>
        private IEnumerable<AvailabilitySet> GetInBetweenNodes(DateTime startTime, DateTime endTime)
        {
            var nodes = sortedSet.Where(x =>
                (x.startTime >= startTime && x.endTime <= endTime) ||
                (x.startTime <= startTime && startTime <= x.endTime) ||
                (x.startTime >= startTime && x.startTime <= endTime)
            );
            return nodes;
        }

    }

   public class TravelledTimeInsights
    {

        /// <summary>
        /// Seconds per activity; every enum value is added at construction, so += in Process never
        /// meets a missing key.
        /// </summary>
        public Dictionary<PresenceActivityType, int> availabilityTotalTimePair;

        public List<AvailabilitySet> collectedNodes = new List<AvailabilitySet>();

        public TravelledTimeInsights()
        {
            availabilityTotalTimePair = new Dictionary<PresenceActivityType, int>();
            foreach (PresenceActivityType activity in Enum.GetValues(typeof(PresenceActivityType)))
            {
                availabilityTotalTimePair.Add(activity, 0);
            }

        }

        /// <summary>
        /// Replaces both the totals and the node list with new zeroed instances, so references
        /// taken earlier still point to the old data.
        /// </summary>
        internal void reset()
        {
            availabilityTotalTimePair = new Dictionary<PresenceActivityType, int>();
            foreach (PresenceActivityType activity in Enum.GetValues(typeof(PresenceActivityType)))
            {
                availabilityTotalTimePair.Add(activity, 0);
            }

            collectedNodes = new List<AvailabilitySet>();
        }
    }

    public class PresencePredictionControl
    {
        public static Dictionary<int,Dictionary<Guid,Dictionary<DateTime,PresenceActivityType>>> data;

        /// <summary>
        /// Static, so StartProcessing runs one prediction at a time across all instances and
        /// tenants in the process.
        /// </summary>
        public static object lockObj = new object();

        public int tenantId;

        public PresencePredictionControl(int tenantId)
        {
            this.tenantId = tenantId;
        }

        public void StartProcessing(PredictionType type)
        {
            lock (lockObj)
            {
                // Only Shift is handled; any other prediction type still takes the lock but does
                // nothing.
                switch (type)
                {
                    case PredictionType.Shift:
                        {
                            Log.Info($"Presence Shift Prediction Process for T :{tenantId} Started..");
                            ShiftOperations.Start(tenantId);
                            Log.Info($"Presence Shift Prediction Process for T :{tenantId} Ending..");
                            break;
                        }
                }
            }

        }
    }
}
