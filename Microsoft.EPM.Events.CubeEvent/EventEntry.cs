using System;

using System.Diagnostics;

namespace Microsoft.EPM.Events
{
    /// <summary>
    /// Encapsulates operations to write to the Windows Event Log.
    /// </summary>
    class EventEntry
    {
        /// <summary>
        /// Writing under a source that is not registered needs rights to create it, and the write
        /// may throw.
        /// </summary>
        private const string SOURCE = "EPM 2007 Cube Admin Event";

        private EventLog eventLog;
        private EventLogEntryType entryType;
        private int eventID;

        /// <summary>
        /// Create a new instance of EventEntry which encasulates writing to the Windows Event Log.
        /// </summary>
        public EventEntry()
        {
            this.entryType = EventLogEntryType.Error;
            // Default ID used by WriteEvent(msg) and WriteEvent(msg, type); callers of those two
            // always log as errors with this ID.
            this.eventID = 8989;

            eventLog = new EventLog();
            eventLog.Source = SOURCE;
        }

        /// <summary>
        /// Writes the specified message to the Event Log.
        /// </summary>
        /// <param name="msg">String containing the message text.</param>
        public void WriteEvent(string msg)
        {
            eventLog.WriteEntry(msg, this.entryType, this.eventID);
        }

        /// <summary>
        /// Writes the specified message to the Event Log.
        /// </summary>
        /// <param name="msg">String containing the message text.</param>
        /// <param name="logEntryType">The entry type of the event.</param>
        public void WriteEvent(string msg, EventLogEntryType logEntryType)
        {
            eventLog.WriteEntry(msg, logEntryType, this.eventID);
        }

        /// <summary>
        /// Writes the specified message to the Event Log.
        /// </summary>
        /// <param name="msg">String containing the message text.</param>
        /// <param name="logEntryType">The entry type of the event.</param>
        /// <param name="eventId">The event Id that should be used.</param>			
        public void WriteEvent(string msg, EventLogEntryType logEntryType, int eventId)
        {
            eventLog.WriteEntry(msg, logEntryType, eventId);
        }
    }
}
