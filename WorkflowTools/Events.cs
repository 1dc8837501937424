using System;
using Microsoft.SharePoint;

namespace WorkflowTools
{
    /// <summary>
    /// Remembers the last save seen for each file URL in a static collection that every request in
    /// this process shares, under a lock.
    /// </summary>
    public class Events
    {
        private Events() { }  // No one should be creating this library

        // Events library

        //This contains the hash of all that has been throw.
        private static EventFiringsCollection _events = new EventFiringsCollection();

        /// <summary>
        /// Returns false when the same URL was recorded less than 15 seconds ago. A suppressed
        /// event also refreshes the time, so saves at 0s, 10s and 20s are all suppressed after the
        /// first, because each gap is only 10 seconds.
        /// </summary>
        public static bool IsEventValid(SPFile file)
        {
            // Requests run on many threads and share the collection, so one at a time.
            lock (_events)
            {    // Did anything actually change?
                EventFiring previousEvent = _events[file.ServerRelativeUrl];
                if (previousEvent != null)
                {   // If this is the case, has event firing and subscriber just not caught up to each other yet?
                    TimeSpan timeFromLastEvent = DateTime.Now - previousEvent.eventFireTime;
                    if (timeFromLastEvent.TotalSeconds < 15)
                    {   // If it's been less than 15 seconds since the last save for this URL,
                        //  and nothing has changed since, then ignore this event - it's the one coming
                        //  back from the event firer!
                        previousEvent.eventFireTime = DateTime.Now;
                        return false;  // Nothing has changed - this is the event firer coming in late!
                    }
                    else
                    {
                        // The stale entry must go before the new one is added under the same URL key.
                        _events.Remove(file.ServerRelativeUrl);  // Get rid of outdated events.
                    }
                }

                // Event validated.
                EventFiring thisEvent = new EventFiring();
                thisEvent.fileUrl = file.ServerRelativeUrl;
                thisEvent.eventFireTime = DateTime.Now;
                thisEvent.itemXml = file.Item.Xml;
                _events.Add(thisEvent.fileUrl, thisEvent);

                return true;
            }
        }
    }
}
