/*
 * Tests the cube event handler against an Analysis Services instance kept as the XML file
 * OLAPSRV.xml in a new working folder per test. Each test calls NewFolder first, which also points
 * Mono's event log into that folder, so EventLog and AppLog see only that test's entries. Roles
 * turns the custom roles of the instance file into text. That lets a build event, a
 * DropCustomRoles that mimics a rebuild, and a processed event be checked to bring back exactly
 * the text taken before. InDomain runs a call under another config file, and the last test checks
 * the SOAP fault text helper on its own.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Services.Protocols;
using System.Xml;
using System.Xml.Linq;
using Microsoft.AnalysisServices;
using Microsoft.EPM.Events;
using Microsoft.EPM.Events.CubeEvent;
using Microsoft.Office.Project.Server.Events;
using Microsoft.Office.Project.Server.Library;
using Xunit;

// The tests change the working folder and the event log setting of the process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EPMEvents.Tests
{
    public class CubeEventTests
    {
        /// <summary>
        /// The instance holds ProjectServerViewOlapDataRole, which Roles skips and the saved file
        /// leaves out, and two custom roles. Finance has two members, a database permission and a
        /// dimension permission; Auditors has one member, a dimension permission and a cube
        /// permission. Permissions point at their role through RoleID, matched against the role's
        /// ID.
        /// </summary>
        private const String Instance = @"<Server>
  <Database Name=""PWA_Cube"">
    <Role ID=""Role"" Name=""ProjectServerViewOlapDataRole"">
      <Member Name=""CONTOSO\pwa"" Sid=""S-1-5-21-1-1000"" />
    </Role>
    <Role ID=""Role 1"" Name=""Finance"">
      <Member Name=""CONTOSO\alice"" Sid=""S-1-5-21-1-1101"" />
      <Member Name=""CONTOSO\bob"" Sid=""S-1-5-21-1-1102"" />
    </Role>
    <Role ID=""Role 2"" Name=""Auditors"">
      <Member Name=""CONTOSO\carol"" Sid=""S-1-5-21-1-1103"" />
    </Role>
    <DatabasePermission RoleID=""Role"" Administer=""false"" Process=""false"" Read=""Allowed"" Write=""None"" ReadDefinition=""None"" />
    <DatabasePermission RoleID=""Role 1"" Administer=""true"" Process=""true"" Read=""Allowed"" Write=""None"" ReadDefinition=""Basic"" />
    <Dimension Name=""Project"">
      <DimensionPermission RoleID=""Role 1"" Process=""false"" Read=""Allowed"" Write=""Allowed"" ReadDefinition=""None"" />
      <DimensionPermission RoleID=""Role 2"" Process=""true"" Read=""Allowed"" Write=""None"" ReadDefinition=""Allowed"" />
    </Dimension>
    <Dimension Name=""Resource"" />
    <Cube Name=""MSP_Portfolio_Analyzer"">
      <CubePermission RoleID=""Role 2"" Process=""false"" Read=""Allowed"" Write=""None"" ReadDefinition=""Basic"" />
    </Cube>
  </Database>
</Server>";

        /// <summary>
        /// One context with a random Guid, shared by every handler call in these tests.
        /// </summary>
        private static readonly PSContextInfo Context = new PSContextInfo(Guid.NewGuid());

        /// <summary>
        /// A new working folder holding the instance OLAPSRV, with the event log kept in its events folder.
        /// </summary>
        internal static String NewFolder()
        {
            // The Guid in "N" form, 32 hex digits without dashes, keeps the folders of separate
            // tests and runs apart.
            String folder = Path.Combine(Path.GetTempPath(), "epm-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // The tests read the instance, the roles file and the application logs by relative
            // paths, so the new folder becomes the working folder.
            Environment.CurrentDirectory = folder;
            // Mono's local event log type stores entries as files under the given folder, which
            // EventLog reads back; it is set before any handler call, so each test starts with an
            // empty log.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(folder, "events"));
            File.WriteAllText("OLAPSRV.xml", Instance);
            return folder;
        }

        /// <summary>
        /// Runs the action in a new application domain, with another config file if one is given,
        /// and gives what it left as its "result".
        /// </summary>
        internal static Object InDomain(String configurationFile, CrossAppDomainDelegate action)
        {
            // The new domain takes this domain's setup, so it looks for assemblies in the same
            // place; a null file name keeps the current config.
            AppDomainSetup setup = AppDomain.CurrentDomain.SetupInformation;
            setup.ConfigurationFile = configurationFile ?? setup.ConfigurationFile;
            AppDomain domain = AppDomain.CreateDomain("test", null, setup);
            try
            {
                // The action runs inside the new domain and can hand a value back only through
                // that domain's data under "result"; if it sets none, GetData gives null.
                domain.DoCallBack(action);
                return domain.GetData("result");
            }
            finally
            {
                // Unloading in finally drops the domain and the settings it loaded, even when the
                // action throws.
                AppDomain.Unload(domain);
            }
        }

        private static void BuildCube()
        {
            // A pre-build event for database PWA_Cube on instance OLAPSRV, the pair that the saved
            // file name OLAPRoles_for_OLAPSRV__PWA_Cube.txt is made from.
            new CubeAdminEventHandler().OnCubeBuilding(Context, new CubeAdminPreCubeBuildEventArgs("OLAPSRV", "PWA_Cube"));
        }

        private static String EventLog()
        {
            // All event log files under events, searched recursively and joined with newlines;
            // empty when none exist.
            return String.Join("\n", Directory.GetFiles("events", "*.log", SearchOption.AllDirectories).Select(File.ReadAllText));
        }

        private static String AppLog()
        {
            // The handler's application logs in the working folder, matched by the CubeAdminEvent_
            // part of their names.
            return String.Join("\n", Directory.GetFiles(".", "*CubeAdminEvent_*.log").Select(File.ReadAllText));
        }

        /// <summary>
        /// The custom roles of the instance file, with their members and permissions.
        /// </summary>
        private static String Roles()
        {
            XElement db = XDocument.Load("OLAPSRV.xml").Root.Element("Database");
            StringBuilder roles = new StringBuilder();
            // Skipping ProjectServerViewOlapDataRole means an instance left with only that role
            // gives an empty string.
            foreach (XElement role in db.Elements("Role").Where(r => (String)r.Attribute("Name") != "ProjectServerViewOlapDataRole"))
            {
                roles.AppendLine((String)role.Attribute("Name"));
                roles.AppendLine(String.Concat(role.Elements()));
                // After the role name and its Member elements come all elements in the database
                // with this role's RoleID. Each is written as its parent's Name plus every
                // attribute but the first (RoleID) and sorted, so the order in the file does not
                // matter. For Auditors that is the Project dimension permission and the
                // MSP_Portfolio_Analyzer cube permission.
                roles.AppendLine(String.Join("\n", db.Descendants().Where(p => (String)p.Attribute("RoleID") == (String)role.Attribute("ID"))
                    .Select(p => (String)p.Parent.Attribute("Name") + String.Concat(p.Attributes().Skip(1))).OrderBy(p => p)));
            }
            return roles.ToString();
        }

        /// <summary>
        /// What a cube rebuild does: the custom roles and their permissions are gone.
        /// </summary>
        private static void DropCustomRoles()
        {
            XDocument instance = XDocument.Load("OLAPSRV.xml");
            // Every element whose ID, or else RoleID, differs from "Role" is removed, which takes
            // Finance, Auditors and their permissions. Elements with neither attribute, such as
            // Member, count as "Role" and stay unless their parent role goes.
            instance.Descendants().Where(e => ((String)e.Attribute("ID") ?? (String)e.Attribute("RoleID") ?? "Role") != "Role").Remove();
            instance.Save("OLAPSRV.xml");
        }

        [Fact]
        public void CubeBuildingSavesTheCustomRolesAndCubeProcessedRestoresThem()
        {
            NewFolder();
            String before = Roles();

            BuildCube();
            String saved = File.ReadAllText("OLAPRoles_for_OLAPSRV__PWA_Cube.txt");
            // The saved file opens with the custom role count, 2, and then Finance, the first
            // custom role.
            Assert.StartsWith("2" + Environment.NewLine + "Finance" + Environment.NewLine, saved);
            Assert.DoesNotContain("ProjectServerViewOlapDataRole", saved);
            Assert.Contains("SUCCESSFULY executed custom Cube Admin event OnBuilding", AppLog());

            DropCustomRoles();
            // After the simulated rebuild Roles is empty, so the equality below shows that the
            // processed event wrote the roles back.
            Assert.Equal("", Roles());
            new CubeAdminEventHandler().OnCubeProcessed(Context, new CubeAdminPostCubeProcessEventArgs("OLAPSRV", "PWA_Cube"));
            Assert.Equal(before, Roles());
            Assert.Contains("SUCCESSFULY executed custom Cube Admin event OnProcessed", AppLog());
            Assert.Contains("SUCCESSFULY got AS OLAP Roles", EventLog());
            Assert.DoesNotContain("FAILED", EventLog() + AppLog());
        }

        [Fact]
        public void SettingsThatFailToLoadAreLoggedAndTheRolesStillSaved()
        {
            String folder = NewFolder();
            File.WriteAllText("empty.config", "<configuration />");

            // The empty config has no appSettings, so the handler's settings fail to load in that
            // domain; the roles are still saved, and no application log is written.
            InDomain(Path.Combine(folder, "empty.config"), BuildCube);

            Assert.Contains("Could not load settings from Microsoft.Office.Project.Server.Eventing.exe.config", EventLog());
            Assert.StartsWith("2" + Environment.NewLine + "Finance", File.ReadAllText("OLAPRoles_for_OLAPSRV__PWA_Cube.txt"));
            Assert.Equal("", AppLog());
        }

        [Fact]
        public void ARolesFileThatCannotBeWrittenInTheLogFolderIsLoggedAsFailed()
        {
            String folder = NewFolder();
            // LogFolderPath names a subfolder "missing" that was never created, and the test
            // expects writing the roles file to fail and be logged.
            File.WriteAllText("missing.config", "<configuration><appSettings><add key=\"LogAdminCubeEvent\" value=\"false\" />"
                + "<add key=\"LogFileEveryHour\" value=\"false\" /><add key=\"LogFolderPath\" value=\"missing\\\" /></appSettings></configuration>");

            InDomain(Path.Combine(folder, "missing.config"), BuildCube);

            Assert.Contains("FAILED to get AS OLAP Roles", EventLog());
            Assert.False(File.Exists("OLAPRoles_for_OLAPSRV__PWA_Cube.txt"));
        }

        [Fact]
        public void AnUnknownDatabaseIsLoggedAsFailedWithoutACrash()
        {
            NewFolder();
            new CubeAdminEventHandler().OnCubeBuilding(Context, new CubeAdminPreCubeBuildEventArgs("OLAPSRV", "Unknown"));
            new CubeAdminEventHandler().OnCubeProcessed(Context, new CubeAdminPostCubeProcessEventArgs("OLAPSRV", "Unknown"));

            // Splitting on the message and subtracting one counts its occurrences: one FAILED
            // entry from each of the two events gives 3 parts, so 2.
            Assert.Equal(2, EventLog().Split(new[] { "FAILED to get AS OLAP Roles" }, StringSplitOptions.None).Length - 1);
            Assert.Contains("ERROR getting AS OLAP Roles", AppLog());
            Assert.False(File.Exists("OLAPRoles_for_OLAPSRV__Unknown.txt"));
        }

        [Fact]
        public void TheSecondOlapRolesMgrReadsAndWritesTheHandlersFile()
        {
            NewFolder();
            String before = Roles();
            BuildCube();
            String saved = File.ReadAllText("OLAPRoles_for_OLAPSRV__PWA_Cube.txt");
            DropCustomRoles();

            Server server = new Server();
            server.Connect("OLAPSRV");
            Database db = server.Databases.GetByName("PWA_Cube");
            OlapRolesMgr orm = new OlapRolesMgr();
            // The manager is driven directly against the database after a rebuild and reads the
            // handler's file from the working folder, so both must agree on the file's name and
            // format.
            orm.ReadFromFile("OLAPSRV", "PWA_Cube", db, db.Roles, @".\", false, null);
            Assert.Equal(before, Roles());

            orm.SaveToFile("OLAPSRV", "PWA_Cube", db, db.Roles, @".\", false, null);
            // Saving again gives the same text the handler wrote.
            Assert.Equal(saved, File.ReadAllText("OLAPRoles_for_OLAPSRV__PWA_Cube.txt"));
            Assert.Equal(2, orm.CountOfRoles);
        }

        [Fact]
        public void HandleSoapExceptionListsEveryErrorOfTheFault()
        {
            XmlDocument detail = new XmlDocument();
            // Two error elements: the first has name and reason attributes, the second only field.
            detail.LoadXml("<detail><errinfo><error id=\"1001\" name=\"EventHandlerUid\" reason=\"duplicate\" /><error id=\"1002\" field=\"EventId\" /></errinfo></detail>");
            SoapException fault = new SoapException("Server was unable to process request.", SoapException.ServerFaultCode, "", detail.DocumentElement);

            String text = GeneralHelper.HandleSoapException(fault);

            // Each error gives its id, then every other attribute on its own tab-indented "key:
            // value" line.
            Assert.Contains("1001\n\r\n\tname: EventHandlerUid\r\n\treason: duplicate", text);
            Assert.Contains("1002\n\r\n\tfield: EventId", text);
            // Three parts mean the fault message appears twice, once per error.
            Assert.Equal(3, text.Split(new[] { "Server was unable to process request." }, StringSplitOptions.None).Length);
        }
    }
}
