/*
 * Dumps every property of an event's context and arguments as name=value lines under an
 * Event=Class.Event header, as one Information entry in the Windows event log.
 */
using System;

using System.Reflection;
using System.Diagnostics;

namespace Microsoft.EPM.Events.CubeEvent
{
    /// <summary>
    /// A static collection of utility helpers and operations
    /// </summary>
    public class Helper
    {
        /// <summary>
        /// Write out each event, including any inputs..
        /// </summary>
        internal static void WriteOutput(object contextInfo, object eventArgs, string className, string eventName)
        {
            using (EventLog logEntry = new EventLog())
            {
                logEntry.Source = "PSI Event Logger";

                // Any exception while building the text, such as a null argument or a throwing
                // getter, is caught, and one short entry is written instead of the dump.
                try
                {
                    string outputString = "Event=" + className + "." + eventName + "\n";

                    outputString += BuildString(contextInfo);
                    outputString += BuildString(eventArgs);

                    logEntry.WriteEntry(outputString, EventLogEntryType.Information);
                }
                catch (Exception ex)
                {
                    logEntry.WriteEntry("Error in PSI event logger, "
                            + className + "." + eventName + " event.  " + ex.Message, EventLogEntryType.Information);
                }
            }
        }

        /// <summary>
        /// Recursively build a string for any object.
        /// </summary>
        internal static string BuildString(object obj)
        {
            string temp = "";

            // Goes only one level deep: each value appears through its ToString. Indexed
            // properties cannot be read with a null index and throw.
            PropertyInfo[] properties = obj.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);

            foreach (PropertyInfo property in properties)
            {
                // For non-null values the getter runs twice, once for the check and once for the
                // text.
                if (property.GetValue(obj, null) == null)
                {
                    temp += property.Name + "=null\n";
                }
                else
                {
                    temp = temp + property.Name + "=" + property.GetValue(obj, null).ToString() + "\n";
                }
            }

            return temp;
        }
    }
}
