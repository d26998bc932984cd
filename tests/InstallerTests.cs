/*
 * Tests the installer of the cube event handler. The theory starts the events service on a free
 * loopback port and runs InstallUtil in its own Mono process to install and then uninstall. From
 * the service's output, the GAC, the eventing config file and the install state, it checks that
 * two event associations were created and later deleted and that the handler's settings were
 * written. The fact runs the installer in a separate domain with an assembly path that has no
 * backslash and expects it to be refused.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.Linq;
using Xunit;

namespace EPMEvents.Tests
{
    public class InstallerTests
    {
        private static String Run(String program, String arguments)
        {
            Process process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            // Reading the output to its end before waiting keeps a child that fills the pipe from
            // blocking while the test waits for it to exit.
            String output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // The exit code goes after the output, so one EndsWith checks both, as in "Install
            // completed.\nexit 0".
            return output + "exit " + process.ExitCode;
        }

        /// <summary>
        /// The installer's settings class leaves Mono's ConfigurationManager without the app settings
        /// that the handler reads, so the installer runs in processes and domains of its own.
        /// </summary>
        private static String InstallUtil(String arguments)
        {
            return Run("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InstallUtil.exe") + " " + arguments);
        }

        [Theory]
        [InlineData("<configuration><appSettings><add key=\"Other\" value=\"1\" /><add key=\"LogFolderPath\" value=\"old\" /></appSettings></configuration>",
            "Other=1|LogFolderPath={0}\\|LogAdminCubeEvent=true|LogFileEveryHour=false")]
        [InlineData("<configuration />", "LogFolderPath={0}\\|LogAdminCubeEvent=true|LogFileEveryHour=false")]
        public void InstallRegistersTheHandlerAndWritesTheConfigAndUninstallRemovesThem(String config, String settings)
        {
            String folder = CubeEventTests.NewFolder();
            String bin = AppDomain.CurrentDomain.BaseDirectory;
            // On Unix a "C:/" path is not rooted, so Path.Combine places this config under the
            // test folder.
            String configFile = Path.Combine(folder, "C:/Program Files/Microsoft Office Servers/12.0/Bin/Microsoft.Office.Project.Server.Eventing.exe.config");
            Directory.CreateDirectory(Path.GetDirectoryName(configFile));
            File.WriteAllText(configFile, config);
            // Port 0 lets the system pick a free port; the listener stops at once so the service
            // can bind that port.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            String url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Process service = Process.Start(new ProcessStartInfo("mono", Path.Combine(bin, "EventsService.exe") + " " + url + "/") { UseShellExecute = false, RedirectStandardOutput = true });
            try
            {
                // Reading the first output line waits until the service is listening before the
                // install starts.
                Assert.StartsWith("Events service listening", service.StandardOutput.ReadLine());
                String installer = Path.Combine(bin, "Installer.dll");

                Assert.EndsWith("Install completed.\nexit 0", InstallUtil("/URL=" + url + "/pwa /LOGFOLDERPATH=" + folder + " /LOGADMINEVENT=true /LOGFILEEVERYHOUR=false " + installer));
                // The service prints one line per created association, one for each of the two
                // events.
                String created = service.StandardOutput.ReadLine() + "\n" + service.StandardOutput.ReadLine();
                Assert.Contains("event 176, CubeAdminEventReceiver OnCubeBuilding Cube Event Handler, class Microsoft.EPM.Events.CubeEvent.CubeAdminEventHandler, assembly Microsoft.EPM.Events.CubeEvent, Version=", created);
                Assert.Contains("event 183, CubeAdminEventReceiver OnCubeProcessed Cube Event Handler, class Microsoft.EPM.Events.CubeEvent.CubeAdminEventHandler", created);
                Assert.DoesNotContain("PublicKeyToken=null", created);
                // The handler's assembly name carries a public key token, and gacutil lists it, so
                // it was strong-named and placed in the GAC; after uninstall it must be gone.
                Assert.Contains("PublicKeyToken=", Run("gacutil", "-l Microsoft.EPM.Events.CubeEvent"));
                Assert.Equal(String.Format(settings, folder), String.Join("|", XDocument.Load(configFile).Root.Element("appSettings").Elements("add")
                    .Select(add => add.Attribute("key").Value + "=" + add.Attribute("value").Value)));
                IDictionary state;
                using (FileStream stream = File.OpenRead(installer + ".InstallState"))
                {
                    // The install state is read back to check the URL and the two association UIDs
                    // that uninstall works from.
                    state = (IDictionary)new BinaryFormatter().Deserialize(stream);
                }
                Assert.Equal(url + "/pwa", state["URL"]);
                StringCollection uids = (StringCollection)state["EVENTUIDS"];
                Assert.Equal(2, uids.Count);

                Assert.EndsWith("Uninstall completed.\nexit 0", InstallUtil("/u " + installer));
                String deleted = service.StandardOutput.ReadLine() + "\n" + service.StandardOutput.ReadLine();
                // Each UID created at install must appear as deleted at uninstall.
                foreach (String uid in uids)
                {
                    Assert.Contains(uid, created);
                    Assert.Contains("Deleted association " + uid, deleted);
                }
                Assert.DoesNotContain("PublicKeyToken=", Run("gacutil", "-l Microsoft.EPM.Events.CubeEvent"));
            }
            finally
            {
                // Killing in finally stops the service even when an assertion fails.
                service.Kill();
            }
        }

        [Fact]
        public void AnAssemblyPathWithoutABackslashIsRefused()
        {
            // The InstallException message comes back through the domain's "result"; if Install
            // does not throw, the result is null and the assertion fails.
            Assert.Equal("Invalid installation path.", CubeEventTests.InDomain(null, InstallFromAPathWithoutABackslash));
        }

        private static void InstallFromAPathWithoutABackslash()
        {
            CustomInstaller installer = new CustomInstaller();
            installer.Context = new InstallContext();
            // A Unix-style path containing no backslash.
            installer.Context.Parameters["AssemblyPath"] = "/opt/epm/Installer.dll";
            try
            {
                installer.Install(new Hashtable());
            }
            catch (InstallException ex)
            {
                AppDomain.CurrentDomain.SetData("result", ex.Message);
            }
        }
    }
}
