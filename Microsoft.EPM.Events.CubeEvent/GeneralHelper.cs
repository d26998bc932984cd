using System;

using Microsoft.Office.Project.Server.Library;
using System.Diagnostics;

namespace Microsoft.EPM.Events
{
    /// <summary>
    /// Utility class for exception, time management and date time formatting
    /// </summary>
    class GeneralHelper
    {
        /// <summary>
        /// Waits the specified time
        /// </summary>
        /// <param name="waitTime">The miliseconds to wait before continue operations</param>
        public static void Wait(long waitTime)
        {
            // Busy-waits and keeps a core spinning for the whole period. Zero or a negative value
            // returns after one check.
            long milliseconds = 0;

            Stopwatch catchTime = new Stopwatch();
            catchTime.Start();

            do
            {
                milliseconds = catchTime.ElapsedMilliseconds;
            } while (milliseconds < waitTime);

            catchTime.Stop();
        }

        /// <summary>
        /// Gets a date time formatted representation of today
        /// </summary>
        /// <param name="byTheHour">Indicates that to yield the date and time to the hour level or otherwise to minutes and seconds level</param>
        public static String FormatTimeLog(bool byTheHour)
        {
            // Time is local time.
            System.DateTime dt = System.DateTime.Now;

            String year, month, day, hour, min, sec;
            year = dt.Year.ToString();
            month = FormatTwoDigits(dt.Month);
            day = FormatTwoDigits(dt.Day);
            hour = FormatTwoDigits(dt.Hour);

            min = FormatTwoDigits(dt.Minute);
            sec = FormatTwoDigits(dt.Second);

            if (byTheHour)
            {
                // Hour form, e.g. 2 March, 14:05:09 gives "20xx0302-14"; every run in the same
                // hour shares one log name.
                return (year + month + day + "-" + hour);
            }
            else
            {
                // Full form gives "...0302-140509", one name per second.
                return (year + month + day + "-" + hour + min + sec);
            }
        }

        /// <summary>
        /// Formats a two - digit numeric as string
        /// </summary>
        /// <param name="source">The number to format</param>
        public static String FormatTwoDigits(int source)
        {
            // Pads only values 0 to 9; negative numbers come back unpadded, e.g. -3 gives "-3".
            if (source < 10)
            {
                return (String.Format("0{0}", source.ToString()));
            }
            else
            {
                return (source.ToString());
            }
        }

        /// <summary>
        /// Formats a soap exception message string, including long error as PSclientErrors
        /// </summary>
        /// <param name="ex">The soap exception being handled</param>
        /// <returns>The error string with details</returns>
        public static String HandleSoapException(System.Web.Services.Protocols.SoapException ex)
        {
            // PSClientError extracts the Project Server error list from the SOAP detail. If there
            // are no errors, only the header is returned.
            PSClientError pex = new PSClientError(ex);
            PSErrorInfo[] errorArray = pex.GetAllErrors();

            String toReturn = "==============================\r\nError: \r\n";

            for (int i = 0; i < errorArray.Length; i++)
            {
                toReturn = toReturn + "\n" + ex.Message + "\r\n";
                toReturn = toReturn + "".PadRight(30, '=') + "\r\nPSCLientError Output:\r\n \r\n";
                toReturn = toReturn + errorArray[i].ErrId.ToString() + "\n";

                for (int j = 0; j < errorArray[i].ErrorAttributes.Length; j++)
                {
                    // Attribute names and values are paired by index.
                    toReturn = toReturn + "\r\n\t" + errorArray[i].ErrorAttributeNames()[j] + ": " + errorArray[i].ErrorAttributes[j];
                }

                toReturn += "\r\n".PadRight(30, '=');
            }
            return (toReturn);
        }
    }
}
