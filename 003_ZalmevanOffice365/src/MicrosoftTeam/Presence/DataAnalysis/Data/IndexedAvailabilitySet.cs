/*
 * Builds consecutive availability spans for one user. Create closes the current span and opens a
 * new one at a date, Append moves its end forward, and Push adds any complete span to the user
 * container's linear lists, also to the available-only list when its availability is Available.
 * The isContinuous checks compare against previousDate and ind, which callers update, because this
 * class never changes them.
 */
using Zalmevan.Office365.MicrosoftTeam.Presence.PersistentObjects;
using System;

namespace Zalmevan.Office365.MicrosoftTeam.Presence.DataAnalysis.Data
{
    class IndexedAvailabilitySet
    {        
        public UserContainer container;        

        /// <summary>
        /// Starting at -2 means only an index of -1 counts as continuous at first, so index 0
        /// starts a new run.
        /// </summary>
        public int ind = -2;

        public AvailabilitySet pointer = new AvailabilitySet();

        public DateTime previousDate = DateTime.MinValue;

        public IndexedAvailabilitySet(PresenceActivityType item, UserContainer userContainer)
        {
            pointer.availability = item;
            container = userContainer;
        }

        internal void Append(DateTime date)
        {
            pointer.endTime = date;
        }

        internal void Create(DateTime date)
        {
            Push();
            pointer.startTime = date;
            pointer.endTime = date;
        }

        public void Push()
        {
            // A span still at MinValue for either bound has never been started and is dropped.
            if (pointer.startTime != DateTime.MinValue && pointer.endTime != DateTime.MinValue)
            {
                container.Linearavailability.Add(pointer);
                    if(pointer.availability == PresenceActivityType.Available)
                    container.LinearOnlyAvailableData.Add(pointer);
            }
                
            // A new object replaces the one just added, so later Create or Append calls cannot
            // change spans already in the lists; the availability type carries over.
            pointer = new AvailabilitySet(pointer.availability);
        }

        public bool isContinuous(UserPresenceEntry item)
        {
           
            // Gaps up to one unit plus a third of a unit count as continuous, which tolerates late
            // samples.
            return (item.Date - previousDate).TotalSeconds <= UserPresenceEntry.perUnitTimeAssumption + (UserPresenceEntry.perUnitTimeAssumption / 3);
        }

        public bool isContinuous(int ind)
        {
            return this.ind + 1 == ind;
        }
    }
}
