// Replacement for the framework's System.EnterpriseServices.Internal.Publish, whose GAC calls Mono
// leaves unimplemented: hands them on to Mono's gacutil. The installer builds against this one.
using System;
using System.Diagnostics;
using System.Reflection;

namespace System.EnterpriseServices.Internal
{
    public class Publish
    {
        /// <summary>
        /// Puts the assembly file into the GAC.
        /// </summary>
        public void GacInstall(String AssemblyPath)
        {
            Gacutil("-i \"" + AssemblyPath + "\"");
        }

        /// <summary>
        /// Takes the assembly of that file out of the GAC.
        /// </summary>
        public void GacRemove(String AssemblyPath)
        {
            Gacutil("-u " + AssemblyName.GetAssemblyName(AssemblyPath).Name);
        }

        private static void Gacutil(String arguments)
        {
            Process gacutil = Process.Start(new ProcessStartInfo("gacutil", arguments) { UseShellExecute = false });
            gacutil.WaitForExit();
            if (gacutil.ExitCode != 0)
            {
                throw new InvalidOperationException("gacutil " + arguments + " failed.");
            }
        }
    }
}
