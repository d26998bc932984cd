/*
 * Handles the two cube-admin events so that Analysis Services database roles survive a cube
 * rebuild. OnCubeBuilding saves the roles of the named database to a text file in the configured
 * folder, and OnCubeProcessed reads that file and adds the roles back. Each event first calls
 * LoadSettings and then, when logging is on, opens an AppLog that the save and read helpers also
 * write to, so appLog must exist before they run. The roles file path depends only on the server
 * name, the database name and LogFolderPath, so both events must see the same three values.
 */
using System;

using Microsoft.Office.Project.Server.Events;
using Microsoft.Office.Project.Server.Library;

using System.Web.Services;
using System.Web.Services.Protocols;

using System.Diagnostics;
using System.Configuration;

using Microsoft.SharePoint;

using Microsoft.AnalysisServices;

namespace Microsoft.EPM.Events.CubeEvent
{
    /// <summary>
    /// Enables an event handler to respond to the CubeAdmin event
    /// </summary>
    public class CubeAdminEventHandler : CubeAdminEventReceiver
    {
        #region Members

        private const String CLASS_NAME = "CubeAdminEventHandler";

        /// <summary>
        /// This default holds if LoadSettings fails before reading LogFileEveryHour. True makes
        /// AppLog append to one file per hour, while false creates a new file on each call.
        /// </summary>
        private Boolean logFileEveryHour = true;
        /// <summary>
        /// Writes with the Error type under its own event source, which is separate from the source
        /// used by the private WriteEvent method.
        /// </summary>
        private EventEntry eventLog = new EventEntry();

        /// <summary>
        /// Only LoadSettings sets this. When it is true, appLog is created and both role helpers
        /// write to it.
        /// </summary>
        private Boolean logEvents;
        /// <summary>
        /// This value is joined directly to file names with no separator, so it needs a trailing
        /// backslash. Both the log and the roles file are written here.
        /// </summary>
        private String logFolder;

        /// <summary>
        /// Kept as a field rather than a local so that SaveOLAPRoles and ReadOLAPRoles can write to
        /// the log that the event opened.
        /// </summary>
        private AppLog appLog;

        #endregion

        /// <summary>
        /// Executes custom code when a user has accessed the ProjectServerCube in Analysis Services and after processing. 
        /// </summary>
        public override void OnCubeProcessed(PSContextInfo contextInfo, CubeAdminPostCubeProcessEventArgs e)
        {
            // The base handler runs first, before any custom work.
            base.OnCubeProcessed(contextInfo, e);
            // Note: ********************************* WARNING ********************************* 
            // Your code cannot use the PSI. Using the PSI will cause
            // your code to lock up.
            //************************************************************************************
            String exception = null;

            // Created outside the try, so if this throws, the error goes to the caller and the
            // finally below does not run.
            SPSite spSite = new SPSite(contextInfo.SiteGuid);

            try
            {
                // LoadSettings does not let exceptions escape. If it fails, logEvents keeps its
                // earlier value, which is false on a new instance.
                LoadSettings();
                if (logEvents)
                {
                    // The upper-cased host name prefixes the log file name, so host srv gives
                    // SRVCubeAdminEvent_ followed by a time stamp. The relative URL is stamped on
                    // every line.
                    appLog = new AppLog(spSite.HostName.ToUpper(), spSite.ServerRelativeUrl, logFolder, logFileEveryHour);

                    appLog.WriteLine(String.Format("STEP 0 - Start event override for Cube Built on server {0} for database {1}", e.ServerName, e.DbName));
                }

                // Reads back the file that OnCubeBuilding saved for the same server and database.
                // Connection and file errors are logged inside and not rethrown.
                ReadOLAPRoles(e.ServerName, e.DbName);

            }
            catch (SoapException sex)
            {
                // Flattens each PSClientError and its attributes into one text block.
                exception = GeneralHelper.HandleSoapException(sex);
                eventLog.WriteEvent("FAILED to execute custom Cube Admin event OnProcessed, due to a SoapException: " + exception);
            }
            catch (Exception ex)
            {
                exception = ex.Message;
                eventLog.WriteEvent("FAILED to execute custom Cube Admin event OnProcessed, due to an Exception: " + exception);
            }
            finally
            {
                // appLog is only built when logEvents is true, and stays null if its constructor
                // threw, so it is only touched when both hold.
                if (logEvents && appLog != null)
                {
                    if (exception != null)
                    {
                        appLog.WriteLine(String.Format("FAILED to execute custom Cube Admin event OnProcessed, due to an exception: {0}", exception));

                        appLog.WriteLine(String.Format("CubeAdmin : {0}; ", spSite.ServerRelativeUrl));
                    }
                    else
                    {
                        appLog.WriteLine("SUCCESSFULY executed custom Cube Admin event OnProcessed");
                    }
                    // Closing flushes the StreamWriter; without it, buffered lines may never reach
                    // the file.
                    appLog.Close();
                }
                spSite.Dispose();
            }
        }


        /// <summary>
        /// Executes custom code when a user has accessed the OLAP settings and right before processing. 
        /// </summary>
        public override void OnCubeBuilding(PSContextInfo contextInfo, CubeAdminPreCubeBuildEventArgs e)
        {
            base.OnCubeBuilding(contextInfo, e);
            // Note: ********************************* WARNING ********************************* 
            // Your code cannot use the PSI. Using the PSI will cause
            // your code to lock up.
            //************************************************************************************

            String exception = null;

            SPSite spSite = new SPSite(contextInfo.SiteGuid);

            try
            {
                LoadSettings();
                if (logEvents)
                {
                    appLog = new AppLog(spSite.HostName.ToUpper(), spSite.ServerRelativeUrl, logFolder, logFileEveryHour);

                    appLog.WriteLine(String.Format("STEP 0 - Start event override for Cube Building on server {0} for database {1}",
                        e.ServerName, e.DbName));
                }

                // Runs before processing so the current roles are on disk before the rebuild. Each
                // run overwrites the file for this server and database.
                SaveOLAPRoles(e.ServerName, e.DbName);

            }
            catch (SoapException sex)
            {
                exception = GeneralHelper.HandleSoapException(sex);
                eventLog.WriteEvent("FAILED to execute custom Cube Admin event OnBuilding, due to a SoapException: " + exception);
            }
            catch (Exception ex)
            {
                exception = ex.Message;
                eventLog.WriteEvent("FAILED to execute custom Cube Admin event OnBuilding, due to an Exception: " + exception);
            }
            finally
            {
                if (logEvents && appLog != null)
                {
                    if (exception != null)
                    {
                        appLog.WriteLine(String.Format("FAILED to execute custom Cube Admin event OnBuilding, due to an exception: {0}", exception));

                        appLog.WriteLine(String.Format("CubeAdmin : {0}; ", spSite.ServerRelativeUrl));
                    }
                    else
                    {
                        appLog.WriteLine("SUCCESSFULY executed custom Cube Admin event OnBuilding");
                    }
                    appLog.Close();
                }
                spSite.Dispose();
            }
        }

        /// <summary>
        /// Loads production settings from the application's external configuration file (same as dll path, usually in C:\Program Files\Microsoft Office Project Server 2007\Component\Events)
        /// </summary>
        private void LoadSettings()
        {
            // The keys are read in order. If one throws, for example bool.Parse on a missing key,
            // the later keys are skipped and keep their earlier values, and the error goes only to
            // the event log.
            try
            {
                logEvents = bool.Parse(ConfigurationManager.AppSettings.Get("LogAdminCubeEvent"));
                logFileEveryHour = bool.Parse(ConfigurationManager.AppSettings.Get("LogFileEveryHour"));
                // Trim removes surrounding spaces only; the trailing separator still has to be
                // part of the value.
                logFolder = ConfigurationManager.AppSettings.Get("LogFolderPath").Trim();
            }
            catch (Exception ex)
            {
                eventLog.WriteEvent(String.Format("Could not load settings from Microsoft.Office.Project.Server.Eventing.exe.config: {0}", ex.Message));
            }
        }

        /// <summary>
        /// Gets OLAP Roles and store them on disk, identifying the file by OLAP instance and PWA database
        /// </summary>
        /// <param name="serverName">OLAP instance for ProjectServerCube</param>
        /// <param name="databaseName">The PWA Database</param>
        private void SaveOLAPRoles(String serverName, String databaseName)
        {
            // Times the whole connect, save and disconnect span for the event log entry.
            Stopwatch stopWatch = new Stopwatch();
            stopWatch.Start();

            bool succeeded = false;
            String errorMsg = String.Empty;

            OlapRolesMgr orm = new OlapRolesMgr();

            Server server = new Server();
            try
            {
                // The server connection is closed in the finally block below.
                server.Connect(serverName);
                if (logEvents)
                {
                    appLog.WriteLine(String.Format("Connected to Database {0} on Server {1}", databaseName, serverName));
                }

                Microsoft.AnalysisServices.Database db = server.Databases.GetByName(databaseName);

                RoleCollection dbRoles = db.Roles;

                // logEvents and appLog are passed along so the roles manager logs each role and
                // member to the same file.
                orm.SaveToFile(serverName, databaseName, db, dbRoles, logFolder, logEvents, appLog);
                succeeded = true;
            }
            catch (Exception ex)
            {
                // The error is kept rather than thrown, so only the event log entry below reports
                // it, and OnCubeBuilding still logs success.
                errorMsg = "FAILED to get AS OLAP Roles, exception: " + ex.Message;
            }
            finally
            {
                server.Disconnect();
            }

            stopWatch.Stop();

            if (succeeded)
            {
                // Elapsed prints as a TimeSpan in hours, minutes and seconds with fractions, for
                // example 00:00:02.5000000.
                WriteEvent("SUCCESSFULY got AS OLAP Roles, Time= " + stopWatch.Elapsed.ToString(), EventLogEntryType.Information, 9999);
            }
            else
            {
                WriteEvent(errorMsg + " , Time= " + stopWatch.Elapsed.ToString(), EventLogEntryType.Error, 9999);
            }
        }

        /// <summary>
        /// Sets OLAP Roles with the content of the file identified by instance and database name
        /// </summary>
        /// <param name="serverName">OLAP instance for ProjectServerCube</param>
        /// <param name="databaseName">The PWA Database</param>
        private void ReadOLAPRoles(String serverName, String databaseName)
        {
            Stopwatch stopWatch = new Stopwatch();
            stopWatch.Start();

            bool succeeded = false;
            String errorMsg = String.Empty;

            OlapRolesMgr orm = new OlapRolesMgr();
            Server server = new Server();
            try
            {
                server.Connect(serverName);
                if (logEvents)
                {
                    appLog.WriteLine(String.Format("Connected to Database {0} on Server {1}", databaseName, serverName));
                }

                Microsoft.AnalysisServices.Database db = server.Databases.GetByName(databaseName);

                RoleCollection dbRoles = db.Roles;

                // Adds each role from the file to this database, along with its members and its
                // database, dimension and cube permissions.
                orm.ReadFromFile(serverName, databaseName, db, dbRoles, logFolder, logEvents, appLog);
                succeeded = true;
            }
            catch (Exception ex)
            {
                errorMsg = "FAILED to get AS OLAP Roles, exception: " + ex.Message;
            }
            finally
            {
                server.Disconnect();
            }

            stopWatch.Stop();

            if (succeeded)
            {
                WriteEvent("SUCCESSFULY got AS OLAP Roles, Time= " + stopWatch.Elapsed.ToString(), EventLogEntryType.Information, 9999);
                // Unlike SaveOLAPRoles, this also writes the outcome and the time to the AppLog.
                if (logEvents)
                {
                    appLog.WriteLine("SUCCESSFULY got AS OLAP Roles, Time= " + stopWatch.Elapsed.ToString());
                }
            }
            else
            {
                WriteEvent(errorMsg + " , Time= " + stopWatch.Elapsed.ToString(), EventLogEntryType.Error, 9999);
                if (logEvents)
                {
                    appLog.WriteLine("ERROR getting AS OLAP Roles, Time= " + stopWatch.Elapsed.ToString() + errorMsg);
                }
            }
        }

        /// <summary>
        /// Internal implementation of Event log.
        /// </summary>
        private void WriteEvent(string msg, EventLogEntryType logEntryType, int eventId)
        {
            // A new EventLog is created for each call and disposed at once. The source is set
            // first because WriteEntry needs one.
            using (EventLog logEntry = new EventLog())
            {
                logEntry.Source = "Project Event Handler";
                // Event id 9999 is used for both success and failure; the entry type tells them
                // apart.
                logEntry.WriteEntry(msg, logEntryType, eventId);
            }
        }
    }
}
