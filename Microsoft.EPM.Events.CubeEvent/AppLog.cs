using System;

using System.IO;
using System.Threading;

namespace Microsoft.EPM.Events
{
    /// <summary>
    /// Per-run text log for the event handler; a log can be opened hourly and appended to, or
    /// opened once per run.
    /// </summary>
    class AppLog
    {
        private StreamWriter swLog;
        private String fileName;
        private String pwaName;

        public StreamWriter SwLog
        {
            get { return swLog; }
        }

        public String FileName
        {
            get { return fileName; }
        }

        /// <summary>
        /// Initializes a new instance of AppLog, for the EventHandler use
        /// </summary>
        /// <param name="prefixName">A relevant string to be used for the log file name</param>
        /// <param name="pwa">The server relative url</param>
        /// <param name="logFolder">A destination folder to store log files</param>
        /// <param name="logFileEveryHour">True for an hour-based file name for log, false for a date time based log file name</param>
        public AppLog(String prefixName, String pwa, String logFolder, bool logFileEveryHour)
        {
            if (logFileEveryHour)
            {
                // Hourly name, so runs in the same hour write to one file.
                this.fileName = String.Format("{0}CubeAdminEvent_{1}.log", prefixName, Microsoft.EPM.Events.GeneralHelper.FormatTimeLog(true));
            }
            else
            {
                this.fileName = String.Format("{0}CubeAdminEvent_{1}.log", prefixName, Microsoft.EPM.Events.GeneralHelper.FormatTimeLog(false));
            }
            this.pwaName = pwa;

            // logFolder is joined without a separator and must end in a backslash.
            String path = logFolder + fileName;


            try
            {

                if (!logFileEveryHour)
                {
                    swLog = new StreamWriter(path);
                }
                else
                {
                    // Hourly logs are appended to so earlier runs in that hour are kept;
                    // per-second names are always new files.
                    if (File.Exists(path))
                    {
                        swLog = new StreamWriter(path, true);
                    }
                    else
                    {
                        swLog = new StreamWriter(path);
                    }
                }
            }
            catch (Exception)
            {
                Thread.Sleep(1000);
                // Fallback gets a GUID name so it does not collide with another run writing in the
                // working folder.
                swLog = new StreamWriter(Environment.CurrentDirectory + @"\" + String.Format("{0}CubeAdminEvent_{1}.log", prefixName, Guid.NewGuid().ToString()));
            }


        }

        /// <summary>
        /// Writes a line to the application log file, including a date  time stamp
        /// </summary>
        /// <param name="toWrite">The string to be written</param>
        public void WriteLine(String toWrite)
        {
            WriteLine(toWrite, true);
        }

        /// <summary>
        /// Writes a line to the application log file, including a date  time stamp
        /// </summary>
        /// <param name="toWrite">The string to be written</param>
        /// <param name="dateTime">True to include date time indication. False to not include it.</param>
        public void WriteLine(String toWrite, bool dateTime)
        {
            if (dateTime)
            {
                // Each line carries the time and the site URL, so runs for several sites can share
                // one hourly file.
                swLog.WriteLine(String.Format("{0} {1}: {2}",
                    System.DateTime.Now.ToLongTimeString(),
                    this.pwaName, toWrite));
            }
            else
            {
                swLog.WriteLine(toWrite);
            }
        }

        /// <summary>
        /// Writes a line to the specified StreamWriter, including a date  time stamp
        /// </summary>
        /// <param name="sw">The object that must implement StreamWriter interface</param>
        /// <param name="toWrite">The string to be written</param>
        public static void WriteLine(StreamWriter sw, String toWrite)
        {
            sw.WriteLine(System.DateTime.Now.ToLongTimeString() + " : " + toWrite);
        }

        /// <summary>
        /// Closes the file for writing
        /// </summary>
        public void Close()
        {
            // Close must be called for buffered lines to reach the file.
            swLog.Close();
        }
    }
}
