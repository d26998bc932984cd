/*
 * Installs and removes a Project Server event handler assembly as setup custom actions. On
 * install, the handler DLL goes into the global assembly cache. Each method that a receiver
 * subclass in the DLL declares itself is then registered through the events web service, and three
 * logging appSettings are written to the eventing service's config file. The service URL and the
 * new handler GUIDs go into the saved state. Uninstall reads that state back to remove the cached
 * assembly and delete exactly those handlers.
 */
using System;
using System.IO;
using System.Data;
using System.Data.SqlClient;
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Configuration.Install;
using System.Reflection;
using System.EnterpriseServices.Internal;
using System.Security.AccessControl;
using System.Xml;
using Microsoft.Win32;


	[RunInstaller(true)]
    public class CustomInstaller : System.Configuration.Install.Installer
    {
        // Path to the Project events service config
        private const string CONFIG_PATH = @"C:\Program Files\Microsoft Office Servers\12.0\Bin\";
        // Config File Name
        private const string CONFIG_FILE = "Microsoft.Office.Project.Server.Eventing.exe.config";
        // Name of the event handler assembly
        private const string EVENT_HANDLER_ASSEMBLY = "Microsoft.EPM.Events.CubeEvent.dll";
        /// <summary>
        /// Single proxy shared by registration, removal and event ID lookup; RegisterEventHandler
        /// and RemoveEventHandlers set its Url and Credentials, and GetEventID relies on that
        /// having been done first.
        /// </summary>
        private static Installer.wsEvents.Events events = new Installer.wsEvents.Events();

        /// <summary>
        /// Reads BinPath under the Office Server 12.0 key of the local machine, falling back to
        /// CONFIG_PATH when the value is empty or any exception occurs, such as a missing key.
        /// Callers trim a trailing backslash before appending the file name, so both forms work.
        /// </summary>
        private string getOfficeSystemConfig_Path()
        {

            try
            {
                // An empty machine name opens the local computer's hive rather than a remote one.
                using (RegistryKey rkLocal = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, ""))
                {
                    string officeSrvsPath = @"SOFTWARE\Microsoft\Office Server\12.0";
                    using (RegistryKey rkLocalMachineHive = rkLocal.OpenSubKey(officeSrvsPath))
                    {
                        string sBinPath = rkLocalMachineHive.GetValue("BinPath").ToString();
                        if (sBinPath.Length == 0) sBinPath = CONFIG_PATH;
                        return sBinPath;
                    }
                }
            }
            catch (Exception)
            {
                return CONFIG_PATH;
            }
        }

		public CustomInstaller()
		{
			
		}

        /// <summary>
        /// The order matters: the DLL must be cached and registered before the config is touched,
        /// and state is saved last. Any exception is rethrown as an InstallException carrying only
        /// the original message.
        /// </summary>
        public override void Install(IDictionary savedState)
        {
            try
            {
                // These parameters come from the setup's custom action data. LOGFOLDERPATH must be
                // present, because the EndsWith call below would throw on null.
                string url = Context.Parameters["URL"];
                string logFolder = Context.Parameters["LOGFOLDERPATH"];
                string logEveryHour = Context.Parameters["LOGFILEEVERYHOUR"];
                string logAdminEvent = Context.Parameters["LOGADMINEVENT"];
                

                RegisterAssemblyInGAC();

                // RegisterEventHandler returns null after showing a message box when registration
                // fails, so null can be saved under EVENTUIDS and installation still continues.
                StringCollection eventUids = RegisterEventHandler(url);

                // Ensures the stored folder ends with a separator, e.g. C:\Logs becomes C:\Logs\.
                if (!logFolder.EndsWith(@"\")) logFolder += @"\";
                UpdateEventsConfig(logFolder, logAdminEvent, logEveryHour);

                // Uninstall reads back exactly these two keys to reach the service and find the
                // handlers to delete.
                savedState.Add("URL", url);
                savedState.Add("EVENTUIDS", eventUids);
                base.Install(savedState);
            }
            catch (Exception ex)
            {
                throw new InstallException(ex.Message);
            }

            return;
        }

        /// <summary>
        /// Depends on the URL and EVENTUIDS entries saved by Install; an absent URL makes ToString
        /// throw, which surfaces as an InstallException.
        /// </summary>
        public override void Uninstall(IDictionary savedState)
        {
            try
            {
                UnRegisterAssemblyInGAC();
                RemoveEventHandlers(savedState["URL"].ToString(), (StringCollection)savedState["EVENTUIDS"]);
                base.Uninstall(savedState);
            }
            catch (Exception ex)
            {
                throw new InstallException(ex.Message);
            }

            return;
        }

        /// <summary>
        /// The handler DLL is expected in the same folder as the installer assembly, as resolved by
        /// GetInstallDir.
        /// </summary>
        private void RegisterAssemblyInGAC()
        {
            string assemblyFile = GetInstallDir() + @"\" + EVENT_HANDLER_ASSEMBLY;
            Publish publish = new Publish();
            publish.GacInstall(assemblyFile);

        }

        private void UnRegisterAssemblyInGAC()
        {
            string assemblyFile = GetInstallDir() + @"\" + EVENT_HANDLER_ASSEMBLY;
            Publish publish = new Publish();
            publish.GacRemove(assemblyFile);

        }

        /// <summary>
        /// Builds one EventHandlers row per qualifying method and sends every row in a single
        /// CreateEventHandlerAssociations call. It returns the generated GUIDs as strings, or null
        /// after a message box if anything fails.
        /// </summary>
        private StringCollection RegisterEventHandler(string url)
        {
            try
            {
                // Forms the PSI endpoint under the site URL, so a URL ending in pwa yields
                // pwa/_vti_bin/psi/events.asmx.
                if (!url.EndsWith("/")) url += "/";
                events.Url = url + @"_vti_bin/psi/events.asmx";
                // The service is called as the account that runs setup.
                events.Credentials = System.Net.CredentialCache.DefaultCredentials;

                string assemblyFile = GetInstallDir() + @"\" + EVENT_HANDLER_ASSEMBLY;
                Assembly assembly = Assembly.LoadFile(assemblyFile);
                Installer.wsEvents.EventHandlersDataSet dataSet = new Installer.wsEvents.EventHandlersDataSet();
                StringCollection guids = new StringCollection();

                //Get all types in the assembly, and for each find all event handlers declared in it
                foreach (Type type in assembly.GetTypes())
                {
                    // Only classes whose direct base type comes from the Receivers module file are
                    // treated as handler classes.
                    if (type.IsClass && type.BaseType.Module.Name == "Microsoft.Office.Project.Server.Events.Receivers.dll")
                    {
                        // GetMethods also returns inherited public methods; the check below keeps
                        // only those this class declares, such as its overrides.
                        foreach (System.Reflection.MethodInfo methodInfo in type.GetMethods())
                        {
                            if (methodInfo.DeclaringType.FullName == type.FullName)
                            {
                                Installer.wsEvents.EventHandlersDataSet.EventHandlersRow row = dataSet.EventHandlers.NewEventHandlersRow();
                                row.AssemblyName = assembly.FullName;
                                row.ClassName = type.FullName;
                                row.Description = "Added by installer.";
                                row.EventHandlerUid = Guid.NewGuid();  //used to track what to remove on uninstall
                                // GetEventID returns -1 when no event matches, and the row is
                                // still added with that ID.
                                row.EventId = GetEventID(type.BaseType.Name, methodInfo.Name);
                                row.Name = type.BaseType.Name + " " + methodInfo.Name + " Cube Event Handler";
                                row.Order = 1;
                                dataSet.EventHandlers.AddEventHandlersRow(row);
                                // Kept as strings so the collection can be stored in the saved
                                // state and parsed back on uninstall.
                                guids.Add(row.EventHandlerUid.ToString());
                            }
                        }
                    }
                }

                events.CreateEventHandlerAssociations(dataSet);
                return guids;

            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("Event handler registration failed.\n" + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns quietly on null because Install may have saved null. A malformed GUID string
        /// throws inside the try, so nothing is deleted and a message box is shown.
        /// </summary>
        private void RemoveEventHandlers(string url, StringCollection eventUids)
        {
            if (eventUids == null) return;

            try
            {

                if (!url.EndsWith("/")) url += "/";
                events.Url = url + @"_vti_bin/psi/events.asmx";
                events.Credentials = System.Net.CredentialCache.DefaultCredentials;

                Guid[] eventHandlerUids = new Guid[eventUids.Count];
                int i = 0;

                foreach (string guid in eventUids)
                    eventHandlerUids[i++] = new Guid(guid);

                events.DeleteEventHandlerAssociations(eventHandlerUids);

            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("Event handler removal failed.\n" + ex.Message);
            }
        }

        /// <summary>
        /// Loads the eventing config and creates appSettings under configuration if needed.
        /// Existing add entries for the three keys are overwritten and missing keys are appended
        /// before saving back to the same path. Failures only show a message box, so Install does
        /// not fail because of them.
        /// </summary>
        private void UpdateEventsConfig(string logFolder, string logAdminEvent, string logFileEveryHour)
        {

            try
            {
                XmlDocument config = new XmlDocument();
                
                config.Load(getOfficeSystemConfig_Path().TrimEnd('\\') + @"\" + CONFIG_FILE);
                XmlNode configuration = config.SelectSingleNode("configuration");
                XmlNode appSettings = configuration.SelectSingleNode("appSettings");

                if (appSettings == null)
                {
                    appSettings = configuration.AppendChild(config.CreateNode(XmlNodeType.Element, "appSettings", ""));
                }

                XmlNodeList appSettingsList = appSettings.SelectNodes("add");
                bool bFolderPath = false;
                bool bLogAdminEvent = false;
                bool bLogEveryHour = false;

                foreach (XmlNode node in appSettingsList)
                {
                    // Entries with any other key are left unchanged.
                    switch (node.Attributes["key"].Value)
                    {
                        case "LogFolderPath":
                            node.Attributes["value"].Value = logFolder;
                            bFolderPath = true;
                            break;
                        case "LogAdminCubeEvent" :
                            node.Attributes["value"].Value = logAdminEvent;
                            bLogAdminEvent = true;
                            break;
                        case "LogFileEveryHour":
                            node.Attributes["value"].Value = logFileEveryHour;
                            bLogEveryHour = true;
                            break;
                    }
                }
                // Each key not found in the loop is appended as a new add element after the
                // existing ones.
                if (!bFolderPath)
                {
                    AddAppSetting(config, appSettings, "LogFolderPath", logFolder);
                }
                if (!bLogAdminEvent)
                {
                    AddAppSetting(config, appSettings, "LogAdminCubeEvent", logAdminEvent);
                }
                if (!bLogEveryHour)
                {
                    AddAppSetting(config, appSettings, "LogFileEveryHour", logFileEveryHour);
                }

                config.Save(getOfficeSystemConfig_Path().TrimEnd('\\') + @"\" + CONFIG_FILE);
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("UpdateEventsConfig failed.  " + ex.Message);
            }
        }
        /// <summary>
        /// Appends an add element with key and value attributes and no namespace as the last child
        /// of appSettings.
        /// </summary>
        private void AddAppSetting(XmlDocument doc, XmlNode appSettings, string key, string value)
        {
            XmlNode newNode = appSettings.AppendChild(doc.CreateNode(XmlNodeType.Element, "add", ""));
            XmlAttribute keyAttribute = doc.CreateAttribute("key");
            keyAttribute.Value = key;
            newNode.Attributes.Append(keyAttribute);
            XmlAttribute valueAttribute = doc.CreateAttribute("value");
            valueAttribute.Value = value;
            newNode.Attributes.Append(valueAttribute);
        }

        /// <summary>
        /// Strips the file name from the AssemblyPath parameter, e.g. C:\App\Installer.dll gives
        /// C:\App. A path without a backslash is rejected.
        /// </summary>
        private string GetInstallDir()
        {
            string path = Context.Parameters["AssemblyPath"];
            int index = path.LastIndexOf('\\');
            if(index==-1) throw new InstallException("Invalid installation path.");
            return path.Substring(0, index);
        }

        /// <summary>
        /// Determine the Event ID that will be used based on the Receiver class name and event method name
        /// </summary>
        private int GetEventID(string recClass, string eventMethod)
        {
            // Fetches the full events list from the service on every call, so once per registered
            // method.
            Installer.wsEvents.EventsDataSet ds = events.ReadEventsList();

            // Derives names by convention: a base class ProjectEventReceiver and method OnCreated
            // give source Project and event Created. A class name without EventReceiver gives -1
            // here and Substring throws, which RegisterEventHandler catches.
            int lastIndex = recClass.LastIndexOf("EventReceiver");
            string recSource = recClass.Substring(0, lastIndex);
            string eventName = eventMethod.Substring(2);

            DataView dvEvents = new DataView(ds.Event);
            //As we don't have an EventId to match, we need another way to bind the events, so we use Source Name + Event Name.

            dvEvents.RowFilter = ds.Event.Columns["SourceName"].ColumnName + " = '" + recSource + "'";
            //Filter the events list by the Event Name
            dvEvents.RowFilter = dvEvents.RowFilter + " AND " + ds.Event.Columns["EventName"].ColumnName + " = '" + eventName + "'";

            //The filtered list of events should only have one row.
            if (dvEvents.Count == 0) return -1;
            else
            {
                // If several rows match, the first one's EventId is used.
                DataRowView row = dvEvents[0];
                return (int)row["EventId"];
            }
        }
	}
