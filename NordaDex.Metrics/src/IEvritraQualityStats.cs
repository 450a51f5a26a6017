/*
 * Event logging contract taking a name, string parameters, an optional category and subcategory,
 * and a priority. LogEventWaited also returns whether the event was sent, cached or not sent.
 */
using System.Collections.Generic;

namespace NordaDex.Metrics
{
    interface IEvritraQualityStats
    {
        void LogEvent(string eventName, IDictionary<string, string> eventParms, string eventCategory = null, string eventSubCategory = null, EventPriority priority = EventPriority.Normal);
        LogEventStatus LogEventWaited(string eventName, IDictionary<string, string> eventParms, string eventCategory = null, string eventSubCategory = null, EventPriority priority = EventPriority.Normal);
    }
}
